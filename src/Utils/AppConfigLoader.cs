/*
 * Builds one settings object from layered sources: a local settings file, a .env file, process
 * environment variables and caller overrides, with each later layer replacing the earlier. Typed
 * getters turn raw values into ints, doubles, bools and trimmed strings, and fall back to defaults
 * when a key is missing. Numeric ranges are then validated, and overlay hotkeys are normalized and
 * checked for conflicts before the AppConfig is assembled. The public normalizers for quality
 * mode, answer style and service base URL, and the model resolver, can also be used on their own
 * by other code.
 */
using System.Globalization;
using DalbeVik.Windows.Models;

namespace DalbeVik.Windows.Utils;

public static class AppConfigLoader
{
    /// <summary>
    /// ResolveSettingsPath checks this key before the legacy key, so the new name wins when both
    /// are set. BuildMergedSource overwrites both keys with the path it resolved.
    /// </summary>
    public const string SettingsEnvKey = "DALBEVIK_SETTINGS_PATH";
    public const string LegacySettingsEnvKey = "GHOST_SETTINGS_PATH";
    /// <summary>
    /// Both file names are relative, so Path.GetFullPath resolves them against the current working
    /// directory, not the executable's folder.
    /// </summary>
    public const string DefaultSettingsFile = ".dalbevik_settings.json";
    public const string LegacySettingsFile = ".ghost_settings.json";
    /// <summary>
    /// Relative default; LoadConfig expands environment variables in it and makes it absolute
    /// before storing it.
    /// </summary>
    public const string DefaultLogFile = "logs/dalbevik.log";
    /// <summary>
    /// This "balanced" value is the default for both the quality mode and the answer style.
    /// </summary>
    public const string DefaultLlmQualityMode = "balanced";
    /// <summary>
    /// The fast model is also the default for OPENAI_MODEL, so "balanced" with no configured model
    /// resolves to this same name in ResolveOpenAiModel.
    /// </summary>
    public const string FastLlmModel = "gpt-4o-mini";
    public const string BestLlmModel = "gpt-4.1";
    public const string DefaultDalbeVikApiBaseUrl = "https://service.example";
    /// <summary>
    /// NormalizeDalbeVikApiBaseUrl rewrites this host to the production host.
    /// </summary>
    private const string LegacyDalbeVikApiHost = "api.service.example";
    private const string ProductionDalbeVikHost = "service.example";
    /// <summary>
    /// NormalizeQualityMode checks the same three names through its own switch, so a new mode must
    /// be added in both places.
    /// </summary>
    public static readonly IReadOnlyList<string> LlmQualityModes = new[] { "fast", DefaultLlmQualityMode, "best" };
    /// <summary>
    /// Used when LLM_SYSTEM_PROMPT is missing or blank after trimming.
    /// </summary>
    private const string DefaultSystemPrompt =
        "You are a real-time interview assistant helping the candidate answer clearly and credibly. " +
        "Use interview best practices: answer directly, stay concise, and structure reasoning. " +
        "Ground every claim in provided resume evidence. When target role/job context is provided, align the answer to that role. " +
        "If evidence is missing, say that explicitly and provide an honest fallback phrasing. " +
        "If the interviewer asks multiple parts, answer all parts in one cohesive response.";

    /// <summary>
    /// Looks up the new key, then the legacy key, and otherwise falls back to the default file
    /// name. The legacy file is used only when the default file is absent and the legacy file
    /// exists. The optional source lets BuildMergedSource pass the environment snapshot it already
    /// built.
    /// </summary>
    public static string ResolveSettingsPath(IReadOnlyDictionary<string, object?>? source = null)
    {
        var values = source ?? BuildEnvironmentSource();
        var envPath = GetString(values, SettingsEnvKey) ?? GetString(values, LegacySettingsEnvKey);
        if (!string.IsNullOrWhiteSpace(envPath))
        {
            // %NAME% references are expanded first; a relative result is then made absolute
            // against the working directory.
            var expanded = Environment.ExpandEnvironmentVariables(envPath);
            return Path.GetFullPath(expanded);
        }

        var defaultPath = Path.GetFullPath(DefaultSettingsFile);
        var legacyPath = Path.GetFullPath(LegacySettingsFile);

        // Example: with neither file present, the default path is returned even though it does not
        // exist yet.
        if (!File.Exists(defaultPath) && File.Exists(legacyPath))
        {
            return legacyPath;
        }

        return defaultPath;
    }

