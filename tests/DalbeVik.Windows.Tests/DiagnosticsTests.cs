/*
 * Exercises the diagnostics services that write to process-wide state under a ProcessSandbox
 * directory. The tests cover the support bundle's zip entries and the secrets kept out of them,
 * crash reports written beside the log, and a crash report that returns empty instead of throwing.
 * They also check log masking and level filtering, and telemetry counters and latency summaries.
 */
using System.IO.Compression;
using DalbeVik.Windows.Services;
using DalbeVik.Windows.Services.Diagnostics;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Tests;

/// <summary>
/// The shared xUnit collection keeps these tests from running alongside the other members of
/// ProcessStateCollection while the logger and telemetry are reconfigured.
/// </summary>
[Collection(ProcessStateCollection.Name)]
public sealed class DiagnosticsTests
{
    [Fact]
    public void ExportSupportBundle_ZipsLogsReportsTelemetryAndConfigWithoutSecrets()
    {
        using var sandbox = new ProcessSandbox();
        var logPath = sandbox.PathOf("logs/app.log");
        AppLogger.Configure("INFO", logPath);
        AppLogger.Info("Test", "bundle log line");
        // A rotated file beside the log is expected to land in the bundle as logs/app.log.1.
        File.WriteAllText(logPath + ".1", "rotated line");
        AppTelemetry.Increment("test.bundle.counter");
        CrashReportService.WriteReport("test", new InvalidOperationException("bundle crash"));
        var config = new AppConfig
        {
            DeepgramApiKey = "dg-secret-key",
            ResumeText = "resume-secret",
            JobDescriptionText = "job-secret",
            LogFilePath = logPath,
            OverlayFontSize = 22,
        };

        var bundlePath = SupportBundleService.CreateBundle(config, sandbox.PathOf("out/bundle.zip"));

        Assert.Equal(sandbox.PathOf("out/bundle.zip"), bundlePath);
        using var archive = ZipFile.OpenRead(bundlePath);
        // Entries are keyed by their path inside the zip, such as logs/app.log, telemetry.json and
        // config.json.
        var entries = archive.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
        Assert.Contains("bundle log line", entries["logs/app.log"]);
        Assert.Equal("rotated line", entries["logs/app.log.1"]);
        Assert.Contains(entries, e => e.Key.StartsWith("crash_reports/", StringComparison.Ordinal) && e.Value.Contains("bundle crash"));
        Assert.Contains("test.bundle.counter", entries["telemetry.json"]);
        // The font size shows that ordinary settings reach config.json while the key, resume and
        // job text below must not.
        Assert.Contains("\"OverlayFontSize\": 22", entries["config.json"]);
        // Every entry is checked, so a secret leaking into a log line, a crash report or the
        // telemetry also fails the test.
        Assert.All(entries.Values, text =>
        {
            Assert.DoesNotContain("dg-secret-key", text);
            Assert.DoesNotContain("resume-secret", text);
            Assert.DoesNotContain("job-secret", text);
        });
    }

    [Fact]
    public void WriteReport_WritesTheExceptionBesideTheLogAndNeverThrows()
    {
        using var sandbox = new ProcessSandbox();
        AppLogger.Configure("INFO", sandbox.PathOf("logs/app.log"));

        // The report is expected in a crash_reports folder next to the configured log file.
        var path = CrashReportService.WriteReport("dispatcher", new InvalidOperationException("boom"), isTerminating: true);

        Assert.Equal(sandbox.PathOf("logs/crash_reports"), Path.GetDirectoryName(path));
        var report = File.ReadAllText(path);
        Assert.Contains("Source: dispatcher", report);
        Assert.Contains("Terminating: True", report);
        Assert.Contains("System.InvalidOperationException: boom", report);

        File.Delete(path);
        Directory.Delete(sandbox.PathOf("logs/crash_reports"));
        // A file now occupies the crash_reports path, so the folder cannot be created, and
        // WriteReport must return an empty string instead of throwing.
        File.WriteAllText(sandbox.PathOf("logs/crash_reports"), "a file where the folder should be");
        Assert.Equal(string.Empty, CrashReportService.WriteReport("task", new Exception("lost")));
    }

    [Fact]
    public void AppLogger_MasksKeysLicencesAndTokensAndFiltersByLevel()
    {
        using var sandbox = new ProcessSandbox();
        var logPath = sandbox.PathOf("app.log");
        // The lower-case "warning" is accepted as a level, so the Info line below is filtered out.
        AppLogger.Configure("warning", logPath);

        AppLogger.Info("Test", "hidden by level");
        AppLogger.Warning("Test", "DEEPGRAM_API_KEY=abc123; key sk-abcdefghijklmnop");
        AppLogger.Warning("Test", "licence {0} sent as {1}", "OA-ABCDEFGH", "{\"licenseKey\": \"OA-SECRET-1\"}");
        AppLogger.Error("Test", "Authorization: Bearer tok.en-123 and {0}", LicenseService.LicenseKeyName + " = OA-XYZ");

        // Tests in other classes may log meanwhile; only this test's source counts.
        var lines = File.ReadAllLines(logPath).Where(line => line.Contains("| Test |", StringComparison.Ordinal)).ToArray();
        Assert.Equal(3, lines.Length);
        // A value after "KEY=" and a token starting with "sk-" are both replaced by ***.
        Assert.EndsWith("| WARNING | Test | DEEPGRAM_API_KEY=***; key ***", lines[0]);
        // A licence passed as a format argument keeps its first and last four characters
        // ("OA-ABCDEFGH" becomes "OA-A***EFGH"), while a licenseKey value in JSON is fully masked.
        Assert.EndsWith("licence OA-A***EFGH sent as {\"licenseKey\": \"***\"}", lines[1]);
        // The bearer token is masked, and "LICENSE_KEY = OA-XYZ" comes out as "LICENSE_KEY=***",
        // with the spaces around the equals sign dropped.
        Assert.EndsWith("| ERROR | Test | Authorization: Bearer *** and LICENSE_KEY=***", lines[2]);
    }

    [Fact]
    public void AppTelemetry_CountsCaseInsensitivelyAndSummarisesLatencies()
    {
        // The two names differ only in case and add up to 1 + 4 = 5; the lookup below uses a third
        // casing.
        AppTelemetry.Increment("Test.Telemetry.Count");
        AppTelemetry.Increment("test.telemetry.count", 4);
        AppTelemetry.Increment(" ");
        AppTelemetry.ObserveLatencyMs("test.telemetry.latency", 10);
        AppTelemetry.ObserveLatency("test.telemetry.latency", TimeSpan.FromMilliseconds(30));
        // The negative and NaN observations are expected to be dropped, leaving 10 and 30: a count
        // of 2, an average of 20 and a maximum of 30.
        AppTelemetry.ObserveLatencyMs("test.telemetry.latency", -5);
        AppTelemetry.ObserveLatencyMs("test.telemetry.latency", double.NaN);

        var snapshot = AppTelemetry.GetSnapshot();

        Assert.Equal(5, snapshot.Counters["TEST.TELEMETRY.COUNT"]);
        var latency = snapshot.Latencies["test.telemetry.latency"];
        Assert.Equal(2, latency.Count);
        Assert.Equal(20, latency.AverageMs);
        Assert.Equal(30, latency.MaxMs);
        Assert.Contains("\"test.telemetry.latency\"", AppTelemetry.SerializeSnapshot());
    }
}
