/*
 * Captures live audio from a resolved device and yields it as fixed-size PCM16 byte chunks through
 * an async stream. CaptureAsync picks either WASAPI loopback, whose samples are converted to the
 * target rate and channel count, or WaveIn, which already records in the target format, and
 * registers event handlers for the chosen capture. The handlers append samples to a shared pending
 * buffer under a lock, cut full frames from it and write them to a bounded channel that the
 * iterator drains. When recording stops, the remainder is zero-padded and flushed, and the writer
 * is completed. Producer errors are stored in a per-call state object so later buffers are skipped
 * and the error can be reported.
 */
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Services.Audio;

public sealed class LiveAudioChunkSource : IAsyncDisposable
{
    private readonly string _deviceName;
    private readonly Action<double>? _onAudioLevel;
    private readonly int _targetChannels;
    private readonly int _targetSampleRate;
    private readonly int _frameMs;
    private readonly double? _maxDurationSeconds;
    /// <summary>
    /// Incremented from capture callback threads and read through Interlocked.Read, so the 64-bit
    /// value is never read half-written.
    /// </summary>
    private long _droppedChunks;

    public LiveAudioChunkSource(
        string deviceName,
        int sampleRate,
        int channels,
        int frameMs,
        double? maxDurationSeconds,
        Action<double>? onAudioLevel = null)
    {
        if (sampleRate <= 0) throw new ArgumentException("sampleRate must be > 0");
        if (channels <= 0) throw new ArgumentException("channels must be > 0");
        if (frameMs <= 0) throw new ArgumentException("frameMs must be > 0");
        // The `is <= 0` pattern only matches a non-null value, so null means no duration limit.
        if (maxDurationSeconds is <= 0) throw new ArgumentException("maxDurationSeconds must be > 0 when provided");

        _deviceName = deviceName;
        _targetSampleRate = sampleRate;
        _targetChannels = channels;
        _frameMs = frameMs;
        _maxDurationSeconds = maxDurationSeconds;
        _onAudioLevel = onAudioLevel;
    }

    public long DroppedChunks => Interlocked.Read(ref _droppedChunks);