    /// <summary>
    /// Overrides take the highest priority. Bad values throw ArgumentException, hotkey conflicts
    /// throw InvalidOperationException, and whole numbers too large for int fail in the checked
    /// casts in GetInt.
    /// </summary>
    public static AppConfig LoadConfig(IReadOnlyDictionary<string, object?>? overrides = null)
    {
        var merged = BuildMergedSource(overrides);

        // Each getter returns its fallback only when the key is missing or null. A present but
        // unparsable value throws instead of defaulting.
        var audioSampleRate = GetInt(merged, "AUDIO_SAMPLE_RATE", 16000);
        var audioChannels = GetInt(merged, "AUDIO_CHANNELS", 1);
        var captureSeconds = GetDouble(merged, "AUDIO_CAPTURE_SECONDS", 5.0);
        var micVadEnabled = GetBool(merged, "MIC_VAD_ENABLED", false);
        var micVadThreshold = GetDouble(merged, "MIC_VAD_THRESHOLD", 0.02);
        var micVadHoldMs = GetInt(merged, "MIC_VAD_HOLD_MS", 450);
        var deepgramReconnectRetries = GetInt(merged, "DEEPGRAM_RECONNECT_RETRIES", 5);
        var deepgramReconnectBackoffSeconds = GetDouble(merged, "DEEPGRAM_RECONNECT_BACKOFF_SECONDS", 0.5);
        var deepgramReconnectBackoffMaxSeconds = GetDouble(merged, "DEEPGRAM_RECONNECT_BACKOFF_MAX_SECONDS", 5.0);
        var deepgramReconnectBackoffJitter = GetDouble(merged, "DEEPGRAM_RECONNECT_BACKOFF_JITTER", 0.15);
        var overlayFontSize = GetInt(merged, "OVERLAY_FONT_SIZE", 14);
        var overlayTextColor = GetString(merged, "OVERLAY_TEXT_COLOR") ?? "#FFFFFF";
        var overlayOpacity = GetInt(merged, "OVERLAY_OPACITY", 100);
        var llmTemperature = GetDouble(merged, "LLM_TEMPERATURE", 0.2);
        var llmMaxTokens = GetInt(merged, "LLM_MAX_TOKENS", 400);
        // A missing value becomes "balanced"; an unrecognized one throws from the normalizer.
        var llmQualityMode = NormalizeQualityMode(GetString(merged, "LLM_QUALITY_MODE") ?? DefaultLlmQualityMode);
        var llmAnswerStyle = NormalizeAnswerStyle(GetString(merged, "LLM_ANSWER_STYLE") ?? DefaultLlmQualityMode);
        var questionFlushSilenceSeconds = GetDouble(merged, "QUESTION_FLUSH_SILENCE_SECONDS", 1.0);
        var questionBufferMaxSeconds = GetDouble(merged, "QUESTION_BUFFER_MAX_SECONDS", 4.0);

        // Validation runs before hotkey handling and object construction, so a bad number fails
        // before any hotkey work.
        ValidateConfig(
            audioSampleRate,
            audioChannels,
            captureSeconds,
            llmMaxTokens,
            questionFlushSilenceSeconds,
            questionBufferMaxSeconds,
            micVadThreshold,
            micVadHoldMs,
            deepgramReconnectRetries,
            deepgramReconnectBackoffSeconds,
            deepgramReconnectBackoffMaxSeconds,
            deepgramReconnectBackoffJitter,
            overlayFontSize,
            overlayOpacity);

        // The dictionary is case-insensitive, so action names match regardless of their casing in
        // the merged result.
        var overlayHotkeys = HotkeyUtils.MergeOverlayHotkeys(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["toggle_locked"] = GetString(merged, "HOTKEY_TOGGLE_LOCKED") ?? "Ctrl+Alt+L",
            ["toggle_stealth"] = GetString(merged, "HOTKEY_TOGGLE_STEALTH") ?? "Ctrl+Alt+S",
            ["exit_overlay"] = GetString(merged, "HOTKEY_EXIT_OVERLAY") ?? "Ctrl+Alt+Q"
        });

