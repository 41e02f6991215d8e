/*
 * Runs live transcription end to end against local servers, with DEEPGRAM_API_URL pointing the
 * client at them. The StandIn fixture answers the full streaming path fed from a bundled WAV. A
 * hand-written HttpListener WebSocket server in one test drops the first connection to check
 * reconnection. Failures are measured from the process-wide telemetry counter, read before and
 * after.
 */
using System.Net;
using System.Net.WebSockets;
using System.Threading.Channels;
using DalbeVik.Windows.Services.Diagnostics;
using DalbeVik.Windows.Services.Transcription;

namespace DalbeVik.Windows.Tests;

/// <summary>
/// DEEPGRAM_API_URL is process-wide, so every test that sets it lives in this one class and runs in
/// turn.
/// </summary>
public sealed class TranscribeLiveTests : IClassFixture<StandIn>
{
    /// <summary>
    /// The WAV is resolved under the test output directory, not the source tree.
    /// </summary>
    private static readonly string QuestionWav = Path.Combine(AppContext.BaseDirectory, "Data", "question.wav");
    private readonly StandIn _standIn;

    public TranscribeLiveTests(StandIn standIn)
    {
        _standIn = standIn;
    }

    [Fact]
    public async Task TranscribeLive_MockWavWithoutLoopEndsByItselfWithAFinalTranscript()
    {
        Environment.SetEnvironmentVariable("DEEPGRAM_API_URL", $"ws://127.0.0.1:{_standIn.Port}");
        var events = new List<TranscriptEvent>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        await TranscribeAsync("dg-test-key", 0, events.Add, timeout.Token);

        // The 60 s token only guards against a hang; this assert shows the run ended by itself
        // before then.
        Assert.False(timeout.IsCancellationRequested);
        Assert.Contains(events, e => e.EventType == "SpeechStarted");
        Assert.Contains(events, e => e.EventType == "Results" && e.IsFinal && e.SpeechFinal && e.Transcript.Trim().Length > 0);
        Assert.Contains(events, e => e.EventType == "UtteranceEnd");
    }

    [Fact]
    public async Task TranscribeLive_MissingApiKeyFailsAfterTheConfiguredRetries()
    {
        Environment.SetEnvironmentVariable("DEEPGRAM_API_URL", $"ws://127.0.0.1:{_standIn.Port}");
        var failuresBefore = Failures();

        // With an empty key and 2 retries there are 3 attempts. The counter is shared across the
        // process, so the check uses the difference.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => TranscribeAsync(string.Empty, 2, _ => { }, CancellationToken.None));

        Assert.Contains("after 2 retries", error.Message);
        Assert.Equal(3, Failures() - failuresBefore);
    }

    [Fact]
    public async Task StreamWithReconnect_DroppedConnectionIsMadeAgainAndTheFramesGoOn()
    {
        var port = StandIn.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var received = new List<int>[] { new(), new() };
        var server = Task.Run(async () =>
        {
            // Exactly two connections are accepted. The first is aborted after 5 binary frames.
            // The second is read until a non-binary message arrives, then closed normally.
            for (var connection = 0; connection < 2; connection++)
            {
                var context = await listener.GetContextAsync();
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                var buffer = new byte[1024];
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType != WebSocketMessageType.Binary)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                        break;
                    }

                    // The first byte of each frame is its index, so the order of arrival can be
                    // checked.
                    received[connection].Add(buffer[0]);
                    if (connection == 0 && received[0].Count == 5)
                    {
                        // Abort drops the connection with no WebSocket close handshake, which the
                        // client must treat as a lost connection.
                        context.Response.Abort();
                        break;
                    }
                }
            }
        });
        Environment.SetEnvironmentVariable("DEEPGRAM_API_URL", $"ws://127.0.0.1:{port}");

        var frames = Channel.CreateUnbounded<byte[]>();
        _ = Task.Run(async () =>
        {
            // 40 frames 10 ms apart give the reconnect time to happen mid-stream; completing the
            // channel ends the stream.
            for (byte i = 0; i < 40; i++)
            {
                frames.Writer.TryWrite(new[] { i, (byte)0 });
                await Task.Delay(10);
            }

            frames.Writer.Complete();
        });
        var client = new DeepgramStreamingClient("dg-test-key", 16000, 1, "nova-2", 3, 0, 0, 0);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Both connections read from one channel, so the second continues with later frames
        // instead of replaying the first ones.
        await client.StreamWithReconnectAsync(token => frames.Reader.ReadAllAsync(token), _ => { }, cts.Token);
        await server.WaitAsync(TimeSpan.FromSeconds(10));

        // The first connection saw frames 0 to 4; the second starts after 4 and ends with the last
        // frame, 39.
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, received[0]);
        Assert.NotEmpty(received[1]);
        Assert.Equal(39, received[1][^1]);
        Assert.True(received[1][0] > 4);
    }

    /// <summary>
    /// A counter that has never been incremented reads as 0.
    /// </summary>
    private static long Failures() => AppTelemetry.GetSnapshot().Counters.GetValueOrDefault("deepgram.connection.failed");

    private static Task TranscribeAsync(string apiKey, int retries, Action<TranscriptEvent> onEvent, CancellationToken token)
    {
        return LiveTranscriptionService.TranscribeLiveAudioAsync(
            apiKey, null, 16000, 1, 20, null, "nova-2", retries, 0, 0, 0,
            onEvent, null, token, mockAudioPath: QuestionWav, mockAudioLoop: false);
    }
}
