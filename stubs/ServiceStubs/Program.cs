// Starts the stand-ins for the DalbeVik API and Deepgram on 127.0.0.1 at the port given.
using DalbeVik.ServiceStubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
using var server = new StubServer(port);
server.Start();
Console.WriteLine($"Service stand-ins listening on http://127.0.0.1:{port} (Ctrl+C stops)");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
