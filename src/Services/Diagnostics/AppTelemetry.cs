/*
 * Keeps named counters and latency samples in process-wide dictionaries, guarded by one lock so
 * any thread can record. Increment and ObserveLatency update running totals. GetSnapshot copies
 * them under the same lock into a TelemetrySnapshot that callers can read freely, and
 * SerializeSnapshot writes that copy as indented JSON.
 */
using System.Linq;

namespace DalbeVik.Windows.Services.Diagnostics;

public static class AppTelemetry
{
  private static readonly object Sync = new();
  /// <summary>
  /// Names are matched ignoring case, so "Dropped" and "dropped" share one counter.
  /// </summary>
  private static readonly Dictionary<string, long> Counters = new(StringComparer.OrdinalIgnoreCase);
  private static readonly Dictionary<string, LatencySnapshot> Latencies = new(StringComparer.OrdinalIgnoreCase);

  public static void Increment(string name, long delta = 1)
  {
    if (string.IsNullOrWhiteSpace(name))
    {
      return;
    }

    lock (Sync)
    {
      // A missing name leaves current at 0, so the first call stores delta itself.
      Counters.TryGetValue(name, out var current);
      Counters[name] = current + delta;
    }
  }

  public static void ObserveLatency(string name, TimeSpan latency)
  {
    ObserveLatencyMs(name, latency.TotalMilliseconds);
  }

  public static void ObserveLatencyMs(string name, double latencyMs)
  {
    // Blank names and NaN, infinite or negative values are silently ignored so they cannot skew
    // the average or maximum.
    if (string.IsNullOrWhiteSpace(name) || double.IsNaN(latencyMs) || double.IsInfinity(latencyMs) || latencyMs < 0)
    {
      return;
    }

    lock (Sync)
    {
      if (!Latencies.TryGetValue(name, out var snapshot))
      {
        snapshot = new LatencySnapshot();
        Latencies[name] = snapshot;
      }

      snapshot.Count++;
      snapshot.SumMs += latencyMs;
      if (latencyMs > snapshot.MaxMs)
      {
        snapshot.MaxMs = latencyMs;
      }
    }
  }

  public static TelemetrySnapshot GetSnapshot()
  {
    lock (Sync)
    {
      // Averages come from the running sum, e.g. samples of 10, 20 and 30 ms give SumMs 60 and
      // AverageMs 20.
      return new TelemetrySnapshot
      {
        GeneratedAtUtc = DateTime.UtcNow,
        Counters = Counters.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase),
        Latencies = Latencies.ToDictionary(
          pair => pair.Key,
          pair => new LatencySummary
          {
            Count = pair.Value.Count,
            AverageMs = pair.Value.Count == 0 ? 0 : pair.Value.SumMs / pair.Value.Count,
            MaxMs = pair.Value.MaxMs
          },
          StringComparer.OrdinalIgnoreCase)
      };
    }
  }

  public static string SerializeSnapshot()
  {
    return System.Text.Json.JsonSerializer.Serialize(GetSnapshot(), new System.Text.Json.JsonSerializerOptions
    {
      WriteIndented = true
    });
  }

  private sealed class LatencySnapshot
  {
    public long Count { get; set; }
    public double SumMs { get; set; }
    public double MaxMs { get; set; }
  }
}
