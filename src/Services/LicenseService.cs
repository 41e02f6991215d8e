using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Services;

/// <summary>
/// The licence key lives with the other local settings under LICENSE_KEY; it is checked against
/// the DalbeVik API by LlmService.ValidateLicenseAsync, never here.
/// </summary>
public static class LicenseService
{
    public const string LicenseKeyName = "LICENSE_KEY";

    public static string? LoadLicenseKey()
    {
        var values = LocalSettingsStore.Load(AppConfigLoader.ResolveSettingsPath());
        var key = values.TryGetValue(LicenseKeyName, out var raw) ? raw?.ToString()?.Trim() : null;
        return string.IsNullOrWhiteSpace(key) ? null : key;
    }

    public static void SaveLicenseKey(string licenseKey, string? settingsPath = null)
    {
        LocalSettingsStore.Update(
            new Dictionary<string, object?> { [LicenseKeyName] = licenseKey },
            settingsPath ?? AppConfigLoader.ResolveSettingsPath());
    }
}
