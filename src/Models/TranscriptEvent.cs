/*
 * Immutable transcript update with two finality flags, its text and an event-type label.
 */
namespace DalbeVik.Windows.Models;

public sealed class TranscriptEvent
{
    public bool IsFinal { get; init; }
    public bool SpeechFinal { get; init; }
    public string Transcript { get; init; } = string.Empty;
    public string EventType { get; init; } = string.Empty;
}
