/*
 * Reads a WAV file with NAudio and turns it into interleaved 16-bit PCM in the requested sample
 * rate and channel count. It can also replay that audio as a stream of byte chunks. LoadWavAsPcm16
 * reads the whole file and hands the bytes to AudioConversion, first for float decoding and then
 * for conversion to the target format. IterMockWavPcm16Chunks calls it once and slices the result
 * into frame-sized chunks. Along the way it can cap the total duration, loop the clip and pace its
 * output to real time.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace DalbeVik.Windows.Services.Audio;

public static class MockAudioSource
{
    /// <summary>
    /// The target format is checked before the file is touched, so bad arguments fail even when the
    /// path is missing.
    /// </summary>
    public static short[] LoadWavAsPcm16(string wavPath, int sampleRate, int channels)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentException("sampleRate must be > 0");
        }

        if (channels <= 0)
        {
            throw new ArgumentException("channels must be > 0");
        }

        // Environment variables in the path are expanded before it is resolved to an absolute
        // path.
        var expanded = Environment.ExpandEnvironmentVariables(wavPath);
        var fullPath = Path.GetFullPath(expanded);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"Mock audio file not found: {fullPath}");
        }

        using var reader = new NAudio.Wave.WaveFileReader(fullPath);
        var sourceFormat = reader.WaveFormat;

        var rawBytes = new byte[reader.Length];
        var read = 0;
        // A single Read may return fewer bytes than asked, so this loops until the buffer is full
        // or the reader returns nothing.
        while (read < rawBytes.Length)
        {
            var n = reader.Read(rawBytes, read, rawBytes.Length - read);
            if (n <= 0)
            {
                break;
            }

            read += n;
        }

        if (read <= 0)
        {
            throw new InvalidOperationException($"Mock audio file has no frames: {fullPath}");
        }

        // Only the first `read` bytes are decoded, so a short read converts just the data actually
        // obtained.
        var floatSamples = AudioConversion.ConvertToFloatSamples(rawBytes, read, sourceFormat);
        return AudioConversion.ConvertToPcm16(
            floatSamples,
            sourceFormat.SampleRate,
            sourceFormat.Channels,
            sampleRate,
            channels);
    }

    public static async IAsyncEnumerable<byte[]> IterMockWavPcm16Chunks(
        string wavPath,
        int sampleRate,
        int channels,
        int frameDurationMs,
        double? maxDurationSeconds,
        bool loop,
        bool paceRealtime,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (frameDurationMs <= 0)
        {
            throw new ArgumentException("frameDurationMs must be > 0");
        }

        if (maxDurationSeconds is <= 0)
        {
            throw new ArgumentException("maxDurationSeconds must be > 0 when provided");
        }

        var audio = LoadWavAsPcm16(wavPath, sampleRate, channels);
        if (audio.Length == 0)
        {
            yield break;
        }

        // This is the number of samples per channel in each chunk, and Max keeps it at least one.
        // For example, 16000 Hz and 20 ms give 320 samples, or 640 shorts in stereo.
        var frameSamples = Math.Max(1, (int)Math.Round(sampleRate * (frameDurationMs / 1000.0)));
        var frameValues = frameSamples * channels;
        var streamedSampleFrames = 0;
        var startedAt = DateTime.UtcNow;

        while (!cancellationToken.IsCancellationRequested)
        {
            var index = 0;
            while (index < audio.Length && !cancellationToken.IsCancellationRequested)
            {
                var remaining = frameValues;
                // The cap counts sample frames across all loop passes. For example, 16000 Hz and
                // 1.5 s allow 24000 frames, and the chunk that reaches the cap is trimmed to fit.
                if (maxDurationSeconds is > 0)
                {
                    var maxFrames = (int)Math.Round(sampleRate * maxDurationSeconds.Value);
                    var remainingFrames = maxFrames - streamedSampleFrames;
                    if (remainingFrames <= 0)
                    {
                        yield break;
                    }

                    remaining = Math.Min(remaining, remainingFrames * channels);
                }

                // The last chunk of a pass may be shorter than a full frame.
                var chunkSize = Math.Min(remaining, audio.Length - index);
                if (chunkSize <= 0)
                {
                    yield break;
                }

                var chunk = new short[chunkSize];
                Array.Copy(audio, index, chunk, 0, chunkSize);
                index += chunkSize;
                streamedSampleFrames += chunkSize / channels;

                // BlockCopy writes each short as two bytes in the machine's native byte order.
                var bytes = new byte[chunkSize * 2];
                Buffer.BlockCopy(chunk, 0, bytes, 0, bytes.Length);
                yield return bytes;

                // Pacing compares the audio time streamed so far with the wall time since start.
                // As a result it catches up after a slow consumer instead of adding a fixed wait
                // per chunk.
                if (paceRealtime)
                {
                    var targetElapsed = TimeSpan.FromSeconds(streamedSampleFrames / (double)sampleRate);
                    var actualElapsed = DateTime.UtcNow - startedAt;
                    var delay = targetElapsed - actualElapsed;
                    if (delay > TimeSpan.Zero)
                    {
                        // Cancellation during the wait ends the stream instead of throwing to the
                        // consumer.
                        try
                        {
                            await Task.Delay(delay, cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            yield break;
                        }
                    }
                }
            }

            // Without loop, one pass ends the stream. With loop, index restarts at 0 while
            // streamed frames keep counting toward the cap.
            if (!loop)
            {
                yield break;
            }
        }
    }
}
