/*
 * Records and reads whether onboarding has been finished, using the shared local settings file.
 * HasCompletedOnboarding loads the settings and reads the completion flag leniently, and
 * MarkCompleted merges the flag, a UTC timestamp and a version string into that same file while
 * other stored keys stay in place.
 */
using System;
using System.Collections.Generic;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Services;

public static class OnboardingStateService
{
    public const string CompletedKey = "HAS_COMPLETED_ONBOARDING";
    public const string CompletedAtUtcKey = "ONBOARDING_COMPLETED_AT_UTC";
    public const string VersionKey = "ONBOARDING_VERSION";
    public const string CurrentVersion = "2026-03-01";

    public static bool HasCompletedOnboarding(string? settingsPath = null)
    {
        var values = LocalSettingsStore.Load(settingsPath ?? AppConfigLoader.ResolveSettingsPath());
        return TryReadBoolean(values, CompletedKey);
    }

    public static void MarkCompleted(string? settingsPath = null)
    {
        var values = new Dictionary<string, object?>
        {
            [CompletedKey] = true,
            [CompletedAtUtcKey] = DateTime.UtcNow.ToString("O"),
            [VersionKey] = CurrentVersion,
        };

        LocalSettingsStore.Update(values, settingsPath ?? AppConfigLoader.ResolveSettingsPath());
    }

    private static bool TryReadBoolean(IReadOnlyDictionary<string, object?> source, string key)
    {
        if (!source.TryGetValue(key, out var raw) || raw is null)
        {
            return false;
        }

        if (raw is bool boolean)
        {
            return boolean;
        }

        // Values that are not bool, such as strings or numbers from the JSON file, are compared as
        // lowercase text: " Yes " counts as true, and a stored number 1 becomes "1" and counts
        // too.
        var text = raw.ToString()?.Trim().ToLowerInvariant();
        return text is "1" or "true" or "yes" or "on";
    }
}
