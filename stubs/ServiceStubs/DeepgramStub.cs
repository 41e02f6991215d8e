// Stand-in for Deepgram's live listen WebSocket. It cuts the PCM16 stream into utterances by level
// (speech, then about a second below it) and has Debian's pocketsphinx transcribe each one, sending
// SpeechStarted, Results and UtteranceEnd in Deepgram's JSON shape.
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DalbeVik.ServiceStubs;

public static class DeepgramStub
{
    private const int RecognizerSampleRate = 16000;
    private const double SpeechLevel = 0.02;
    private const int SilenceToEndMs = 1000;
    private const int BlockMs = 20;

    public static async Task ListenAsync(HttpListenerContext context)
    {
        var authorization = context.Request.Headers["Authorization"] ?? string.Empty;
        // Any key that is not blank after "Token " is accepted, whereas Deepgram rejects a key
        // that does not belong to an account.
        if (!authorization.StartsWith("Token ", StringComparison.Ordinal) || authorization[6..].Trim().Length == 0)
        {
            context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            context.Response.Close();
            return;
        }

        // Only sample_rate and channels are read from the query, and a missing or unreadable rate
        // falls back to 16000; other options that Deepgram honours, such as model, encoding or
        // interim_results, change nothing here.
        var sampleRate = int.TryParse(context.Request.QueryString["sample_rate"], out var rate) ? rate : RecognizerSampleRate;
        var channels = int.TryParse(context.Request.QueryString["channels"], out var count) ? count : 1;
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var session = new Session(socket, sampleRate, channels);

        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                break;
            }

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }

            var payload = message.ToArray();
            message.SetLength(0);
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                await session.AddPcmAsync(payload);
            }
            else if (Encoding.UTF8.GetString(payload).Contains("CloseStream", StringComparison.Ordinal))
            {
                // Any text message that merely contains CloseStream ends the session; other
                // control messages, such as KeepAlive or Finalize, are read and dropped here,
                // whereas Deepgram acts on them.
                await session.EndUtteranceAsync();
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                return;
            }
        }
    }

    private sealed class Session
    {
        private readonly WebSocket _socket;
        private readonly int _sampleRate;
        private readonly int _channels;
        private readonly int _blockFrames;
        private readonly List<float> _block = new();
        private readonly List<float> _utterance = new();
        private byte? _oddByte;
        private long _framesSeen;
        private long _utteranceStartFrame;
        private int _silentMs;
        private bool _speaking;

        public Session(WebSocket socket, int sampleRate, int channels)
        {
            _socket = socket;
            _sampleRate = sampleRate;
            _channels = Math.Max(1, channels);
            _blockFrames = Math.Max(1, sampleRate * BlockMs / 1000);
        }

        /// <summary>
        /// Interleaved PCM16 is mixed to mono and judged in 20 ms blocks.
        /// </summary>
        public async Task AddPcmAsync(byte[] payload)
        {
            var bytes = _oddByte is { } odd ? new[] { odd }.Concat(payload).ToArray() : payload;
            _oddByte = bytes.Length % 2 == 1 ? bytes[^1] : null;
            var samples = bytes.Length / 2;
            for (var frame = 0; frame + _channels <= samples; frame += _channels)
            {
                var sum = 0f;
                for (var channel = 0; channel < _channels; channel++)
                {
                    sum += BitConverter.ToInt16(bytes, (frame + channel) * 2) / 32768f;
                }

                _block.Add(sum / _channels);
                if (_block.Count == _blockFrames)
                {
                    await JudgeBlockAsync();
                }
            }
        }

        public async Task EndUtteranceAsync()
        {
            if (!_speaking)
            {
                return;
            }

            _speaking = false;
            var transcript = Transcribe(_utterance);
            var start = _utteranceStartFrame / (double)_sampleRate;
            // Each utterance gets one final result with a single alternative, a fixed confidence
            // of 1.0 and no per-word entries, whereas Deepgram reports a measured confidence and
            // word timings.
            await SendAsync(new JsonObject
            {
                ["type"] = "Results",
                ["is_final"] = true,
                ["speech_final"] = true,
                ["start"] = start,
                ["duration"] = _utterance.Count / (double)_sampleRate,
                ["channel"] = new JsonObject
                {
                    ["alternatives"] = new JsonArray(new JsonObject { ["transcript"] = transcript, ["confidence"] = 1.0 })
                }
            });
            await SendAsync(new JsonObject
            {
                ["type"] = "UtteranceEnd",
                ["last_word_end"] = start + _utterance.Count / (double)_sampleRate
            });
            _utterance.Clear();
        }

        private async Task JudgeBlockAsync()
        {
            var level = Math.Sqrt(_block.Sum(sample => sample * sample) / _block.Count);
            var blockStart = _framesSeen;
            _framesSeen += _block.Count;
            if (level >= SpeechLevel)
            {
                if (!_speaking)
                {
                    _speaking = true;
                    _utteranceStartFrame = blockStart;
                    await SendAsync(new JsonObject { ["type"] = "SpeechStarted", ["timestamp"] = blockStart / (double)_sampleRate });
                }

                _silentMs = 0;
            }
            else if (_speaking)
            {
                _silentMs += BlockMs;
            }

            if (_speaking)
            {
                _utterance.AddRange(_block);
            }

            _block.Clear();
            if (_speaking && _silentMs >= SilenceToEndMs)
            {
                await EndUtteranceAsync();
            }
        }

        private Task SendAsync(JsonObject json)
        {
            return _socket.SendAsync(Encoding.UTF8.GetBytes(json.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// pocketsphinx reads 16 kHz mono WAV, so the utterance is resampled linearly first.
        /// </summary>
        private string Transcribe(List<float> samples)
        {
            var path = Path.Combine(Path.GetTempPath(), $"deepgram-stub-{Guid.NewGuid():N}.wav");
            try
            {
                var count = (int)((long)samples.Count * RecognizerSampleRate / _sampleRate);
                var pcm = new byte[count * 2];
                for (var i = 0; i < count; i++)
                {
                    var position = i * (double)_sampleRate / RecognizerSampleRate;
                    var index = Math.Min((int)position, samples.Count - 1);
                    var next = Math.Min(index + 1, samples.Count - 1);
                    var value = samples[index] + (samples[next] - samples[index]) * (float)(position - index);
                    BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)Math.Clamp(value * 32767f, -32768f, 32767f));
                }

                File.WriteAllBytes(path, WavHeader(pcm.Length).Concat(pcm).ToArray());
                using var process = Process.Start(new ProcessStartInfo("pocketsphinx_continuous", $"-infile \"{path}\" -logfn /dev/null")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                })!;
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return string.Join(' ', output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static byte[] WavHeader(int dataLength)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write("RIFF"u8);
            writer.Write(36 + dataLength);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(RecognizerSampleRate);
            writer.Write(RecognizerSampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(dataLength);
            writer.Flush();
            return stream.ToArray();
        }
    }
}
