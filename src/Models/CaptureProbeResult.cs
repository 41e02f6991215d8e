/*
 * Init-only capture probe result: name, success flag, Rms value and message.
 */
namespace DalbeVik.Windows.Models;

public sealed class CaptureProbeResult
{
    public string Name { get; init; } = string.Empty;
    public bool Ok { get; init; }
    public double Rms { get; init; }
    public string Message { get; init; } = "OK";
}
