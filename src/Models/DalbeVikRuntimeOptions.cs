/*
 * Holds the mutable values for one run: devices, audio format, reconnect, LLM, question-buffering
 * and mock-interview settings. Unlike AppConfig, the reconnect and question-timing fields have
 * non-zero defaults. The LLM overrides stay nullable and are left null when unset.
 */
namespace DalbeVik.Windows.Models;

public sealed class DalbeVikRuntimeOptions
{
    public string? DeviceName { get; set; }
    public string? MicDeviceName { get; set; }
    public bool MicVadEnabled { get; set; }
    public double MicVadThreshold { get; set; }
    public int MicVadHoldMs { get; set; }
    public int FrameMs { get; set; } = 20;
    /// <summary>
    /// SampleRate and Channels start at 0, which MicVadMonitor's constructor rejects, so they must
    /// be set before being passed to it.
    /// </summary>
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public double? DeepgramMaxSeconds { get; set; }
    public string DeepgramModel { get; set; } = "nova-2";
    /// <summary>
    /// Defaults are 5 retries, a 0.5 s base backoff, a 5 s cap and 0.15 jitter.
    /// </summary>
    public int DeepgramReconnectRetries { get; set; } = 5;
    public double DeepgramReconnectBackoffSeconds { get; set; } = 0.5;
    public double DeepgramReconnectBackoffMaxSeconds { get; set; } = 5;
    public double DeepgramReconnectBackoffJitter { get; set; } = 0.15;
    public string? ResumePath { get; set; }
    public string? ResumeText { get; set; }
    public string? LlmModel { get; set; }
    public string? LlmQualityMode { get; set; }
    public double? LlmTemperature { get; set; }
    public int? LlmMaxTokens { get; set; }
    public string? LlmAnswerStyle { get; set; }
    public bool OverlayStealth { get; set; } = true;
    public int MinQuestionWords { get; set; } = 4;
    public double QuestionFlushSilenceSeconds { get; set; } = 1.0;
    public double QuestionBufferMaxSeconds { get; set; } = 4.0;
    public bool ShowSettings { get; set; }
    public string? SettingsPath { get; set; }
    public double? AutoStopSeconds { get; set; }
    public bool MockInterviewer { get; set; }
    public double MockQuestionIntervalSeconds { get; set; } = 12;
    public string? MockScriptPath { get; set; }
    public string? MockLiveAudioPath { get; set; }
    public bool MockLiveAudioLoop { get; set; }
    public string? JobDescriptionPath { get; set; }
    public string? JobDescriptionUrl { get; set; }
    public string? JobDescriptionText { get; set; }
}
