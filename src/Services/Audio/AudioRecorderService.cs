using NAudio.Wave;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Services.Audio;

public static class AudioRecorderService
{
    /// <summary>
    /// Captures for the given seconds and writes PCM16 WAV; the capture's time limit ends it by
    /// cancellation, which is its normal end.
    /// </summary>
    public static async Task<string> RecordToWavAsync(
        string outputPath,
        string? deviceName,
        int sampleRate,
        int channels,
        double seconds)
    {
        var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(outputPath));
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? ".");

        var samples = await CaptureAsync(deviceName, sampleRate, channels, seconds);
        using (var writer = new WaveFileWriter(fullPath, new WaveFormat(sampleRate, 16, channels)))
        {
            writer.Write(samples, 0, samples.Length);
        }

        AppLogger.Info("AudioRecorderService", "Recorded {0} bytes from '{1}'", samples.Length, deviceName ?? "default loopback");
        return fullPath;
    }

    public static async Task<IReadOnlyList<CaptureProbeResult>> ProbeCaptureDevicesAsync(int sampleRate, int channels, double seconds)
    {
        var results = new List<CaptureProbeResult>();
        foreach (var name in AudioDeviceService.ListCaptureDeviceNames(true))
        {
            try
            {
                var samples = await CaptureAsync(name, sampleRate, channels, seconds);
                results.Add(new CaptureProbeResult
                {
                    Name = name,
                    Ok = true,
                    Rms = AudioConversion.ComputeRmsFromPcm16(samples)
                });
            }
            catch (Exception ex)
            {
                results.Add(new CaptureProbeResult { Name = name, Ok = false, Message = ex.Message });
            }
        }

        return results;
    }

    private static async Task<byte[]> CaptureAsync(string? deviceName, int sampleRate, int channels, double seconds)
    {
        using var buffer = new MemoryStream();
        await using var source = new LiveAudioChunkSource(deviceName!, sampleRate, channels, 20, seconds);
        try
        {
            await foreach (var chunk in source.CaptureAsync(CancellationToken.None))
            {
                buffer.Write(chunk, 0, chunk.Length);
            }
        }
        catch (OperationCanceledException)
        {
            // The time limit was reached.
        }

        return buffer.ToArray();
    }
}
