/*
 * Holds application settings as an immutable object: every property is init-only, so values are
 * fixed once the object initializer finishes. Several text settings carry built-in defaults, the
 * optional ones default to null, and every numeric and boolean setting starts at zero or false
 * unless the initializer sets it.
 */
namespace DalbeVik.Windows.Models;

public sealed class AppConfig
{
    public string DalbeVikApiBaseUrl { get; init; } = "https://app.example";
    public bool SecureKeyMode { get; init; }
    public bool RememberKeysLocally { get; init; }
    public string? DeepgramApiKey { get; init; }
    /// <summary>
    /// These reconnect settings have no initializer, so they are 0 unless supplied, unlike the 5,
    /// 0.5, 5 and 0.15 defaults in DalbeVikRuntimeOptions.
    /// </summary>
    public int DeepgramReconnectRetries { get; init; }
    public double DeepgramReconnectBackoffSeconds { get; init; }
    public double DeepgramReconnectBackoffMaxSeconds { get; init; }
    public double DeepgramReconnectBackoffJitter { get; init; }
    public string OpenAiModel { get; init; } = "gpt-4o-mini";
    public string LlmQualityMode { get; init; } = "balanced";
    public double LlmTemperature { get; init; }
    public int LlmMaxTokens { get; init; }
    public string LlmAnswerStyle { get; init; } = "balanced";
    public string LlmSystemPrompt { get; init; } = string.Empty;
    public string? ResumePath { get; init; }
    public string? ResumeText { get; init; }
    public string? JobDescriptionPath { get; init; }
    public string? JobDescriptionUrl { get; init; }
    public string? JobDescriptionText { get; init; }
    public bool CaptureTestPassed { get; init; }
    public string? CaptureTestDevice { get; init; }
    /// <summary>
    /// Stored as text, so no parsing or format check of the time happens in this type.
    /// </summary>
    public string? CaptureTestLastUtc { get; init; }
    public string? AudioDeviceName { get; init; }
    public string? MicDeviceName { get; init; }
    public bool MicVadEnabled { get; init; }
    public double MicVadThreshold { get; init; }
    public int MicVadHoldMs { get; init; }
    public int AudioSampleRate { get; init; }
    public int AudioChannels { get; init; }
    public double AudioCaptureSeconds { get; init; }
    /// <summary>
    /// A relative path joined with the platform separator; it is not made absolute here.
    /// </summary>
    public string AudioOutputPath { get; init; } = Path.Combine("outputs", "sample_capture.wav");
    public int OverlayFontSize { get; init; }
    public int OverlayOpacity { get; init; }
    public string OverlayTextColor { get; init; } = "#FFFFFF";
    public double QuestionFlushSilenceSeconds { get; init; }
    public double QuestionBufferMaxSeconds { get; init; }
    /// <summary>
    /// Hotkeys are plain strings such as Ctrl+Alt+L, and nothing in this type checks that they
    /// parse.
    /// </summary>
    public string HotkeyToggleLocked { get; init; } = "Ctrl+Alt+L";
    public string HotkeyToggleStealth { get; init; } = "Ctrl+Alt+S";
    public string HotkeyExitOverlay { get; init; } = "Ctrl+Alt+Q";
    public string LogLevel { get; init; } = "INFO";
    public string? LogFilePath { get; init; }
}
