using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalbeVik.Windows.Services.Diagnostics;

public static class SupportBundleService
{
    /// <summary>
    /// Matched against the serialized JSON property names. nameof keeps the list in step with
    /// renames only while the serializer writes the C# property names unchanged.
    /// </summary>
    private static readonly string[] SecretConfigKeys =
    {
        nameof(AppConfig.DeepgramApiKey),
        nameof(AppConfig.ResumeText),
        nameof(AppConfig.JobDescriptionText),
    };

    /// <summary>
    /// Zips the logs with their rotations, the crash reports, a telemetry snapshot and the config
    /// without its secrets; the licence key is not part of AppConfig, so it never enters.
    /// </summary>
    public static string CreateBundle(AppConfig config, string? outputPath)
    {
        // The default name is stamped to the second in local time. Two bundles made in the same
        // second share a path, and the second replaces the first.
        var bundlePath = Path.GetFullPath(string.IsNullOrWhiteSpace(outputPath)
            ? Path.Combine("outputs", $"dalbevik_support_{DateTime.Now:yyyyMMdd_HHmmss}.zip")
            : outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(bundlePath) ?? ".");
        // ZipArchiveMode.Create needs a file that does not exist yet, so an earlier bundle at this
        // path is deleted first.
        if (File.Exists(bundlePath))
        {
            File.Delete(bundlePath);
        }

        using var archive = ZipFile.Open(bundlePath, ZipArchiveMode.Create);
        if (!string.IsNullOrWhiteSpace(config.LogFilePath))
        {
            // The live log plus rotations name.1 to name.3. AddFile skips any that are absent.
            foreach (var logPath in new[] { config.LogFilePath }.Concat(Enumerable.Range(1, 3).Select(i => $"{config.LogFilePath}.{i}")))
            {
                AddFile(archive, logPath, "logs/" + Path.GetFileName(logPath));
            }
        }

        var crashDirectory = CrashReportService.ResolveReportDirectory(config.LogFilePath);
        if (Directory.Exists(crashDirectory))
        {
            foreach (var reportPath in Directory.GetFiles(crashDirectory))
            {
                AddFile(archive, reportPath, "crash_reports/" + Path.GetFileName(reportPath));
            }
        }

        AddText(archive, "telemetry.json", AppTelemetry.SerializeSnapshot());
        // The secrets are removed from the JSON tree, not from the config object, so the caller's
        // config is not altered.
        var configJson = JsonSerializer.SerializeToNode(config)!.AsObject();
        foreach (var key in SecretConfigKeys)
        {
            configJson.Remove(key);
        }

        AddText(archive, "config.json", configJson.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return bundlePath;
    }

    private static void AddFile(ZipArchive archive, string path, string entryName)
    {
        if (!File.Exists(path))
        {
            return;
        }

        // The log may be open for appending, so it is read with sharing rather than locked.
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var entry = archive.CreateEntry(entryName).Open();
        input.CopyTo(entry);
    }

    private static void AddText(ZipArchive archive, string entryName, string text)
    {
        using var writer = new StreamWriter(archive.CreateEntry(entryName).Open());
        writer.Write(text);
    }
}