        var normalizedHotkeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An action missing from the merged result takes its default from HotkeyUtils. Each value
        // is normalized, so conflict detection compares canonical forms. The initializer below
        // reads "toggle_locked", "toggle_stealth" and "exit_overlay" by index, so each must be in
        // this action list or that lookup throws.
        foreach (var action in HotkeyUtils.OverlayHotkeyActions)
        {
            if (!overlayHotkeys.TryGetValue(action, out var value))
            {
                value = HotkeyUtils.DefaultOverlayHotkeys[action];
            }

            normalizedHotkeys[action] = HotkeyUtils.NormalizeHotkey(value);
        }

        // All conflicts are reported in one exception, joined with "; ".
        var conflicts = HotkeyUtils.FindHotkeyConflicts(normalizedHotkeys);
        if (conflicts.Count > 0)
        {
            throw new InvalidOperationException($"Hotkey configuration conflict: {string.Join("; ", conflicts)}");
        }

        // The default output path stays relative, unlike the log file path, which is made absolute
        // below.
        var outputPath = GetString(merged, "AUDIO_OUTPUT_PATH") ?? Path.Combine("outputs", "sample_capture.wav");
        var logFilePath = GetString(merged, "APP_LOG_FILE") ?? DefaultLogFile;

        // A blank APP_LOG_FILE gives a null LogFilePath; otherwise the path is expanded and made
        // absolute. The log level is upper-cased but not checked here.
        return new AppConfig
        {
            SecureKeyMode = GetBool(merged, "SECURE_KEY_MODE", false),
            RememberKeysLocally = GetBool(merged, "REMEMBER_KEYS_LOCALLY", true),
            DeepgramApiKey = GetString(merged, "DEEPGRAM_API_KEY"),
            DeepgramReconnectRetries = deepgramReconnectRetries,
            DeepgramReconnectBackoffSeconds = deepgramReconnectBackoffSeconds,
            DeepgramReconnectBackoffMaxSeconds = deepgramReconnectBackoffMaxSeconds,
            DeepgramReconnectBackoffJitter = deepgramReconnectBackoffJitter,
            DalbeVikApiBaseUrl = NormalizeDalbeVikApiBaseUrl(GetString(merged, "DALBEVIK_API_BASE_URL")),
            ResumePath = GetString(merged, "RESUME_PATH"),
            ResumeText = GetString(merged, "RESUME_TEXT"),
            JobDescriptionPath = GetString(merged, "JOB_DESCRIPTION_PATH"),
            JobDescriptionUrl = GetString(merged, "JOB_DESCRIPTION_URL"),
            JobDescriptionText = GetString(merged, "JOB_DESCRIPTION_TEXT"),
            CaptureTestPassed = GetBool(merged, "CAPTURE_TEST_PASSED", false),
            CaptureTestDevice = GetString(merged, "CAPTURE_TEST_DEVICE"),
            CaptureTestLastUtc = GetString(merged, "CAPTURE_TEST_LAST_UTC"),
            OpenAiModel = GetString(merged, "OPENAI_MODEL") ?? FastLlmModel,
            LlmQualityMode = llmQualityMode,
            LlmAnswerStyle = llmAnswerStyle,
            LlmTemperature = llmTemperature,
            LlmMaxTokens = llmMaxTokens,
            LlmSystemPrompt = GetString(merged, "LLM_SYSTEM_PROMPT") ?? DefaultSystemPrompt,
            AudioDeviceName = GetString(merged, "AUDIO_DEVICE_NAME"),
            MicDeviceName = GetString(merged, "MIC_DEVICE_NAME"),
            MicVadEnabled = micVadEnabled,
            MicVadThreshold = micVadThreshold,
            MicVadHoldMs = micVadHoldMs,
            AudioSampleRate = audioSampleRate,
            AudioChannels = audioChannels,
            AudioCaptureSeconds = captureSeconds,
            AudioOutputPath = outputPath,
            OverlayFontSize = overlayFontSize,
            OverlayTextColor = overlayTextColor,
            OverlayOpacity = overlayOpacity,
            QuestionFlushSilenceSeconds = questionFlushSilenceSeconds,
            QuestionBufferMaxSeconds = questionBufferMaxSeconds,
            HotkeyToggleLocked = normalizedHotkeys["toggle_locked"],
            HotkeyToggleStealth = normalizedHotkeys["toggle_stealth"],
            HotkeyExitOverlay = normalizedHotkeys["exit_overlay"],
            LogLevel = (GetString(merged, "APP_LOG_LEVEL") ?? "INFO").ToUpperInvariant(),
            LogFilePath = string.IsNullOrWhiteSpace(logFilePath) ? null : Path.GetFullPath(Environment.ExpandEnvironmentVariables(logFilePath))
        };
    }

    /// <summary>
    /// A non-blank override is returned trimmed and skips mode handling. Otherwise the qualityMode
    /// argument, or the config's mode, picks the model: "fast" and "best" map to fixed names, and
    /// "balanced" returns config.OpenAiModel. Example: qualityMode "Best" normalizes to "best" and
    /// returns BestLlmModel. An unknown mode throws ArgumentException.
    /// </summary>
    public static string ResolveOpenAiModel(AppConfig config, string? overrideModel = null, string? qualityMode = null)
    {
        if (!string.IsNullOrWhiteSpace(overrideModel))
        {
            return overrideModel.Trim();
        }

        var normalizedQuality = NormalizeQualityMode(qualityMode ?? config.LlmQualityMode);
        return normalizedQuality switch
        {
            "fast" => FastLlmModel,
            "best" => BestLlmModel,
            _ => config.OpenAiModel
        };
    }

    /// <summary>
    /// Blank input gives "balanced". Example: " Deep-Technical " becomes "deep_technical".
    /// "deeptechnical" and "detailed" are aliases for it.
    /// </summary>
    public static string NormalizeAnswerStyle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultLlmQualityMode;
        }

        // Hyphens and spaces become underscores, so "deep technical" and "deep-technical" both
        // match "deep_technical".
        var normalized = value.Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
        return normalized switch
        {
            "concise" => "concise",
            "balanced" => DefaultLlmQualityMode,
            "deep_technical" => "deep_technical",
            "deeptechnical" => "deep_technical",
            "detailed" => "deep_technical",
            _ => throw new ArgumentException("LLM_ANSWER_STYLE must be one of: concise, balanced, deep_technical")
        };
    }

    /// <summary>
    /// Uses the same normalization as NormalizeAnswerStyle; blank input gives "balanced", and
    /// anything outside the three modes throws.
    /// </summary>
    public static string NormalizeQualityMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultLlmQualityMode;
        }

        var normalized = value.Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
        return normalized switch
        {
            "fast" => "fast",
            "balanced" => DefaultLlmQualityMode,
            "best" => "best",
            _ => throw new ArgumentException("LLM_QUALITY_MODE must be one of: fast, balanced, best")
        };
    }

    /// <summary>
    /// A blank value uses the default URL. A value that is not an absolute URI is returned only
    /// with trailing slashes trimmed.
    /// </summary>
    public static string NormalizeDalbeVikApiBaseUrl(string? value)
    {
        var baseUrl = string.IsNullOrWhiteSpace(value) ? DefaultDalbeVikApiBaseUrl : value.Trim();
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return baseUrl.TrimEnd('/');
        }

        // The legacy host is swapped for the production host. Scheme, port and query are kept
        // because the UriBuilder starts from the parsed URI.
        var host = uri.Host.Equals(LegacyDalbeVikApiHost, StringComparison.OrdinalIgnoreCase)
            ? ProductionDalbeVikHost
            : uri.Host;
        var path = uri.AbsolutePath.TrimEnd('/');
        // A bare "/api" path, with or without a trailing slash, is dropped. Example: a legacy-host
        // URL ending in "/api/" becomes the production scheme and host with no path.
        if (string.Equals(path, "/api", StringComparison.OrdinalIgnoreCase))
        {
            path = string.Empty;
        }

        var builder = new UriBuilder(uri)
        {
            Host = host,
            Path = string.IsNullOrWhiteSpace(path) ? "/" : path
        };
        // An empty path is set as "/" and then trimmed, so results never end with a slash.
        return builder.Uri.ToString().TrimEnd('/');
    }

    /// <summary>
    /// Priority from low to high: local settings file, non-blank .env values, environment
    /// variables, then overrides. The settings file is located from the environment only, so a
    /// settings path set in .env or overrides has no effect on which file is loaded.
    /// </summary>
    private static Dictionary<string, object?> BuildMergedSource(IReadOnlyDictionary<string, object?>? overrides)
    {
        var environment = BuildEnvironmentSource();
        var localSettingsPath = ResolveSettingsPath(environment);
        var localSettings = LocalSettingsStore.Load(localSettingsPath);

        // The case-insensitive copy makes keys from every layer collide regardless of casing.
        var merged = new Dictionary<string, object?>(localSettings, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in EnvFile.Load(".env"))
        {
            // Blank .env entries are skipped, so they never erase a value from the settings file.
            if (!string.IsNullOrWhiteSpace(value))
            {
                merged[key] = value;
            }
        }

        foreach (var pair in environment)
        {
            if (pair.Value is string s)
            {
                // A blank environment string only fills a missing key. Example: FOO="" in the
                // environment with FOO=x in .env keeps "x"; with no FOO elsewhere, FOO becomes "".
                if (!string.IsNullOrWhiteSpace(s) || !merged.ContainsKey(pair.Key))
                {
                    merged[pair.Key] = s;
                }
            }
            else if (pair.Value is not null)
            {
                merged[pair.Key] = pair.Value;
            }
        }

        if (overrides is not null)
        {
            foreach (var pair in overrides)
            {
                merged[pair.Key] = pair.Value;
            }
        }

        // Both keys are overwritten with the resolved path, replacing any override, so the config
        // always reports the file actually loaded.
        merged[SettingsEnvKey] = localSettingsPath;
        merged[LegacySettingsEnvKey] = localSettingsPath;

        return merged;
    }

    /// <summary>
    /// Snapshot of the process environment with case-insensitive keys; every value is stored as a
    /// string or null.
    /// </summary>
    private static Dictionary<string, object?> BuildEnvironmentSource()
    {
        var source = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            if (entry.Key is string key)
            {
                source[key] = entry.Value?.ToString();
            }
        }

        return source;
    }

    private static string? GetString(IReadOnlyDictionary<string, object?> source, string key)
    {
        // Missing and null keys both give null.
        if (!source.TryGetValue(key, out var raw) || raw is null)
        {
            return null;
        }

        // Blank values become null, so a caller's "??" default also covers empty and
        // whitespace-only settings.
        var text = raw.ToString()?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static int GetInt(IReadOnlyDictionary<string, object?> source, string key, int fallback)
    {
        if (!source.TryGetValue(key, out var raw) || raw is null)
        {
            return fallback;
        }

        if (raw is int i)
        {
            return i;
        }

        if (raw is long l)
        {
            // A checked cast throws OverflowException when the long is outside int's range.
            return checked((int)l);
        }

        if (raw is double d)
        {
            // Abs is needed because % keeps the sign of a negative number. The tolerance accepts
            // 16000.0000001 and truncates it to 16000, while 0.5 throws.
            if (Math.Abs(d % 1) > 0.000001)
            {
                throw new ArgumentException($"{key} must be an integer, got: {d}");
            }

            return checked((int)d);
        }

        // Parsing uses the invariant culture, the same as the double parse below.
        if (int.TryParse(raw.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        throw new ArgumentException($"{key} must be an integer, got: {raw}");
    }

    /// <summary>
    /// A double or float is returned as is, an int is widened, and anything else goes through
    /// invariant-culture parsing.
    /// </summary>
    private static double GetDouble(IReadOnlyDictionary<string, object?> source, string key, double fallback)
    {
        if (!source.TryGetValue(key, out var raw) || raw is null)
        {
            return fallback;
        }

        if (raw is double d)
        {
            return d;
        }

        if (raw is float f)
        {
            return f;
        }

        if (raw is int i)
        {
            return i;
        }

        // AllowThousands treats a comma as a group separator, so "1,000.5" parses as 1000.5.
        if (double.TryParse(raw.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        throw new ArgumentException($"{key} must be a number, got: {raw}");
    }

    /// <summary>
    /// A text value is trimmed and lower-cased before matching. A boxed int works through ToString:
    /// 1 gives true, 0 gives false, and 2 throws.
    /// </summary>
    private static bool GetBool(IReadOnlyDictionary<string, object?> source, string key, bool fallback)
    {
        if (!source.TryGetValue(key, out var raw) || raw is null)
        {
            return fallback;
        }

        if (raw is bool b)
        {
            return b;
        }

        var text = raw.ToString()?.Trim().ToLowerInvariant();
        // An empty string after trimming gives the fallback rather than an error.
        if (string.IsNullOrEmpty(text))
        {
            return fallback;
        }

        return text switch
        {
            "true" or "yes" or "on" or "1" => true,
            "false" or "no" or "off" or "0" => false,
            _ => throw new ArgumentException($"{key} must be a boolean, got: {raw}")
        };
    }

    /// <summary>
    /// Lengths, sizes, rates and timings must be strictly positive. The VAD threshold, hold time,
    /// retry count and backoff values may be zero. Jitter must lie in [0, 1], and opacity in 0–100
    /// inclusive. Checks run in order, so only the first failure is reported.
    /// </summary>
    private static void ValidateConfig(
        int sampleRate,
        int channels,
        double captureSeconds,
        int llmMaxTokens,
        double questionFlushSilenceSeconds,
        double questionBufferMaxSeconds,
        double micVadThreshold,
        int micVadHoldMs,
        int deepgramReconnectRetries,
        double deepgramReconnectBackoffSeconds,
        double deepgramReconnectBackoffMaxSeconds,
        double deepgramReconnectBackoffJitter,
        int overlayFontSize,
        int overlayOpacity)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentException("AUDIO_SAMPLE_RATE must be > 0");
        }

        if (channels <= 0)
        {
            throw new ArgumentException("AUDIO_CHANNELS must be > 0");
        }

        if (captureSeconds <= 0)
        {
            throw new ArgumentException("AUDIO_CAPTURE_SECONDS must be > 0");
        }

        if (llmMaxTokens <= 0)
        {
            throw new ArgumentException("LLM_MAX_TOKENS must be > 0");
        }

        if (questionFlushSilenceSeconds <= 0)
        {
            throw new ArgumentException("QUESTION_FLUSH_SILENCE_SECONDS must be > 0");
        }

        if (questionBufferMaxSeconds <= 0)
        {
            throw new ArgumentException("QUESTION_BUFFER_MAX_SECONDS must be > 0");
        }

        if (micVadThreshold < 0)
        {
            throw new ArgumentException("MIC_VAD_THRESHOLD must be >= 0");
        }

        if (micVadHoldMs < 0)
        {
            throw new ArgumentException("MIC_VAD_HOLD_MS must be >= 0");
        }

        if (deepgramReconnectRetries < 0)
        {
            throw new ArgumentException("DEEPGRAM_RECONNECT_RETRIES must be >= 0");
        }

        if (deepgramReconnectBackoffSeconds < 0)
        {
            throw new ArgumentException("DEEPGRAM_RECONNECT_BACKOFF_SECONDS must be >= 0");
        }

        if (deepgramReconnectBackoffMaxSeconds < 0)
        {
            throw new ArgumentException("DEEPGRAM_RECONNECT_BACKOFF_MAX_SECONDS must be >= 0");
        }

        // Both ends are inclusive, so 0 and 1 pass and 1.01 throws.
        if (deepgramReconnectBackoffJitter < 0 || deepgramReconnectBackoffJitter > 1)
        {
            throw new ArgumentException("DEEPGRAM_RECONNECT_BACKOFF_JITTER must be between 0 and 1");
        }

        if (overlayFontSize <= 0)
        {
            throw new ArgumentException("OVERLAY_FONT_SIZE must be > 0");
        }

        if (overlayOpacity is < 0 or > 100)
        {
            throw new ArgumentException("OVERLAY_OPACITY must be between 0 and 100");
        }
    }
}
