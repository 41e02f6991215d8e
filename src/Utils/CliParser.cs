/*
 * Turns the command-line argument array into a CliOptions object in one left-to-right pass. Flag
 * arguments set a boolean. Value arguments take the next array element through RequireValue,
 * convert it with ParseInt or ParseDouble where the property is numeric, then advance the index
 * past that element. A missing or unparsable value throws an ArgumentException that names the
 * argument. Tokens that match no case are skipped without error. After the loop, hyphens in the
 * answer style become underscores.
 */
using System;
using System.Globalization;
using System.Numerics;
using DalbeVik.Windows.Models;

namespace DalbeVik.Windows.Utils;

public static class CliParser
{
    public static CliOptions Parse(string[] args)
    {
        var options = new CliOptions();
        // Every case that consumes a value also increments i, so the value is not read again as an
        // argument. For example, ["--frame-ms", "20", "--list-devices"] sets FrameMs to 20 at i=0,
        // moves i to 1, and the loop then continues at 2.
        for (var i = 0; i < args.Length; i++)
        {
            var current = args[i];
            // At the last element, next is null, so RequireValue throws for a value argument given
            // last (for example a trailing "--device-name") instead of indexing past the end.
            var next = i + 1 < args.Length ? args[i + 1] : null;

            // Matching is exact and case-sensitive. "--FRAME-MS", positional words and unknown
            // flags fall through without effect. When an argument is repeated, the later
            // occurrence overwrites the earlier one.
            switch (current)
            {
                case "--list-devices":
                    options.ListDevices = true;
                    break;
                case "--list-mic-devices":
                    options.ListMicDevices = true;
                    break;
                case "--probe-capture-devices":
                    options.ProbeCaptureDevices = true;
                    break;
                case "--auto-select-capture":
                    options.AutoSelectCapture = true;
                    break;
                case "--auto-select-rates":
                    // RequireValue accepts any non-blank next token, including one that starts
                    // with "--". "--auto-select-rates --list-devices" therefore stores
                    // "--list-devices" as text, and that token is skipped rather than treated as a
                    // flag.
                    options.AutoSelectRates = RequireValue(current, next);
                    i++;
                    break;
                case "--device-name":
                    options.DeviceName = RequireValue(current, next);
                    i++;
                    break;
                case "--transcribe-live":
                    options.TranscribeLive = true;
                    break;
                case "--transcribe-seconds":
                    // ParseDouble uses the invariant culture, so "1.5" means one and a half
                    // whatever the machine's locale is.
                    options.TranscribeSeconds = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                case "--frame-ms":
                    options.FrameMs = ParseInt(current, RequireValue(current, next));
                    i++;
                    break;
                case "--deepgram-model":
                    options.DeepgramModel = RequireValue(current, next);
                    i++;
                    break;
                case "--deepgram-reconnect-retries":
                    options.DeepgramReconnectRetries = ParseInt(current, RequireValue(current, next));
                    i++;
                    break;
                case "--deepgram-reconnect-backoff":
                    options.DeepgramReconnectBackoff = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                case "--deepgram-reconnect-backoff-max":
                    options.DeepgramReconnectBackoffMax = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                case "--deepgram-reconnect-jitter":
                    options.DeepgramReconnectJitter = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                case "--overlay-demo":
                    options.OverlayDemo = true;
                    break;
                case "--settings":
                    options.Settings = true;
                    break;
                // The two spellings are aliases for the same property, and whichever appears last
                // simply sets the same true value.
                case "--run-ghost":
                case "--run-dalbevik":
                    options.RunDalbeVik = true;
                    break;
                case "--show-settings":
                    options.ShowSettings = true;
                    break;
                case "--overlay-demo-seconds":
                    options.OverlayDemoSeconds = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                case "--overlay-stealth":
                    options.OverlayStealth = true;
                    break;
                case "--mic-device-name":
                    options.MicDeviceName = RequireValue(current, next);
                    i++;
                    break;
                case "--disable-mic-vad":
                    options.DisableMicVad = true;
                    break;
                case "--mic-vad-threshold":
                    options.MicVadThreshold = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                case "--mic-vad-hold-ms":
                    options.MicVadHoldMs = ParseInt(current, RequireValue(current, next));
                    i++;
                    break;
                case "--min-question-words":
                    options.MinQuestionWords = ParseInt(current, RequireValue(current, next));
                    i++;
                    break;
                case "--question-flush-silence-seconds":
                    options.QuestionFlushSilenceSeconds = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                case "--question-buffer-max-seconds":
                    options.QuestionBufferMaxSeconds = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                // Alias pair: both spellings write DalbeVikSeconds, so a later one overrides an
                // earlier one.
                case "--ghost-seconds":
                case "--dalbevik-seconds":
                    options.DalbeVikSeconds = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                case "--mock-interviewer":
                    options.MockInterviewer = true;
                    break;
                case "--mock-script":
                    options.MockScriptPath = RequireValue(current, next);
                    i++;
                    break;
                case "--mock-question-interval":
                    options.MockQuestionInterval = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                case "--mock-live-audio":
                    options.MockLiveAudioPath = RequireValue(current, next);
                    i++;
                    break;
                case "--mock-live-audio-loop":
                    options.MockLiveAudioLoop = true;
                    break;
                case "--settings-path":
                    options.SettingsPath = RequireValue(current, next);
                    i++;
                    break;
                case "--export-support-bundle":
                    options.ExportSupportBundle = true;
                    break;
                case "--support-bundle-output":
                    options.SupportBundleOutput = RequireValue(current, next);
                    i++;
                    break;
                case "--preflight":
                    options.Preflight = true;
                    break;
                case "--strict-preflight":
                    options.StrictPreflight = true;
                    break;
                case "--no-preflight":
                    options.NoPreflight = true;
                    break;
                case "--ask":
                    options.Ask = RequireValue(current, next);
                    i++;
                    break;
                case "--resume":
                    options.Resume = RequireValue(current, next);
                    i++;
                    break;
                case "--job-file":
                    options.JobFile = RequireValue(current, next);
                    i++;
                    break;
                case "--job-url":
                    options.JobUrl = RequireValue(current, next);
                    i++;
                    break;
                case "--llm-model":
                    options.LlmModel = RequireValue(current, next);
                    i++;
                    break;
                case "--quality-mode":
                    options.QualityMode = RequireValue(current, next);
                    i++;
                    break;
                case "--answer-style":
                    options.AnswerStyle = RequireValue(current, next);
                    i++;
                    break;
                case "--temperature":
                    options.Temperature = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                case "--max-tokens":
                    options.MaxTokens = ParseInt(current, RequireValue(current, next));
                    i++;
                    break;
                case "--duration":
                    options.Duration = ParseDouble(current, RequireValue(current, next));
                    i++;
                    break;
                case "--sample-rate":
                    options.SampleRate = ParseInt(current, RequireValue(current, next));
                    i++;
                    break;
                case "--channels":
                    options.Channels = ParseInt(current, RequireValue(current, next));
                    i++;
                    break;
                case "--output":
                    options.Output = RequireValue(current, next);
                    i++;
                    break;
                case "--log-level":
                    options.LogLevel = RequireValue(current, next);
                    i++;
                    break;
            }
        }

        // This runs after the loop, so it applies no matter where --answer-style appeared.
        // "bullet-points" becomes "bullet_points", and a null or blank style is left as it is.
        if (!string.IsNullOrWhiteSpace(options.AnswerStyle))
        {
            options.AnswerStyle = options.AnswerStyle.Replace('-', '_');
        }

        return options;
    }

    /// <summary>
    /// Throws when there is no next element (null), or when it is empty or only whitespace. Any
    /// other value is returned unchanged and untrimmed.
    /// </summary>
    private static string RequireValue(string argument, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{argument} requires a value.");
        }

        return value;
    }

    /// <summary>
    /// NumberStyles.Integer permits surrounding whitespace and a leading sign but no decimal point
    /// or group separators. "2.5", "1,000" and values beyond the int range all fail TryParse and
    /// throw. Zero and negative values are accepted.
    /// </summary>
    private static int ParseInt(string argument, string value)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new ArgumentException($"{argument} expects an integer value.");
        }

        return parsed;
    }

    /// <summary>
    /// Float plus AllowThousands accepts a sign, a decimal point, an exponent and commas as group
    /// separators. "1,500.5" parses to 1500.5 and "1e3" to 1000. No range check is made here.
    /// </summary>
    private static double ParseDouble(string argument, string value)
    {
        if (!double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new ArgumentException($"{argument} expects a numeric value.");
        }

        return parsed;
    }
}
