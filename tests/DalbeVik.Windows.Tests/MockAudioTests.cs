/*
 * Exercises the mock audio path and the microphone voice-activity helpers. A synthetic stereo WAV
 * is written to a fresh temp folder, then loaded whole as PCM16 and streamed as fixed-length
 * chunks, which checks format conversion, chunk sizes, looping and the duration cap. Separate
 * tests drive the speaking detector with fixed timestamps and the RMS meter with hand-built sample
 * bytes.
 */
using DalbeVik.Windows.Services.Audio;
using NAudio.Wave;

namespace DalbeVik.Windows.Tests;

public sealed class MockAudioTests
{
    /// <summary>
    /// 0.1 s of 8 kHz stereo whose left channel ramps up and whose right channel is silent.
    /// </summary>
    private static string WriteStereoWav()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("dalbevik-wav-").FullName, "mock.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 2));
        // 800 frames at 8 kHz is 0.1 s, and frame / 1600 keeps the left ramp just under half of
        // full scale (799 / 1600 ≈ 0.499).
        for (var frame = 0; frame < 800; frame++)
        {
            writer.WriteSample(frame / 1600f);
            writer.WriteSample(0f);
        }

        return path;
    }

    [Fact]
    public void LoadWavAsPcm16_ConvertsTheFileToTheRequestedFormat()
    {
        var pcm = MockAudioSource.LoadWavAsPcm16(WriteStereoWav(), 16000, 1);

        // Going from 8 kHz stereo to 16 kHz mono doubles 800 frames into 1600 samples. The 8000 to
        // 8200 range fits the last left value (≈0.499 × 32767 ≈ 16362) halved by mixing with the
        // silent right channel, about 8181.
        Assert.Equal(1600, pcm.Length);
        Assert.InRange(pcm[^1], 8000, 8200);
        Assert.Throws<FileNotFoundException>(() => MockAudioSource.LoadWavAsPcm16("missing.wav", 16000, 1));
        // The same missing path throws ArgumentException once the rate is zero, so the arguments
        // are checked before the file is looked up.
        Assert.Throws<ArgumentException>(() => MockAudioSource.LoadWavAsPcm16("missing.wav", 0, 1));
    }

    [Fact]
    public async Task IterMockWavPcm16Chunks_CutsFramesAndStopsAtTheEndOrTheCap()
    {
        var path = WriteStereoWav();

        var once = await Collect(path, maxSeconds: null, loop: false);
        // At 16 kHz mono, a 20 ms chunk is 320 samples or 640 bytes, so the 1600 samples of one
        // pass fill exactly 5 full chunks.
        Assert.Equal(5, once.Count);
        Assert.All(once, chunk => Assert.Equal(640, chunk.Length));

        // With looping on, only the 0.25 s cap ends the stream: 4000 samples are 8000 bytes, which
        // is 12 full chunks of 640 bytes plus a final 320-byte chunk. The sixth chunk equals the
        // first because the file's 5 chunks wrap around.
        var capped = await Collect(path, maxSeconds: 0.25, loop: true);
        Assert.Equal(4000 * 2, capped.Sum(chunk => chunk.Length));
        Assert.Equal(320, capped[^1].Length);
        Assert.Equal(once[0], capped[5]);
    }

    private static async Task<List<byte[]>> Collect(string path, double? maxSeconds, bool loop)
    {
        var chunks = new List<byte[]>();
        await foreach (var chunk in MockAudioSource.IterMockWavPcm16Chunks(path, 16000, 1, 20, maxSeconds, loop, false, CancellationToken.None))
        {
            chunks.Add(chunk);
        }

        return chunks;
    }

    [Fact]
    public void DetectUserSpeaking_HoldsSpeechThroughShortPauses()
    {
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var hold = TimeSpan.FromMilliseconds(450);

        // The hold is inclusive. Loud input (0.05 over the 0.02 threshold) starts speech and
        // stamps the time. Quiet input exactly 450 ms after the last speech still counts as
        // speaking, while at 451 ms it stops and keeps the old stamp. Quiet input while not
        // speaking stays off.
        Assert.Equal((true, start), MicVadMonitor.DetectUserSpeaking(0.05, 0.02, false, null, start, hold));
        Assert.Equal((true, start), MicVadMonitor.DetectUserSpeaking(0.01, 0.02, true, start, start.AddMilliseconds(450), hold));
        Assert.Equal((false, start), MicVadMonitor.DetectUserSpeaking(0.01, 0.02, true, start, start.AddMilliseconds(451), hold));
        Assert.Equal((false, start), MicVadMonitor.DetectUserSpeaking(0.01, 0.02, false, start, start.AddMilliseconds(10), hold));
    }

    [Fact]
    public void ComputeRms_CountsOnlyTheRecordedBytes()
    {
        // Two full-scale 16-bit samples followed by two zero samples, as little-endian bytes.
        var bytes = new short[] { 32767, 32767, 0, 0 }.SelectMany(BitConverter.GetBytes).ToArray();

        // The byte count limits what is read. Counting 4 bytes covers only the full-scale pair,
        // giving 1.0. Counting 8 bytes adds the zeros, giving √(2/4). Counting 1 byte is less than
        // one whole sample, giving 0.
        Assert.Equal(1.0, MicVadMonitor.ComputeRms(bytes, 4), 6);
        Assert.Equal(Math.Sqrt(0.5), MicVadMonitor.ComputeRms(bytes, 8), 6);
        Assert.Equal(0, MicVadMonitor.ComputeRms(bytes, 1));
    }
}
