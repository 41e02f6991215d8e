using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DalbeVik.Windows.Services.Diagnostics;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Services.Transcription;

/// <summary>
/// Streams PCM16 frames to Deepgram's live listen route over a WebSocket and turns the JSON it
/// sends back into TranscriptEvents, connecting again when the connection drops.
/// </summary>
public sealed class DeepgramStreamingClient
{
    public const string DefaultBaseUrl = "wss://api.deepgram.com";
    private const string BaseUrlEnvKey = "DEEPGRAM_API_URL";
    /// <summary>
    /// Sent as a text frame after the last audio frame. Deepgram then flushes its final results and
    /// closes, and ReceiveAsync treats that close as a normal end.
    /// </summary>
    private static readonly byte[] CloseStreamMessage = Encoding.UTF8.GetBytes("{\"type\":\"CloseStream\"}");

    private readonly string _apiKey;
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly string _model;
    private readonly int _maxReconnectRetries;
    private readonly double _reconnectBackoffSeconds;
    private readonly double _reconnectBackoffMaxSeconds;
    private readonly double _reconnectBackoffJitter;

    public DeepgramStreamingClient(
        string apiKey,
        int sampleRate,
        int channels,
        string model,
        int maxReconnectRetries,
        double reconnectBackoffSeconds,
        double reconnectBackoffMaxSeconds,
        double reconnectBackoffJitter)
    {
        _apiKey = apiKey;
        _sampleRate = sampleRate;
        _channels = channels;
        _model = model;
        _maxReconnectRetries = maxReconnectRetries;
        _reconnectBackoffSeconds = reconnectBackoffSeconds;
        _reconnectBackoffMaxSeconds = reconnectBackoffMaxSeconds;
        _reconnectBackoffJitter = reconnectBackoffJitter;
    }