    public async IAsyncEnumerable<byte[]> CaptureAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        var descriptor = AudioDeviceService.ResolveCaptureDevice(_deviceName);
        // Frame size in interleaved shorts. For example, 16000 Hz at 20 ms gives 320 samples per
        // channel, and with 2 channels that is 640 shorts (1280 bytes). Math.Max keeps at least
        // one sample per channel when rounding would give 0, such as 100 Hz at 1 ms.
        var sampleCountPerFrame = Math.Max(1, (int)Math.Round(_targetSampleRate * (_frameMs / 1000.0))) * _targetChannels;
        // Holds at most 100 chunks, about 2 s at 20 ms frames. EmitChunk writes with TryWrite, so
        // a full channel drops and counts the chunk instead of waiting in the audio callback.
        var output = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(100)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait
        });

        // Holds leftover samples that do not yet fill a frame. DataAvailable and RecordingStopped
        // both touch it, so every access goes through pendingLock.
        var pending = new List<short>(sampleCountPerFrame * 2);
        var pendingLock = new object();

        // Linking lets both the caller's token and the duration timer end the read loop. It is
        // disposed when the iterator finishes.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var captureState = new CaptureState();
        var startedAtUtc = DateTime.UtcNow;

        // The timer starts before the device is opened, so setup time counts toward the limit.
        if (_maxDurationSeconds is > 0)
            cts.CancelAfter(TimeSpan.FromSeconds(_maxDurationSeconds.Value));

        if (descriptor.Kind == CaptureDeviceKind.WasapiOutput)
        {
            using var enumerator = new MMDeviceEnumerator();
            if (string.IsNullOrWhiteSpace(descriptor.LoopbackDeviceId))
                throw new InvalidOperationException("Loopback device id missing.");

            using var loopbackDevice = enumerator.GetDevice(descriptor.LoopbackDeviceId);
            using var capture = new WasapiLoopbackCapture(loopbackDevice);
            RegisterLoopbackHandlers(capture, output, pending, pendingLock, sampleCountPerFrame, cts, captureState);
            
            // Start capture - non-blocking for WASAPI
            capture.StartRecording();
            // The finally block also runs when the consumer stops enumerating early or the read is
            // cancelled, so the device is stopped in every case.
            try
            {
                await foreach (var chunk in output.Reader.ReadAllAsync(cts.Token))
                    yield return chunk;
            }
            finally
            {
                // Stop immediately to minimize device busy time
                capture.StopRecording();
            }
        }
        else
        {
            if (!descriptor.InputDeviceIndex.HasValue)
                throw new InvalidOperationException("Input device index missing.");

            using var capture = new WaveInEvent
            {
                DeviceNumber = descriptor.InputDeviceIndex.Value,
                WaveFormat = new WaveFormat(_targetSampleRate, 16, _targetChannels),
                BufferMilliseconds = Math.Clamp(_frameMs, 20, 250)
            };

            RegisterInputHandlers(capture, output, pending, pendingLock, sampleCountPerFrame, cts, captureState);
            
            // Start capture - non-blocking for WaveIn
            capture.StartRecording();
            try
            {
                await foreach (var chunk in output.Reader.ReadAllAsync(cts.Token))
                    yield return chunk;
            }
            finally
            {
                // Stop immediately to minimize device busy time
                capture.StopRecording();
            }
        }

        // Reached only when the read loop ended without throwing. A recorded producer error is
        // then raised with the original exception kept as the inner exception.
        if (captureState.ProducerError is not null)
            throw new InvalidOperationException($"Audio capture failed: {captureState.ProducerError.Message}",
                captureState.ProducerError);

        var elapsed = DateTime.UtcNow - startedAtUtc;
        AppLogger.Debug("LiveAudioChunkSource", "Capture stopped after {0:F2}s", elapsed.TotalSeconds);
    }

    private void RegisterLoopbackHandlers(
        WasapiLoopbackCapture capture,
        Channel<byte[]> output,
        List<short> pending,
        object pendingLock,
        int frameShortCount,
        CancellationTokenSource cts,
        CaptureState captureState)
    {
        capture.DataAvailable += (_, args) =>
        {
            // After cancellation or an error, incoming buffers are discarded instead of queued.
            if (cts.IsCancellationRequested || captureState.ProducerError is not null) return;

            try
            {
                // The device's native format is decoded to floats first, so ConvertToPcm16 can
                // resample and remix from one common representation.
                var floatSamples = AudioConversion.ConvertToFloatSamples(
                    args.Buffer,
                    args.BytesRecorded,
                    capture.WaveFormat);

                var converted = AudioConversion.ConvertToPcm16(
                    floatSamples,
                    capture.WaveFormat.SampleRate,
                    capture.WaveFormat.Channels,
                    _targetSampleRate,
                    _targetChannels);

                EnqueueConvertedSamples(converted, output, pending, pendingLock, frameShortCount);
            }
            catch (Exception ex)
            {
                // Record the error so later buffers are skipped, then complete the writer with it.
                // The token is left alone: a cancelled read would hide the error as a cancel.
                captureState.ProducerError = ex;
                output.Writer.TryComplete(ex);
            }
        };

        // Any remaining partial frame is flushed before the writer is completed. TryComplete
        // returns false rather than throwing if the writer was already completed by the error
        // path.
        capture.RecordingStopped += (_, args) =>
        {
            if (args.Exception is not null) captureState.ProducerError = args.Exception;
            FlushPending(output, pending, pendingLock, frameShortCount);
            output.Writer.TryComplete(args.Exception);
        };
    }

    private void RegisterInputHandlers(
        WaveInEvent capture,
        Channel<byte[]> output,
        List<short> pending,
        object pendingLock,
        int frameShortCount,
        CancellationTokenSource cts,
        CaptureState captureState)
    {
        capture.DataAvailable += (_, args) =>
        {
            if (cts.IsCancellationRequested || captureState.ProducerError is not null) return;

            try
            {
                // WaveIn is already configured to capture PCM16 at target sample rate/channels.
                var byteCount = args.BytesRecorded;
                // A trailing odd byte is ignored. For example, 641 bytes give 320 samples.
                var sampleCount = byteCount / sizeof(short);
                var converted = new short[sampleCount];
                Buffer.BlockCopy(args.Buffer, 0, converted, 0, sampleCount * sizeof(short));
                EnqueueConvertedSamples(converted, output, pending, pendingLock, frameShortCount);
            }
            catch (Exception ex)
            {
                captureState.ProducerError = ex;
                output.Writer.TryComplete(ex);
            }
        };

        capture.RecordingStopped += (_, args) =>
        {
            if (args.Exception is not null) captureState.ProducerError = args.Exception;
            FlushPending(output, pending, pendingLock, frameShortCount);
            output.Writer.TryComplete(args.Exception);
        };
    }

    private void EnqueueConvertedSamples(
        short[] converted,
        Channel<byte[]> output,
        List<short> pending,
        object pendingLock,
        int frameShortCount)
    {
        // An empty buffer leaves pending untouched and emits nothing.
        if (converted.Length <= 0) return;

        lock (pendingLock)
        {
            pending.AddRange(converted);
            // One callback can yield several frames. With 640-short frames, 500 pending plus 1000
            // new gives 1500, which emits two frames and keeps 220.
            while (pending.Count >= frameShortCount)
            {
                var frame = pending.Take(frameShortCount).ToArray();
                pending.RemoveRange(0, frameShortCount);
                var bytes = new byte[frameShortCount * sizeof(short)];
                Buffer.BlockCopy(frame, 0, bytes, 0, bytes.Length);
                EmitChunk(output, bytes);
            }
        }
    }

    private void FlushPending(Channel<byte[]> output, List<short> pending, object pendingLock, int frameShortCount)
    {
        lock (pendingLock)
        {
            if (pending.Count <= 0) return;

            // Padding keeps every chunk the same size. For example, 200 leftover shorts with a
            // 640-short frame get 440 zeros appended and are emitted as one full chunk.
            if (pending.Count < frameShortCount)
                pending.AddRange(Enumerable.Repeat((short)0, frameShortCount - pending.Count));

            var frame = pending.Take(frameShortCount).ToArray();
            pending.Clear();
            var bytes = new byte[frameShortCount * sizeof(short)];
            Buffer.BlockCopy(frame, 0, bytes, 0, bytes.Length);
            EmitChunk(output, bytes);
        }
    }

    private void EmitChunk(Channel<byte[]> output, byte[] bytes)
    {
        // Publish audio level if callback is set
        if (_onAudioLevel != null)
        {
            // The level is computed on the capture thread while pendingLock is held, before the
            // write. A chunk that is later dropped still reports a level.
            var level = AudioConversion.ComputeRmsFromPcm16(bytes);
            _onAudioLevel(level);
        }

        // TryWrite fails when the channel is full or already completed, and both cases count as
        // dropped.
        if (!output.Writer.TryWrite(bytes)) Interlocked.Increment(ref _droppedChunks);
    }

    /// <summary>
    /// The instance holds no device resources, because each CaptureAsync call creates and disposes
    /// its own.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// A reference type, so the handler lambdas and the iterator all see the same ProducerError.
    /// </summary>
    private sealed class CaptureState
    {
        public Exception? ProducerError { get; set; }
    }
}
