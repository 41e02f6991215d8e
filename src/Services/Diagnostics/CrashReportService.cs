using System.Text;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Services.Diagnostics;

public static class CrashReportService
{
    /// <summary>
    /// Reports go to crash_reports beside the log file, or beside the default log file when none
    /// is configured.
    /// </summary>
    public static string ResolveReportDirectory(string? logFilePath)
    {
        var logPath = Path.GetFullPath(string.IsNullOrWhiteSpace(logFilePath) ? AppConfigLoader.DefaultLogFile : logFilePath);
        return Path.Combine(Path.GetDirectoryName(logPath) ?? ".", "crash_reports");
    }

    /// <summary>
    /// Called from the global exception handlers, so it never throws; an empty string means the
    /// report could not be written.
    /// </summary>
    public static string WriteReport(string source, Exception exception, bool isTerminating = false)
    {
        try
        {
            var directory = ResolveReportDirectory(AppLogger.LogFilePath);
            Directory.CreateDirectory(directory);
            var now = DateTime.UtcNow;
            var path = Path.Combine(directory, $"crash_{now:yyyyMMdd_HHmmss_fff}_{source}.txt");

            var report = new StringBuilder()
                .AppendLine($"Time (UTC): {now:O}")
                .AppendLine($"Source: {source}")
                .AppendLine($"Terminating: {isTerminating}")
                .AppendLine()
                .AppendLine(exception.ToString())
                .AppendLine()
                .AppendLine("Telemetry:")
                .AppendLine(AppTelemetry.SerializeSnapshot());
            File.WriteAllText(path, report.ToString());
            return path;
        }
        catch
        {
            return string.Empty;
        }
    }
}
