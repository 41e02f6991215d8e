// Stand-in host for the DalbeVik API and Deepgram: one HttpListener on 127.0.0.1 that hands each
// request to the stand-in of the service whose route it names.
using System.Net;

namespace DalbeVik.ServiceStubs;

public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public StubServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private static async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            switch (context.Request.Url?.AbsolutePath)
            {
                case "/api/license/validate":
                    await DalbeVikApiStub.ValidateLicenseAsync(context);
                    break;
                case "/api/generate-framework":
                    await DalbeVikApiStub.GenerateFrameworkAsync(context);
                    break;
                // Only the WebSocket form of Deepgram's listen route is served; a plain POST of
                // recorded audio, which Deepgram transcribes, fails here when the WebSocket is
                // accepted.
                case "/v1/listen":
                    await DeepgramStub.ListenAsync(context);
                    break;
                default:
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                    context.Response.Close();
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{context.Request.Url?.AbsolutePath}: {ex.Message}");
            try
            {
                context.Response.Abort();
            }
            catch
            {
                // Already closed.
            }
        }
    }
}
