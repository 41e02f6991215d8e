/*
 * Opens a microphone through NAudio, measures the loudness of each captured buffer and reports
 * when speech starts and stops. Start picks the device by name, begins 16-bit recording and hooks
 * OnDataAvailable. That handler gets an RMS level from ComputeRms, passes it to the optional level
 * callback and feeds DetectUserSpeaking. _speaking and _lastVoiceAtUtc carry state from buffer to
 * buffer, and a hold window keeps speech active across short dips. Stop, reached directly, through
 * Dispose or after a processing error, unhooks the events, releases the device and sends a closing
 * false if speech was active.
 */
using System;
using System.Linq;
using NAudio.Wave;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Services.Audio;

/// <summary>
/// Lightweight mic-energy VAD. Listens to the selected microphone input and raises
/// state-change events when user speech crosses a threshold.
/// </summary>
public sealed class MicVadMonitor : IDisposable
{
    private readonly string _deviceName;
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly int _frameMs;
    private readonly double _threshold;
    /// <summary>
    /// How long speaking stays true after the last buffer at or above the threshold; with 0, speech
    /// ends on the next quieter buffer.
    /// </summary>
    private readonly TimeSpan _holdDuration;
    private readonly Action<bool> _onStateChange;
    private readonly Action<double>? _onLevel;
    private readonly Action<Exception>? _onError;

    private WaveInEvent? _waveIn;
    private bool _speaking;
    /// <summary>
    /// Null until the first loud buffer, and Stop does not reset it.
    /// </summary>
    private DateTime? _lastVoiceAtUtc;

    public MicVadMonitor(
        string deviceName,
        int sampleRate,
        int channels,
        int frameMs,
        double threshold,
        int holdMs,
        Action<bool> onStateChange,
        Action<double>? onLevel = null,
        Action<Exception>? onError = null)
    {
        if (sampleRate <= 0) throw new ArgumentException("sampleRate must be > 0");
        if (channels <= 0) throw new ArgumentException("channels must be > 0");
        if (frameMs <= 0) throw new ArgumentException("frameMs must be > 0");
        // Compared against RMS normalised to about 0..1; a threshold of 0 makes every buffer count
        // as speech.
        if (threshold < 0) throw new ArgumentException("threshold must be >= 0");
        if (holdMs < 0) throw new ArgumentException("holdMs must be >= 0");

        _deviceName = deviceName;
        _sampleRate = sampleRate;
        _channels = channels;
        _frameMs = frameMs;
        _threshold = threshold;
        _holdDuration = TimeSpan.FromMilliseconds(holdMs);
        _onStateChange = onStateChange;
        _onLevel = onLevel;
        _onError = onError;
    }

