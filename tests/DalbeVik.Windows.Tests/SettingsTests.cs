/*
 * Covers configuration loading and the stores beneath it. LoadConfig layers the JSON settings
 * file, the .env file in the working directory, process environment variables and the caller's
 * overrides, with later layers winning and blank values ignored; values are range-checked and
 * parsed independently of the culture. Other tests cover settings-path resolution, URL and style
 * normalisation, model choice, hotkey conflicts, and reading and writing the .env and JSON stores.
 * The class joins the process-state collection and uses a sandbox because it changes the working
 * directory, the environment and the culture.
 */
using System.Globalization;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Tests;

[Collection(ProcessStateCollection.Name)]
public sealed class SettingsTests
{
    [Fact]
    public void LoadConfig_MergesSettingsFileEnvFileEnvironmentAndOverridesInOrder()
    {
        using var sandbox = new ProcessSandbox();
        sandbox.SetVariable("DALBEVIK_SETTINGS_PATH", sandbox.PathOf("settings.json"));
        LocalSettingsStore.Save(new Dictionary<string, object?>
        {
            ["OVERLAY_FONT_SIZE"] = 20,
            ["OVERLAY_OPACITY"] = 50,
            ["OVERLAY_TEXT_COLOR"] = "#111111",
            ["LLM_MAX_TOKENS"] = 300,
        }, sandbox.PathOf("settings.json"));
        // From .env, opacity 60 beats the file's 50 and 350 beats 300 tokens, but the empty text
        // colour leaves the file's value in place.
        File.WriteAllLines(".env", new[] { "OVERLAY_OPACITY=60", "OVERLAY_TEXT_COLOR=", "LLM_MAX_TOKENS=350" });
        sandbox.SetVariable("LLM_MAX_TOKENS", "500");
        // A blank environment value is ignored, so the font size stays at the file's 20 even
        // though the environment comes later.
        sandbox.SetVariable("OVERLAY_FONT_SIZE", " ");

        // A dot decimal reads the same where the culture writes decimals with a comma.
        var culture = CultureInfo.CurrentCulture;
        // Under this culture the decimal separator is a comma, so "0.7" would read wrongly if
        // parsed with the current culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        AppConfig config;
        try
        {
            config = AppConfigLoader.LoadConfig(new Dictionary<string, object?> { ["LLM_TEMPERATURE"] = "0.7", ["LLM_MAX_TOKENS"] = null });
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal(20, config.OverlayFontSize);
        Assert.Equal(60, config.OverlayOpacity);
        Assert.Equal("#111111", config.OverlayTextColor);
        Assert.Equal(0.7, config.LlmTemperature);
        // A null override wins over the environment and so falls back to the default.
        Assert.Equal(400, config.LlmMaxTokens);
    }

    [Fact]
    public void ResolveSettingsPath_PrefersTheCurrentKeyThenTheLegacyKeyThenTheFiles()
    {
        using var sandbox = new ProcessSandbox();

        // The current key beats the legacy one when both are set.
        Assert.Equal(sandbox.PathOf("a.json"), AppConfigLoader.ResolveSettingsPath(new Dictionary<string, object?>
        {
            ["DALBEVIK_SETTINGS_PATH"] = sandbox.PathOf("a.json"),
            ["GHOST_SETTINGS_PATH"] = sandbox.PathOf("b.json"),
        }));
        // A blank current key is skipped and the legacy key is used.
        Assert.Equal(sandbox.PathOf("b.json"), AppConfigLoader.ResolveSettingsPath(new Dictionary<string, object?>
        {
            ["DALBEVIK_SETTINGS_PATH"] = " ",
            ["GHOST_SETTINGS_PATH"] = sandbox.PathOf("b.json"),
        }));

        var none = new Dictionary<string, object?>();
        // With no keys, the result is the current file name in the working directory. A legacy
        // file is chosen only while it is the only one present, and once both exist the current
        // name wins again.
        Assert.Equal(sandbox.PathOf(".dalbevik_settings.json"), AppConfigLoader.ResolveSettingsPath(none));
        File.WriteAllText(".ghost_settings.json", "{}");
        Assert.Equal(sandbox.PathOf(".ghost_settings.json"), AppConfigLoader.ResolveSettingsPath(none));
        File.WriteAllText(".dalbevik_settings.json", "{}");
        Assert.Equal(sandbox.PathOf(".dalbevik_settings.json"), AppConfigLoader.ResolveSettingsPath(none));
    }

    [Theory]
    [InlineData("AUDIO_SAMPLE_RATE", "0", "AUDIO_SAMPLE_RATE must be > 0")]
    [InlineData("OVERLAY_OPACITY", "101", "OVERLAY_OPACITY must be between 0 and 100")]
    [InlineData("DEEPGRAM_RECONNECT_BACKOFF_JITTER", "1.5", "DEEPGRAM_RECONNECT_BACKOFF_JITTER must be between 0 and 1")]
    [InlineData("AUDIO_CHANNELS", "two", "AUDIO_CHANNELS must be an integer")]
    [InlineData("MIC_VAD_ENABLED", "maybe", "MIC_VAD_ENABLED must be a boolean")]
    [InlineData("LLM_QUALITY_MODE", "ultra", "LLM_QUALITY_MODE must be one of")]
    public void LoadConfig_RefusesValuesOutOfRange(string key, string value, string message)
    {
        using var sandbox = new ProcessSandbox();

        var error = Assert.Throws<ArgumentException>(() =>
            AppConfigLoader.LoadConfig(new Dictionary<string, object?> { [key] = value }));

        // StartsWith is used because a message can go on after this start, for instance with the
        // allowed values for quality mode.
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public void LoadConfig_AcceptsWholeJsonNumbersAndRefusesFractions()
    {
        using var sandbox = new ProcessSandbox();

        // A double with no fractional part is taken as the integer 48000, while 16000.5 is
        // refused.
        Assert.Equal(48000, AppConfigLoader.LoadConfig(new Dictionary<string, object?> { ["AUDIO_SAMPLE_RATE"] = 48000.0 }).AudioSampleRate);
        Assert.Throws<ArgumentException>(() =>
            AppConfigLoader.LoadConfig(new Dictionary<string, object?> { ["AUDIO_SAMPLE_RATE"] = 16000.5 }));
    }

    [Fact]
    public void LoadConfig_RefusesTwoActionsOnOneHotkeyWrittenDifferently()
    {
        using var sandbox = new ProcessSandbox();

        var error = Assert.Throws<InvalidOperationException>(() => AppConfigLoader.LoadConfig(new Dictionary<string, object?>
        {
            ["HOTKEY_TOGGLE_STEALTH"] = "alt + control + l",
        }));

        // "alt + control + l" normalises to the Ctrl+Alt+L that toggle_locked uses, so spaces,
        // order, case and the "control" spelling do not hide a clash.
        Assert.Contains("toggle_stealth conflicts with toggle_locked (Ctrl+Alt+L)", error.Message);
    }

    [Theory]
    [InlineData(null, "https://service.example")]
    [InlineData("https://api.service.example/api/", "https://service.example")]
    [InlineData("http://127.0.0.1:8765/api", "http://127.0.0.1:8765")]
    [InlineData("https://proxy.example/v2/", "https://proxy.example/v2")]
    [InlineData("not a url/", "not a url")]
    public void NormalizeDalbeVikApiBaseUrl_DropsApiSuffixAndMovesTheLegacyHost(string? value, string expected)
    {
        Assert.Equal(expected, AppConfigLoader.NormalizeDalbeVikApiBaseUrl(value));
    }

    [Fact]
    public void ResolveOpenAiModel_ExplicitModelThenQualityModeThenConfiguredModel()
    {
        var config = new AppConfig { OpenAiModel = "gpt-configured", LlmQualityMode = "best" };

        // A trimmed explicit model wins, and mode names ignore case. With no arguments the
        // config's quality mode picks the model. A blank mode argument skips that mode and falls
        // back to the configured model. An unknown mode throws.
        Assert.Equal("my-model", AppConfigLoader.ResolveOpenAiModel(config, "  my-model ", "fast"));
        Assert.Equal("gpt-4o-mini", AppConfigLoader.ResolveOpenAiModel(config, null, "FAST"));
        Assert.Equal("gpt-4.1", AppConfigLoader.ResolveOpenAiModel(config));
        Assert.Equal("gpt-configured", AppConfigLoader.ResolveOpenAiModel(config, null, " "));
        Assert.Throws<ArgumentException>(() => AppConfigLoader.ResolveOpenAiModel(config, null, "turbo"));
    }

    [Theory]
    [InlineData("Deep-Technical", "deep_technical")]
    [InlineData("deep technical", "deep_technical")]
    [InlineData("detailed", "deep_technical")]
    [InlineData(" CONCISE ", "concise")]
    [InlineData("", "balanced")]
    public void NormalizeAnswerStyle_AcceptsTheStyleSpellings(string value, string expected)
    {
        Assert.Equal(expected, AppConfigLoader.NormalizeAnswerStyle(value));
    }

    [Fact]
    public void NormalizeAnswerStyle_RefusesUnknownStyles()
    {
        Assert.Throws<ArgumentException>(() => AppConfigLoader.NormalizeAnswerStyle("verbose"));
        Assert.Equal("best", AppConfigLoader.NormalizeQualityMode("Best"));
    }

    [Fact]
    public void EnvFile_LoadSkipsCommentsAndUnquotesAndUpsertKeepsOtherLines()
    {
        using var sandbox = new ProcessSandbox();
        // The lines cover a comment, a quoted value, a line without "=", spaces around the key and
        // value, and an empty key.
        File.WriteAllLines(".env", new[] { "# keys", "AUDIO_DEVICE_NAME=\"CABLE Output\"", "no separator", " AUDIO_CHANNELS = 2 ", "=orphan" });

        var loaded = EnvFile.Load(".env");
        // Only two pairs survive, and lookup ignores case.
        Assert.Equal(2, loaded.Count);
        Assert.Equal("CABLE Output", loaded["audio_device_name"]);
        Assert.Equal("2", loaded["AUDIO_CHANNELS"]);

        // Upsert rewrites an existing key in place in bare KEY=value form, leaves every other line
        // as it was, including unparsable ones, and appends new keys at the end.
        EnvFile.Upsert(".env", new Dictionary<string, string> { ["AUDIO_CHANNELS"] = "1", ["AUDIO_SAMPLE_RATE"] = "48000" });
        Assert.Equal(
            new[] { "# keys", "AUDIO_DEVICE_NAME=\"CABLE Output\"", "no separator", "AUDIO_CHANNELS=1", "=orphan", "AUDIO_SAMPLE_RATE=48000" },
            File.ReadAllLines(".env"));
        // A missing file gives an empty result rather than an exception.
        Assert.Empty(EnvFile.Load("missing.env"));
    }

    [Fact]
    public void LocalSettingsStore_SaveDropsBlanksUpdateMergesAndLoadKeepsJsonTypes()
    {
        using var sandbox = new ProcessSandbox();
        var path = sandbox.PathOf("nested/settings.json");

        // Save trims strings, drops blank and null values, and creates the nested folder.
        LocalSettingsStore.Save(new Dictionary<string, object?>
        {
            ["AUDIO_DEVICE_NAME"] = "  Speakers  ",
            ["MIC_DEVICE_NAME"] = " ",
            ["LICENSE_KEY"] = null,
            ["AUDIO_SAMPLE_RATE"] = 48000,
            ["MIC_VAD_ENABLED"] = true,
        }, path);
        // The blank device name in Update does not erase the saved one, while the key is added
        // alongside it.
        LocalSettingsStore.Update(new Dictionary<string, object?> { ["AUDIO_DEVICE_NAME"] = "", ["LICENSE_KEY"] = "OA-KEY-1234" }, path);

        var loaded = LocalSettingsStore.Load(path);
        Assert.Equal(4, loaded.Count);
        Assert.Equal("Speakers", loaded["audio_device_name"]);
        Assert.Equal("OA-KEY-1234", loaded["LICENSE_KEY"]);
        // Numbers come back as long and booleans as bool, not as raw JSON elements.
        Assert.Equal(48000L, loaded["AUDIO_SAMPLE_RATE"]);
        Assert.Equal(true, loaded["MIC_VAD_ENABLED"]);

        File.WriteAllText(path, "{ not json");
        // Malformed JSON loads as empty.
        Assert.Empty(LocalSettingsStore.Load(path));
        // Update refuses a file it cannot read rather than overwriting the settings in it.
        Assert.ThrowsAny<Exception>(() => LocalSettingsStore.Update(new Dictionary<string, object?> { ["AUDIO_CHANNELS"] = 1 }, path));
        Assert.Equal("{ not json", File.ReadAllText(path));
        File.WriteAllText(path, "[1, 2]");
        // A JSON array that is not an object also loads as empty.
        Assert.Empty(LocalSettingsStore.Load(path));
    }
}
