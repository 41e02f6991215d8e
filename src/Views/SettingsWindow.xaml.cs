using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalbeVik.Windows.Services;
using DalbeVik.Windows.Services.Audio;
using DalbeVik.Windows.Services.Brain;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Views;

/// <summary>
/// A form over the local settings file; each field is named by the key AppConfigLoader reads.
/// Update leaves a field that is left blank as it was stored.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Keys read by AppConfigLoader. Only RESUME_TEXT and JOB_DESCRIPTION_TEXT get multi-line
    /// boxes.
    /// </summary>
    private static readonly string[] TextKeys =
    {
        "DEEPGRAM_API_KEY",
        "RESUME_PATH",
        "RESUME_TEXT",
        "JOB_DESCRIPTION_PATH",
        "JOB_DESCRIPTION_URL",
        "JOB_DESCRIPTION_TEXT",
        "OVERLAY_FONT_SIZE",
        "OVERLAY_TEXT_COLOR",
        "OVERLAY_OPACITY",
        "HOTKEY_TOGGLE_LOCKED",
        "HOTKEY_TOGGLE_STEALTH",
        "HOTKEY_EXIT_OVERLAY",
    };

    private readonly string _settingsPath;
    private readonly string _apiBaseUrl;
    /// <summary>
    /// Case-insensitive, like the dictionary built on save.
    /// </summary>
    private readonly Dictionary<string, Control> _fields = new(StringComparer.OrdinalIgnoreCase);

    public SettingsWindow(string? settingsPath, string apiBaseUrl)
    {
        InitializeComponent();
        // A given path is made absolute, so the save message shows exactly where the file went.
        _settingsPath = string.IsNullOrWhiteSpace(settingsPath) ? AppConfigLoader.ResolveSettingsPath() : Path.GetFullPath(settingsPath);
        _apiBaseUrl = apiBaseUrl;

        var stored = LocalSettingsStore.Load(_settingsPath);
        // A device list that fails to load leaves an empty box, which stays editable so a name can
        // still be typed.
        AddChoice("AUDIO_DEVICE_NAME", TryList(() => AudioDeviceService.ListCaptureDeviceNames(true)), stored);
        AddChoice("MIC_DEVICE_NAME", TryList(AudioDeviceService.ListInputDeviceNames), stored);
        AddChoice("LLM_QUALITY_MODE", AppConfigLoader.LlmQualityModes, stored);
        AddChoice("LLM_ANSWER_STYLE", new[] { "concise", "balanced", "deep_technical" }, stored);
        foreach (var key in TextKeys)
        {
            var multiline = key.EndsWith("_TEXT", StringComparison.Ordinal) && key != "OVERLAY_TEXT_COLOR";
            AddField(key, new TextBox
            {
                Text = stored.GetValueOrDefault(key)?.ToString() ?? string.Empty,
                AcceptsReturn = multiline,
                TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                Height = multiline ? 80 : double.NaN
            });
        }

        // The licence key sits in its own box outside _fields and is added to the save separately.
        LicenseKeyBox.Text = stored.GetValueOrDefault(LicenseService.LicenseKeyName)?.ToString() ?? string.Empty;
    }

    private void AddChoice(string key, IEnumerable<string> options, IReadOnlyDictionary<string, object?> stored)
    {
        AddField(key, new ComboBox
        {
            IsEditable = true,
            ItemsSource = options.ToList(),
            Text = stored.GetValueOrDefault(key)?.ToString() ?? string.Empty
        });
    }

    private void AddField(string key, Control control)
    {
        FieldsPanel.Children.Add(new TextBlock { Text = key, Margin = new Thickness(0, 8, 0, 2) });
        FieldsPanel.Children.Add(control);
        _fields[key] = control;
    }

    private IReadOnlyList<string> TryList(Func<IReadOnlyList<string>> list)
    {
        try
        {
            return list();
        }
        catch (Exception ex)
        {
            AppLogger.Warning("SettingsWindow", "Could not list audio devices: {0}", ex.Message);
            return Array.Empty<string>();
        }
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        // Every field is sent on each save, blanks included. Update decides what a blank leaves
        // stored.
        var values = _fields.ToDictionary(
            pair => pair.Key,
            pair => (object?)(pair.Value is ComboBox combo ? combo.Text : ((TextBox)pair.Value).Text),
            StringComparer.OrdinalIgnoreCase);
        // Written untrimmed. LoadLicenseKey trims when reading it.
        values[LicenseService.LicenseKeyName] = LicenseKeyBox.Text;
        try
        {
            LocalSettingsStore.Update(values, _settingsPath);
        }
        catch (Exception ex)
        {
            ShowStatus(SaveStatus, $"Could not save settings: {ex.Message}", ok: false);
            return;
        }

        // Kept apart from the save, so a refused value is not reported as a failed write; the file
        // keeps what was saved.
        try
        {
            AppConfigLoader.LoadConfig();
            ShowStatus(SaveStatus, $"Saved to {_settingsPath}", ok: true);
        }
        catch (Exception ex)
        {
            ShowStatus(SaveStatus, $"Saved, but a value is refused: {ex.Message}", ok: false);
        }
    }

    private async void OnValidateLicenseClicked(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyBox.Text.Trim();
        if (key.Length == 0)
        {
            ShowStatus(LicenseStatus, "Enter a license key first.", ok: false);
            return;
        }

        ShowStatus(LicenseStatus, "Validating...", ok: true);
        try
        {
            var result = await new LlmService(_apiBaseUrl).ValidateLicenseAsync(key);
            ShowStatus(LicenseStatus,
                result.IsValid ? $"Valid license. Credits remaining: {result.CreditsRemaining}" : "Invalid license key.",
                result.IsValid);
        }
        catch (Exception ex)
        {
            ShowStatus(LicenseStatus, $"License validation failed: {ex.Message}", ok: false);
        }
    }

    private static void ShowStatus(TextBlock target, string text, bool ok)
    {
        target.Text = text;
        target.Foreground = ok ? Brushes.DarkGreen : Brushes.Firebrick;
    }
}
