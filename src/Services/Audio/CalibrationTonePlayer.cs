/*
 * Plays a fixed test sequence of five sine tones, short gaps and a pink-noise burst, about 5.68
 * seconds in all, on the default output device. The sequence is built as one concatenated sample
 * stream. PlayAsync finishes when the device reports that playback stopped, with an error, or on
 * cancellation.
 */
using System.Collections;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DalbeVik.Windows.Services.Audio;

public static class CalibrationTonePlayer
{
    private const int SampleRate = 48000;
    private const int Channels = 2;
    private const float OutputVolume = 0.95f;

    public static async Task PlayAsync(CancellationToken cancellationToken)
    {
        // Device -1 selects the system default output; the using disposes the device after the
        // await, however the task ended.
        using var waveOut = new WaveOutEvent
        {
            DeviceNumber = -1,
            DesiredLatency = 100,
            NumberOfBuffers = 6,
            Volume = OutputVolume,
        };

        waveOut.Init(BuildSequence());

        // Running continuations asynchronously keeps the code after the await off the thread that
        // raised the event or cancellation.
        var playbackCompletion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        waveOut.PlaybackStopped += (_, args) =>
        {
            if (args.Exception is not null)
            {
                playbackCompletion.TrySetException(args.Exception);
                return;
            }

            playbackCompletion.TrySetResult(null);
        };

        // Whichever Try call runs first sets the outcome and later ones are ignored; a token
        // already cancelled runs this callback at once.
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                waveOut.Stop();
            }
            catch
            {
            }

            playbackCompletion.TrySetCanceled(cancellationToken);
        });

        waveOut.Play();
        await playbackCompletion.Task;
    }

    private static ISampleProvider BuildSequence()
    {
        var parts = new List<ISampleProvider>(12);
        AddTone(parts, 330, 0.56f, seconds: 0.75);
        AddSilence(parts, 0.07);
        AddTone(parts, 520, 0.54f, seconds: 0.75);
        AddSilence(parts, 0.07);
        AddTone(parts, 760, 0.50f, seconds: 0.75);
        AddSilence(parts, 0.07);
        AddTone(parts, 980, 0.46f, seconds: 0.75);
        AddSilence(parts, 0.07);
        AddTone(parts, 420, 0.50f, seconds: 0.90);
        AddPinkNoise(parts, gain: 0.20f, seconds: 1.50);

        // Concatenation needs one wave format, so every part shares SampleRate and Channels.
        return new ConcatenatingSampleProvider(parts);
    }

    private static void AddTone(ICollection<ISampleProvider> parts, double frequency, float gain, double seconds)
    {
        var oscillator = new SignalGenerator(SampleRate, Channels)
        {
            Gain = Math.Clamp(gain, 0f, 1f),
            Frequency = frequency,
            Type = SignalGeneratorType.Sin,
        };

        // The generator never ends on its own, so Take bounds each part and lets playback reach
        // its end.
        parts.Add(new OffsetSampleProvider(oscillator) { Take = TimeSpan.FromSeconds(seconds) });
    }

    private static void AddPinkNoise(ICollection<ISampleProvider> parts, float gain, double seconds)
    {
        var oscillator = new SignalGenerator(SampleRate, Channels)
        {
            Gain = Math.Clamp(gain, 0f, 1f),
            Type = SignalGeneratorType.Pink,
        };

        parts.Add(new OffsetSampleProvider(oscillator) { Take = TimeSpan.FromSeconds(seconds) });
    }

    private static void AddSilence(ICollection<ISampleProvider> parts, double seconds)
    {
        // A zero-gain sine keeps the gap's format the same as the tones; its frequency is
        // inaudible.
        AddTone(parts, frequency: 440, gain: 0f, seconds: seconds);
    }
}
