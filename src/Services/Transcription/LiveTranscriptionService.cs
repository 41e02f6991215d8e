/*
 * Streams audio from a capture device or a WAV file to Deepgram for live transcription. A
 * background producer pushes PCM chunks into a bounded channel that the streaming client reads,
 * while transcript events go to the caller's callback or a console printer. Drops from the queue
 * and the capture source share one counter that is logged at the end, and a producer failure is
 * rethrown after cleanup.
 */
using DalbeVik.Windows.Models;
using DalbeVik.Windows.Services.Audio;
using DalbeVik.Windows.Services.Diagnostics;
using DalbeVik.Windows.Utils;
using System.Threading.Channels;

namespace DalbeVik.Windows.Services.Transcription;

public static class LiveTranscriptionService
{
  public static async Task TranscribeLiveAudioAsync(
    string apiKey,
    string? deviceName,
    int sampleRate,
    int channels,
    int frameMs,
    double? maxDurationSeconds,
    string model,
    int reconnectRetries,
    double reconnectBackoffSeconds,
    double reconnectBackoffMaxSeconds,
    double reconnectBackoffJitter,
    Action<TranscriptEvent>? onEvent,
    Action<double>? onAudioLevel,
    CancellationToken cancellationToken,
    string? mockAudioPath = null,
    bool mockAudioLoop = true)
  {
    // Without a callback, transcripts are printed to the console.
    var handler = onEvent ?? new ConsoleEventPrinter().Handle;
    // The queue holds at most 100 chunks and discards and counts the oldest when full, so live
    // audio is never blocked by a slow network. At 20 ms frames, that is about 2 seconds of audio.
    long droppedChunks = 0;
    var queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(capacity: 100)
    {
      SingleReader = true,
      SingleWriter = true,
      FullMode = BoundedChannelFullMode.DropOldest
    }, _ => Interlocked.Increment(ref droppedChunks));

    Exception? producerError = null;
    // Either a caller cancel or the cancel in the finally block stops capture.
    using var producerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    var producerTask = Task.Run(async () =>
    {
      try
      {
        if (!string.IsNullOrWhiteSpace(mockAudioPath))
        {
          await foreach (var chunk in MockAudioSource.IterMockWavPcm16Chunks(
            mockAudioPath!,
            sampleRate,
            channels,
            frameMs,
            maxDurationSeconds,
            loop: mockAudioLoop,
            paceRealtime: true,
            cancellationToken: producerCts.Token))
          {
            if (producerCts.IsCancellationRequested)
            {
              break;
            }

            // The mock path reports levels here, while the live source is given onAudioLevel and
            // reports them itself.
            onAudioLevel?.Invoke(AudioConversion.ComputeRmsFromPcm16(chunk));
            // With DropOldest, TryWrite still accepts the chunk by evicting an older one, which
            // the queue's callback counts; this branch counts writes after the writer completed.
            if (!queue.Writer.TryWrite(chunk))
            {
              Interlocked.Increment(ref droppedChunks);
            }
          }
        }
        else
        {
          await using var source = new LiveAudioChunkSource(
            deviceName: deviceName,
            sampleRate: sampleRate,
            channels: channels,
            frameMs: frameMs,
            maxDurationSeconds: maxDurationSeconds,
            onAudioLevel: onAudioLevel);

          await foreach (var chunk in source.CaptureAsync(producerCts.Token))
          {
            if (producerCts.IsCancellationRequested)
            {
              break;
            }

            if (!queue.Writer.TryWrite(chunk))
            {
              Interlocked.Increment(ref droppedChunks);
            }
          }

          // The capture source keeps its own drop count, which is added here once capture ends.
          var sourceDropped = source.DroppedChunks;
          if (sourceDropped > 0)
          {
            Interlocked.Add(ref droppedChunks, sourceDropped);
          }
        }
      }
      catch (OperationCanceledException)
      {
        // normal stop
      }
      catch (Exception ex)
      {
        producerError = ex;
        // Completing with the exception faults the reader, so the client's read loop throws
        // instead of waiting for more audio.
        queue.Writer.TryComplete(ex);
        return;
      }

      queue.Writer.TryComplete();
    }, producerCts.Token);

    var client = new DeepgramStreamingClient(
      apiKey: apiKey,
      sampleRate: sampleRate,
      channels: channels,
      model: model,
      maxReconnectRetries: reconnectRetries,
      reconnectBackoffSeconds: reconnectBackoffSeconds,
      reconnectBackoffMaxSeconds: reconnectBackoffMaxSeconds,
      reconnectBackoffJitter: reconnectBackoffJitter);

    try
    {
      await client.StreamWithReconnectAsync(
        audioFrameProvider: token => queue.Reader.ReadAllAsync(cancellationToken),
        onEvent: handler,
        cancellationToken: cancellationToken);
    }
    finally
    {
      // Cancel first, then await the producer, so droppedChunks is final before it is logged.
      producerCts.Cancel();

      try
      {
        await producerTask;
      }
      catch (OperationCanceledException)
      {
        // normal stop
      }

      if (droppedChunks > 0)
      {
        AppLogger.Warning("LiveTranscriptionService", "Dropped {0} audio chunk(s) due queue pressure; consider lower frame-ms or stable network.", droppedChunks);
      }
    }

    // Only reached after streaming returns normally. If streaming threw, that exception propagates
    // instead.
    if (producerError is not null)
    {
      throw new InvalidOperationException($"Audio producer failed: {producerError.Message}", producerError);
    }
  }

  /// <summary>
  /// Prints each changed interim result and each final result, and hides a final that repeats the
  /// last one within 3 seconds.
  /// </summary>
  private sealed class ConsoleEventPrinter
  {
    private string _lastInterim = string.Empty;
    private string _lastFinalKey = string.Empty;
    private DateTime _lastFinalAtUtc = DateTime.MinValue;

    public void Handle(TranscriptEvent evt)
    {
      if (evt.EventType == "Results" && !string.IsNullOrWhiteSpace(evt.Transcript))
      {
        var text = evt.Transcript!.Trim();
        if (evt.IsFinal)
        {
          var normalized = text.ToLowerInvariant();
          var now = DateTime.UtcNow;
          // Finals are compared trimmed and lowercased, e.g. "Hello" then "hello" 1.5 s later
          // prints once, but 4 s later it prints again.
          if (normalized == _lastFinalKey && (now - _lastFinalAtUtc).TotalSeconds < 3)
          {
            return;
          }

          _lastFinalKey = normalized;
          _lastFinalAtUtc = now;
          // Clearing the interim lets the next interim print even if it matches one shown before
          // this final.
          _lastInterim = string.Empty;
          Console.WriteLine($"Final: {text}");
          return;
        }

        if (text == _lastInterim)
        {
          return;
        }

        _lastInterim = text;
        Console.WriteLine($"Listening: {text}");
        return;
      }

      if (evt.EventType == "UtteranceEnd")
      {
        _lastInterim = string.Empty;
        Console.WriteLine("End of speech detected.");
      }
    }
  }
}
