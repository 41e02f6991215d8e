/*
 * Starts one background update check at app launch, unless an environment variable turns it off or
 * the command line asks for a headless mode. StartIfEligible runs those two checks, then claims a
 * process-wide started flag under a lock so later calls return early, and then configures and
 * starts the AutoUpdater.NET library. The manifest URL comes from an environment variable; it
 * falls back to the default when missing, unparsable or not HTTP(S), and legacy hosts are
 * rewritten to the production host over HTTPS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Services;

public static class OtaUpdateService
{
    public const string DefaultUpdateManifestUrl = "https://updates.example/update.xml";
    private const string UpdateManifestEnvKey = "DALBEVIK_UPDATE_MANIFEST_URL";
    private const string DisableAutoUpdateEnvKey = "DALBEVIK_DISABLE_AUTO_UPDATE";
    private const string LegacyUpdateHost = "app.legacy-updates.example";
    private const string LegacyApiHost = "api.legacy-updates.example";
    private const string ProductionHost = "updates.example";
    private static readonly object Sync = new();
    /// <summary>
    /// Set once under Sync and never reset, so at most one check is started per process.
    /// </summary>
    private static bool _started;

    public static void StartIfEligible(IReadOnlyCollection<string> launchArgs)
    {
        if (IsDisabledByEnvironment())
        {
            AppLogger.Info("OtaUpdateService", "OTA update check disabled by {0}.", DisableAutoUpdateEnvKey);
            return;
        }

        if (!ShouldCheckForUpdates(launchArgs))
        {
            AppLogger.Debug("OtaUpdateService", "Skipping OTA update check for current CLI mode.");
            return;
        }

        lock (Sync)
        {
            if (_started)
            {
                return;
            }

            // The flag is set before Start runs, so a start that throws is logged below and never
            // retried in this process.
            _started = true;
        }

        var manifestUrl = ResolveManifestUrl();
        try
        {
            // Skip and remind-later buttons are hidden and library error reports are turned off,
            // so the user gets no choice to postpone and no error dialog.
            AutoUpdaterDotNET.AutoUpdater.ShowSkipButton = false;
            AutoUpdaterDotNET.AutoUpdater.ShowRemindLaterButton = false;
            AutoUpdaterDotNET.AutoUpdater.RunUpdateAsAdmin = false;
            AutoUpdaterDotNET.AutoUpdater.ReportErrors = false;
            AutoUpdaterDotNET.AutoUpdater.HttpUserAgent = "DalbeVik.Windows/OTA";
            AutoUpdaterDotNET.AutoUpdater.Start(manifestUrl);
            AppLogger.Info("OtaUpdateService", "OTA update check started against {0}", manifestUrl);
        }
        catch (Exception ex)
        {
            AppLogger.Warning("OtaUpdateService", "Failed to start OTA update check: {0}", ex.Message);
        }
    }

    internal static bool ShouldCheckForUpdates(IReadOnlyCollection<string> launchArgs)
    {
        // With no arguments the app runs normally, so the check goes ahead.
        if (launchArgs.Count == 0)
        {
            return true;
        }

        var headlessFlags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "--list-devices",
            "--list-mic-devices",
            "--probe-capture-devices",
            "--auto-select-capture",
            "--preflight",
            "--strict-preflight",
            "--transcribe-live",
            "--ask",
            "--export-support-bundle",
        };

        // Any single headless flag blocks the check; matching ignores case but needs the whole
        // token, so "--ask=x" does not match "--ask".
        return launchArgs.All(arg => !headlessFlags.Contains(arg));
    }

    internal static string ResolveManifestUrl()
    {
        return NormalizeManifestUrl(Environment.GetEnvironmentVariable(UpdateManifestEnvKey));
    }

    private static bool IsDisabledByEnvironment()
    {
        var raw = Environment.GetEnvironmentVariable(DisableAutoUpdateEnvKey);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Only these exact trimmed spellings disable updates; "True" or "on" does not.
        return raw.Trim() is "1" or "true" or "TRUE" or "yes" or "YES";
    }

    private static string NormalizeManifestUrl(string? value)
    {
        if (!Uri.TryCreate(string.IsNullOrWhiteSpace(value) ? DefaultUpdateManifestUrl : value.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return DefaultUpdateManifestUrl;
        }

        var builder = new UriBuilder(uri);
        if (string.Equals(builder.Host, LegacyUpdateHost, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(builder.Host, LegacyApiHost, StringComparison.OrdinalIgnoreCase))
        {
            // Legacy hosts move to the production host on HTTPS, and port -1 resets the port to
            // the scheme default; path and query are kept.
            builder.Host = ProductionHost;
            builder.Scheme = Uri.UriSchemeHttps;
            builder.Port = -1;
        }

        // A URL with no path or only "/" gets "/update.xml" as its path.
        if (string.IsNullOrWhiteSpace(builder.Path) || builder.Path == "/")
        {
            builder.Path = "/update.xml";
        }

        return builder.Uri.AbsoluteUri;
    }
}
