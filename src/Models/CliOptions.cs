/*
 * Holds command-line options in settable properties, so they can be filled one flag at a time.
 * Nullable numeric and text properties let a reader tell an option that was left out (null) from
 * one given explicitly. Non-nullable properties carry their own defaults instead, so for those an
 * explicit value equal to the default looks the same as an omitted one.
 */
namespace DalbeVik.Windows.Models;

public sealed class CliOptions
{
    public bool ListDevices { get; set; }
    public bool ListMicDevices { get; set; }
    public bool ProbeCaptureDevices { get; set; }
    public bool AutoSelectCapture { get; set; }
    public string? DeviceName { get; set; }
    public string? MicDeviceName { get; set; }
    /// <summary>
    /// A comma-separated list of sample rates held as one string; it is not split or parsed here.
    /// </summary>
    public string AutoSelectRates { get; set; } = "48000,44100,16000";
    public bool TranscribeLive { get; set; }
    public double? TranscribeSeconds { get; set; }
    public int FrameMs { get; set; } = 20;
    public int? DeepgramReconnectRetries { get; set; }
    public double? DeepgramReconnectBackoff { get; set; }
    public double? DeepgramReconnectBackoffMax { get; set; }
    public double? DeepgramReconnectJitter { get; set; }
    public bool OverlayDemo { get; set; }
    /// <summary>
    /// Defaults to true, so stealth stays on unless something sets it to false.
    /// </summary>
    public bool OverlayStealth { get; set; } = true;
    public bool Settings { get; set; }
    public bool RunDalbeVik { get; set; }
    public bool ShowSettings { get; set; }
    public double? OverlayDemoSeconds { get; set; }
    /// <summary>
    /// The default of 4 words matches the default in DalbeVikRuntimeOptions.
    /// </summary>
    public int MinQuestionWords { get; set; } = 4;
    public double? QuestionFlushSilenceSeconds { get; set; }
    public double? QuestionBufferMaxSeconds { get; set; }
    public double? DalbeVikSeconds { get; set; }
    public bool MockInterviewer { get; set; }
    public double MockQuestionInterval { get; set; } = 12;
    public string? MockScriptPath { get; set; }
    public string? MockLiveAudioPath { get; set; }
    public bool MockLiveAudioLoop { get; set; }
    public bool DisableMicVad { get; set; }
    public double? MicVadThreshold { get; set; }
    public int? MicVadHoldMs { get; set; }
    public string? SettingsPath { get; set; }
    public bool ExportSupportBundle { get; set; }
    public string? SupportBundleOutput { get; set; }
    /// <summary>
    /// These are three independent flags, and this type decides no precedence between them.
    /// </summary>
    public bool Preflight { get; set; }
    public bool StrictPreflight { get; set; }
    public bool NoPreflight { get; set; }
    public string? Ask { get; set; }
    public string? Resume { get; set; }
    public string? JobFile { get; set; }
    public string? JobUrl { get; set; }
    /// <summary>
    /// Unlike LlmModel, this property is never null by default.
    /// </summary>
    public string DeepgramModel { get; set; } = "nova-2";
    public string? LlmModel { get; set; }
    public string? QualityMode { get; set; }
    public double? Temperature { get; set; }
    public int? MaxTokens { get; set; }
    public string? AnswerStyle { get; set; }
    public double? Duration { get; set; }
    public int? SampleRate { get; set; }
    public int? Channels { get; set; }
    public string? Output { get; set; }
    public string? LogLevel { get; set; }
}
