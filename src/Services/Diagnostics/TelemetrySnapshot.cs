/*
 * Point-in-time copy of telemetry built by AppTelemetry.GetSnapshot, holding counter totals and
 * each name's latency count, average and maximum.
 */
namespace DalbeVik.Windows.Services.Diagnostics;

public sealed class TelemetrySnapshot
{
  public DateTime GeneratedAtUtc { get; init; }
  public Dictionary<string, long> Counters { get; init; } = new(StringComparer.OrdinalIgnoreCase);
  public Dictionary<string, LatencySummary> Latencies { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class LatencySummary
{
  public long Count { get; init; }
  public double AverageMs { get; init; }
  public double MaxMs { get; init; }
}
