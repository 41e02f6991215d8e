/*
 * Init-only model settings; temperature defaults to 0.2, max tokens to 400, answer style to
 * balanced.
 */
namespace DalbeVik.Windows.Models;

public sealed class LlmOptions
{
    public string? Model { get; init; }
    public double Temperature { get; init; } = 0.2;
    public int MaxTokens { get; init; } = 400;
    public string SystemPrompt { get; init; } = string.Empty;
    public string AnswerStyle { get; init; } = "balanced";
}