    /// <summary>
    /// Returns once the frames end and Deepgram has sent its last results, or quietly on
    /// cancellation; throws once a failing connection has been retried maxReconnectRetries times.
    /// The frame provider is asked again on each connection, so a shared queue goes on where the
    /// dropped connection left it.
    /// </summary>
    public async Task StreamWithReconnectAsync(
        Func<CancellationToken, IAsyncEnumerable<byte[]>> audioFrameProvider,
        Action<TranscriptEvent> onEvent,
        CancellationToken cancellationToken)
    {
        // Counts failures in a row. A successful connect resets it in the catch below.
        var failures = 0;
        while (true)
        {
            var connected = false;
            // Only WebSocketException and OperationCanceledException are retried. Anything else,
            // such as a JSON parse error, escapes at once.
            try
            {
                // A fresh socket each round, because a ClientWebSocket cannot be reopened after it
                // closes or aborts.
                using var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("Authorization", $"Token {_apiKey}");
                await socket.ConnectAsync(BuildListenUri(), cancellationToken);
                connected = true;
                AppTelemetry.Increment("deepgram.connect.success");
                await StreamConnectionAsync(socket, audioFrameProvider, onEvent, cancellationToken);
                return;
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                // A send that races a dropped connection reports the socket's abort as a
                // cancellation. A connection that opened starts the count again, so only failures
                // in a row end the stream.
                failures = connected ? 1 : failures + 1;
                AppTelemetry.Increment("deepgram.connection.failed");
                // With maxReconnectRetries 3, the fourth failure in a row throws. With 0, the
                // first failure throws.
                if (failures > _maxReconnectRetries)
                {
                    throw new InvalidOperationException(
                        $"Deepgram streaming failed after {_maxReconnectRetries} retries: {ex.Message}", ex);
                }

                var delay = ComputeBackoff(failures);
                AppLogger.Warning("DeepgramStreamingClient", "Connection failed ({0}); retry {1}/{2} in {3:F2}s",
                    ex.Message, failures, _maxReconnectRetries, delay.TotalSeconds);
                try
                {
                    // Cancellation during the wait ends quietly, like cancellation during
                    // streaming.
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    private static string ResolveBaseUrl()
    {
        var value = Environment.GetEnvironmentVariable(BaseUrlEnvKey);
        // A missing, malformed or non-WebSocket override falls back to the default. Any path,
        // query or fragment is dropped, so /v1/listen always follows the host.
        if (!Uri.TryCreate(string.IsNullOrWhiteSpace(value) ? DefaultBaseUrl : value.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeWss && uri.Scheme != Uri.UriSchemeWs))
        {
            return DefaultBaseUrl;
        }

        return uri.GetLeftPart(UriPartial.Authority);
    }

    private Uri BuildListenUri()
    {
        // linear16 is headerless, so sample_rate and channels must describe the frames the
        // provider actually yields.
        var query = string.Join('&',
            $"model={Uri.EscapeDataString(_model)}",
            "encoding=linear16",
            $"sample_rate={_sampleRate}",
            $"channels={_channels}",
            "interim_results=true",
            "utterance_end_ms=1000",
            "vad_events=true");
        return new Uri($"{ResolveBaseUrl()}/v1/listen?{query}");
    }

    private TimeSpan ComputeBackoff(int failures)
    {
        // With base 1 and max 30, failures 1 to 5 wait 1, 2, 4, 8 and 16 s, and from the sixth on
        // the wait is capped at 30.
        var seconds = Math.Min(_reconnectBackoffSeconds * Math.Pow(2, failures - 1), _reconnectBackoffMaxSeconds);
        // A jitter of 0.2 scales the wait by a uniform factor in [0.8, 1.2). A jitter above 1
        // could make the wait negative, hence the clamp to zero.
        seconds *= 1 + _reconnectBackoffJitter * (Random.Shared.NextDouble() * 2 - 1);
        return TimeSpan.FromSeconds(Math.Max(0, seconds));
    }

    private static async Task StreamConnectionAsync(
        ClientWebSocket socket,
        Func<CancellationToken, IAsyncEnumerable<byte[]>> audioFrameProvider,
        Action<TranscriptEvent> onEvent,
        CancellationToken cancellationToken)
    {
        var closeStreamSent = false;
        // A linked source lets the finally stop this connection's receive loop and provider
        // without cancelling the caller's token.
        using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Receives run alongside the sends. closeStreamSent is read at close time, so a close
        // after CloseStream counts as normal and one before it is an error.
        var receiveTask = ReceiveAsync(socket, onEvent, () => closeStreamSent, connectionCts.Token);
        try
        {
            await foreach (var frame in audioFrameProvider(connectionCts.Token).WithCancellation(connectionCts.Token))
            {
                if (receiveTask.IsCompleted)
                {
                    // The server went away mid-stream: surface why.
                    await receiveTask;
                }

                await socket.SendAsync(frame, WebSocketMessageType.Binary, true, connectionCts.Token);
            }

            closeStreamSent = true;
            await socket.SendAsync(CloseStreamMessage, WebSocketMessageType.Text, true, connectionCts.Token);
            await receiveTask;
            // CloseReceived means the server's close arrived and ours is still owed. Only then is
            // the output side closed.
            if (socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancellationToken);
            }
        }
        finally
        {
            // Cancelled on every exit, so a receive loop left running after a send failure stops
            // before the socket is disposed.
            connectionCts.Cancel();
            try
            {
                await receiveTask;
            }
            catch
            {
                // Its failure, if any, has already ended the send loop.
            }
        }
    }

    private static async Task ReceiveAsync(
        ClientWebSocket socket,
        Action<TranscriptEvent> onEvent,
        Func<bool> closeStreamSent,
        CancellationToken cancellationToken)
    {
        // Reads are 16 KiB. Longer messages are gathered across reads until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (!closeStreamSent())
                {
                    throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely,
                        $"Deepgram closed the connection ({result.CloseStatus} {result.CloseStatusDescription})");
                }

                return;
            }

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }

            // A message that is not JSON throws here and ends the stream without a retry.
            var transcriptEvent = ParseEvent(message.ToArray());
            // Emptied after each whole message so the next one starts clean.
            message.SetLength(0);
            if (transcriptEvent is not null)
            {
                onEvent(transcriptEvent);
            }
        }
    }

    private static TranscriptEvent? ParseEvent(byte[] json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var type = root.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
        switch (type)
        {
            case "Results":
                // An empty transcript still yields an event, because is_final and speech_final
                // matter even without words.
                var transcript = root.TryGetProperty("channel", out var channel)
                                 && channel.TryGetProperty("alternatives", out var alternatives)
                                 && alternatives.GetArrayLength() > 0
                                 && alternatives[0].TryGetProperty("transcript", out var text)
                    ? text.GetString() ?? string.Empty
                    : string.Empty;
                return new TranscriptEvent
                {
                    EventType = type,
                    IsFinal = root.TryGetProperty("is_final", out var isFinal) && isFinal.ValueKind == JsonValueKind.True,
                    SpeechFinal = root.TryGetProperty("speech_final", out var speechFinal) && speechFinal.ValueKind == JsonValueKind.True,
                    Transcript = transcript
                };
            case "UtteranceEnd":
            case "SpeechStarted":
                return new TranscriptEvent { EventType = type };
            // Other message types are dropped and never reach onEvent.
            default:
                return null;
        }
    }
}
