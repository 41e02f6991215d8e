/*
 * Checks AudioConversion on capture bytes and float buffers. The tests decode 16-, 24- and 32-bit
 * integer PCM and both 32-bit float layouts to the same four samples. They also check mono mixing,
 * linear resampling, clipping, and RMS measured over PCM16 bytes.
 */
using DalbeVik.Windows.Services.Audio;
using NAudio.Wave;

namespace DalbeVik.Windows.Tests;

public sealed class AudioConversionTests
{
    /// <summary>
    /// Each value is exact in every format below; for example, 0.5 is 16384 in 16 bits and 4194304
    /// in 24 bits.
    /// </summary>
    private static readonly float[] Expected = { 0.5f, -0.25f, 0f, -1f };

    public static IEnumerable<object[]> Formats()
    {
        yield return new object[] { new WaveFormat(16000, 16, 1), Pcm(16, v => BitConverter.GetBytes((short)(v * 32768))) };
        // 24-bit samples keep the low three little-endian bytes of the scaled int, so -0.25
        // becomes -2097152 stored in three bytes.
        yield return new object[] { new WaveFormat(16000, 24, 1), Pcm(24, v => BitConverter.GetBytes((int)(v * 8388608))[..3]) };
        // The scale is 2^31, so -1 maps exactly to int.MinValue.
        yield return new object[] { new WaveFormat(16000, 32, 1), Pcm(32, v => BitConverter.GetBytes((int)Math.Max(v * 2147483648.0, int.MinValue))) };
        yield return new object[] { WaveFormat.CreateIeeeFloatWaveFormat(16000, 1), Pcm(32, BitConverter.GetBytes) };
        // WASAPI loopback hands over its mix format as WAVE_FORMAT_EXTENSIBLE.
        yield return new object[] { new WaveFormatExtensible(16000, 32, 1), Pcm(32, BitConverter.GetBytes) };
    }

    private static byte[] Pcm(int bits, Func<float, byte[]> encode) => Expected.SelectMany(encode).ToArray();

    [Theory]
    [MemberData(nameof(Formats))]
    public void ConvertToFloatSamples_DecodesEachCaptureFormat(WaveFormat format, byte[] bytes)
    {
        var samples = AudioConversion.ConvertToFloatSamples(bytes, bytes.Length, format);

        Assert.Equal(Expected.Length, samples.Length);
        for (var i = 0; i < Expected.Length; i++)
        {
            // Compares to three decimal places, which absorbs the scale difference between
            // encoding by 32768 and any decoding by 32767.
            Assert.Equal(Expected[i], samples[i], 3);
        }
    }

    [Fact]
    public void ConvertToFloatSamples_ReadsOnlyTheRecordedBytesAndRefusesOtherEncodings()
    {
        var bytes = new byte[] { 0x00, 0x40, 0x00, 0x40 };
        // With a count of 2, only the first two of the four bytes are decoded, giving one sample.
        Assert.Single(AudioConversion.ConvertToFloatSamples(bytes, 2, new WaveFormat(16000, 16, 1)));
        Assert.Throws<NotSupportedException>(() =>
            AudioConversion.ConvertToFloatSamples(bytes, 4, WaveFormat.CreateALawFormat(8000, 1)));
    }

    [Fact]
    public void ConvertToPcm16_MixesStereoToMonoAndResamples()
    {
        // One second of 48 kHz stereo: left 0.5, right -0.1.
        var stereo = Enumerable.Range(0, 48000).SelectMany(_ => new[] { 0.5f, -0.1f }).ToArray();

        // Each frame mixes to (0.5 + -0.1) / 2 = 0.2, and the 48000 frames at 48 kHz become 16000
        // at 16 kHz.
        var mono = AudioConversion.ConvertToPcm16(stereo, 48000, 2, 16000, 1);

        Assert.Equal(16000, mono.Length);
        // 0.2 * 32767 = 6553.4, which rounds to 6553.
        Assert.All(mono, sample => Assert.Equal((short)Math.Round(0.2 * 32767), sample));
    }

    [Fact]
    public void ConvertToPcm16_InterpolatesWhenUpsamplingAndCopiesMonoToEveryChannel()
    {
        var ramp = new[] { 0f, 0.5f };

        var stereo = AudioConversion.ConvertToPcm16(ramp, 8000, 1, 16000, 2);

        // Doubling the rate gives four mono values, 0, 0.25, 0.5 and 0.5, with the last input held
        // past the end. Scaled by 32767, 8191.75 rounds to 8192 and 16383.5 gives 16384, and each
        // value is written to both channels.
        Assert.Equal(new short[] { 0, 0, 8192, 8192, 16384, 16384, 16384, 16384 }, stereo);
    }

    [Fact]
    public void ConvertToPcm16_ClipsOutOfRangeSamples()
    {
        var pcm = AudioConversion.ConvertToPcm16(new[] { 1.5f, -2f }, 16000, 1, 16000, 1);

        // Clipping is symmetric, so -2 becomes -32767 rather than -32768.
        Assert.Equal(new short[] { 32767, -32767 }, pcm);
    }

    [Fact]
    public void ComputeRmsFromPcm16_MeasuresTheWholeBuffer()
    {
        var bytes = new short[] { 16384, -16384, 16384, -16384 }.SelectMany(BitConverter.GetBytes).ToArray();

        // Samples of ±16384 are ±0.5 of full scale, so the RMS is 0.5; an empty buffer gives 0
        // rather than dividing by zero.
        Assert.Equal(0.5, AudioConversion.ComputeRmsFromPcm16(bytes), 3);
        Assert.Equal(0, AudioConversion.ComputeRmsFromPcm16(Array.Empty<byte>()));
    }
}
