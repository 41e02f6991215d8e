using NAudio.Wave;

namespace DalbeVik.Windows.Services.Audio;

/// <summary>
/// Decodes captured or file audio to float samples and turns them into interleaved PCM16 at the
/// rate and channel count that transcription expects.
/// </summary>
public static class AudioConversion
{
    public static float[] ConvertToFloatSamples(byte[] buffer, int bytesRecorded, WaveFormat format)
    {
        // WASAPI loopback reports WAVE_FORMAT_EXTENSIBLE; its sub-format says PCM or IEEE float.
        if (format is WaveFormatExtensible extensible)
        {
            format = extensible.ToStandardWaveFormat();
        }

        var bytesPerSample = format.BitsPerSample / 8;
        var count = Math.Min(bytesRecorded, buffer.Length) / bytesPerSample;
        var samples = new float[count];
        switch (format.Encoding, format.BitsPerSample)
        {
            case (WaveFormatEncoding.IeeeFloat, 32):
                Buffer.BlockCopy(buffer, 0, samples, 0, count * 4);
                break;
            case (WaveFormatEncoding.Pcm, 16):
                for (var i = 0; i < count; i++)
                {
                    samples[i] = BitConverter.ToInt16(buffer, i * 2) / 32768f;
                }
                break;
            case (WaveFormatEncoding.Pcm, 24):
                for (var i = 0; i < count; i++)
                {
                    var offset = i * 3;
                    var value = (buffer[offset] << 8 | buffer[offset + 1] << 16 | buffer[offset + 2] << 24) >> 8;
                    samples[i] = value / 8388608f;
                }
                break;
            case (WaveFormatEncoding.Pcm, 32):
                for (var i = 0; i < count; i++)
                {
                    samples[i] = BitConverter.ToInt32(buffer, i * 4) / 2147483648f;
                }
                break;
            default:
                throw new NotSupportedException(
                    $"Unsupported audio format: {format.Encoding} {format.BitsPerSample}-bit");
        }

        return samples;
    }

    public static short[] ConvertToPcm16(
        float[] samples,
        int sourceRate,
        int sourceChannels,
        int targetRate,
        int targetChannels)
    {
        if (sourceRate <= 0 || targetRate <= 0) throw new ArgumentException("sample rates must be > 0");
        if (sourceChannels <= 0 || targetChannels <= 0) throw new ArgumentException("channels must be > 0");

        var sourceFrames = samples.Length / sourceChannels;
        if (sourceFrames == 0)
        {
            return Array.Empty<short>();
        }

        var targetFrames = (int)Math.Round(sourceFrames * (double)targetRate / sourceRate);
        var output = new short[targetFrames * targetChannels];
        var step = (double)sourceRate / targetRate;
        for (var frame = 0; frame < targetFrames; frame++)
        {
            // Linear interpolation between the two nearest source frames.
            var position = frame * step;
            var index = Math.Min((int)position, sourceFrames - 1);
            var next = Math.Min(index + 1, sourceFrames - 1);
            var fraction = (float)(position - index);
            for (var channel = 0; channel < targetChannels; channel++)
            {
                var value = MixChannel(samples, index, sourceChannels, channel, targetChannels) * (1 - fraction)
                            + MixChannel(samples, next, sourceChannels, channel, targetChannels) * fraction;
                output[frame * targetChannels + channel] = (short)Math.Round(Math.Clamp(value, -1f, 1f) * 32767f);
            }
        }

        return output;
    }

    public static double ComputeRmsFromPcm16(byte[] pcm16)
    {
        return MicVadMonitor.ComputeRms(pcm16, pcm16.Length);
    }

    /// <summary>
    /// Mono output averages every source channel; otherwise each target channel takes the source
    /// channel of the same number, and channels the source lacks take the average.
    /// </summary>
    private static float MixChannel(float[] samples, int frame, int sourceChannels, int targetChannel, int targetChannels)
    {
        var start = frame * sourceChannels;
        if (targetChannels > 1 && targetChannel < sourceChannels)
        {
            return samples[start + targetChannel];
        }

        var sum = 0f;
        for (var channel = 0; channel < sourceChannels; channel++)
        {
            sum += samples[start + channel];
        }

        return sum / sourceChannels;
    }
}
