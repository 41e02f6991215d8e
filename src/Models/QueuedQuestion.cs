/*
 * Immutable queued question text with its trigger label and UTC enqueue time.
 */
namespace DalbeVik.Windows.Models;

public sealed class QueuedQuestion
{
    public string Text { get; init; } = string.Empty;
    public string Trigger { get; init; } = string.Empty;
    public DateTime QueuedAtUtc { get; init; } = DateTime.UtcNow;
}