    public void Start()
    {
        if (_waveIn is not null)
        {
            return;
        }

        try
        {
            var deviceNumber = ResolveInputDeviceIndex(_deviceName);
            var waveIn = new WaveInEvent
            {
                DeviceNumber = deviceNumber,
                WaveFormat = new WaveFormat(_sampleRate, 16, _channels),
                BufferMilliseconds = Math.Clamp(_frameMs, 20, 250)
            };

            waveIn.DataAvailable += OnDataAvailable;
            waveIn.RecordingStopped += OnRecordingStopped;
            // On a failed start the device is disposed and _waveIn stays null, so Start can be
            // retried.
            try
            {
                waveIn.StartRecording();
            }
            catch
            {
                waveIn.Dispose();
                throw;
            }

            _waveIn = waveIn;
            AppLogger.Info(
                "MicVadMonitor",
                "Mic VAD listening on '{0}' (threshold={1:F4}, hold={2}ms)",
                GetDeviceName(deviceNumber),
                _threshold,
                _holdDuration.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            // The failure goes both to onError and to the caller, so the same exception can
            // surface twice.
            _onError?.Invoke(ex);
            throw;
        }
    }

    public void Stop()
    {
        if (_waveIn is null)
        {
            return;
        }

        // The field is cleared first, so a nested Stop, such as the one in OnDataAvailable's error
        // path, returns early.
        var wave = _waveIn;
        _waveIn = null;
        wave.DataAvailable -= OnDataAvailable;
        wave.RecordingStopped -= OnRecordingStopped;
        wave.StopRecording();
        wave.Dispose();

        if (_speaking)
        {
            _speaking = false;
            _onStateChange?.Invoke(false);
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        try
        {
            var rms = ComputeRms(e.Buffer, e.BytesRecorded);
            _onLevel?.Invoke(rms);

            var now = DateTime.UtcNow;
            var (speaking, lastVoiceAtUtc) = DetectUserSpeaking(
                rms,
                _threshold,
                _speaking,
                _lastVoiceAtUtc,
                now,
                _holdDuration);

            // Stored even when the state is unchanged, so each loud buffer extends the hold
            // window.
            _lastVoiceAtUtc = lastVoiceAtUtc;

            // onStateChange fires only on transitions, never on repeated results.
            if (speaking == _speaking)
            {
                return;
            }

            _speaking = speaking;
            _onStateChange?.Invoke(_speaking);
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by a callback, is reported and stops the monitor
            // instead of propagating to the event source.
            _onError?.Invoke(ex);
            Stop();
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
        {
            _onError?.Invoke(e.Exception);
        }
    }

    public static double ComputeRms(byte[] bytes, int bytesRecorded)
    {
        if (bytesRecorded <= 0)
        {
            return 0;
        }

        // Two bytes per 16-bit sample: an odd trailing byte is ignored, and interleaved channels
        // are pooled into one RMS.
        var sampleCount = bytesRecorded / 2;
        if (sampleCount <= 0)
        {
            return 0;
        }

        double sumSquares = 0;
        for (var i = 0; i < sampleCount; i++)
        {
            var sample = BitConverter.ToInt16(bytes, i * 2) / 32767.0;
            sumSquares += sample * sample;
        }

        // Example: the samples 16384 and -16384 each map to about 0.5, so sumSquares is about 0.5
        // over 2 samples and the RMS is about 0.5.
        return Math.Sqrt(sumSquares / sampleCount);
    }

    public static (bool Speaking, DateTime? LastVoiceAtUtc) DetectUserSpeaking(
        double rms,
        double threshold,
        bool speaking,
        DateTime? lastVoiceAtUtc,
        DateTime nowUtc,
        TimeSpan holdDuration)
    {
        if (rms >= threshold)
        {
            return (true, nowUtc);
        }

        if (!speaking || lastVoiceAtUtc is not { } lastVoice)
        {
            return (false, lastVoiceAtUtc);
        }

        // Example with a 300 ms hold and the last voice at t: a quiet buffer at t+200 ms keeps
        // speaking, one at t+350 ms ends it, and exactly 300 ms still counts as speaking.
        return nowUtc - lastVoice <= holdDuration
            ? (true, lastVoiceAtUtc)
            : (false, lastVoiceAtUtc);
    }

    private static int ResolveInputDeviceIndex(string? deviceName)
    {
        if (WaveInEvent.DeviceCount <= 0)
        {
            throw new InvalidOperationException("No microphone input devices found for VAD.");
        }

        if (!string.IsNullOrWhiteSpace(deviceName))
        {
            for (var index = 0; index < WaveInEvent.DeviceCount; index++)
            {
                var deviceInfo = WaveInEvent.GetCapabilities(index);
                // The match is a case-insensitive substring test, and the lowest-index match wins.
                if (deviceInfo.ProductName.Contains(deviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            var allDevices = string.Join(", ", Enumerable.Range(0, WaveInEvent.DeviceCount).Select(GetDeviceName));
            throw new InvalidOperationException($"Mic device '{deviceName}' not found. Available: {allDevices}");
        }

        // A blank or null name selects device 0.
        return 0;
    }

    private static string GetDeviceName(int index)
    {
        return WaveInEvent.GetCapabilities(index).ProductName;
    }
}
