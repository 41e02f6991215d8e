/*
 * Process-wide logger whose level and optional file path come from Configure; the four level
 * methods and Exception all go through Write. Write drops messages below the threshold, redacts
 * secret-looking text in the template and arguments, and formats with the invariant culture. It
 * then prefixes a local timestamp, level and source, and under one lock prints the line and
 * appends it to the file. The file is rotated once it reaches two million bytes.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace DalbeVik.Windows.Utils;

public static class AppLogger
{
    /// <summary>
    /// One lock covers the console write, rotation and append, so lines from different threads keep
    /// the same order in both outputs.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Until Configure runs, the threshold is Info and output goes to the console only.
    /// </summary>
    private static AppLogLevel _minLevel = AppLogLevel.Info;
    private static string? _logFilePath;

    public static string? LogFilePath => _logFilePath;

    /// <summary>
    /// The prefix is case-insensitive and needs at least 12 following characters; the whole match
    /// becomes "***".
    /// </summary>
    private static readonly Regex ApiKeyRegex = new(@"(?i)\b(?:sk|rk|pk)-[A-Za-z0-9_-]{12,}\b", RegexOptions.Compiled);
    private static readonly Regex LicenseRegex = new(@"\bOA-[A-Za-z0-9-]{6,}\b", RegexOptions.Compiled);
    /// <summary>
    /// The value runs up to the next whitespace or semicolon and is replaced with "***", while the
    /// variable name is kept.
    /// </summary>
    private static readonly Regex EnvSecretRegex = new(@"(?i)\b(DEEPGRAM_API_KEY|OPENAI_API_KEY|LICENSE_KEY)\s*=\s*([^\s;]+)", RegexOptions.Compiled);
    /// <summary>
    /// The lazy match stops at the first closing quote, so only the licenseKey string value is
    /// replaced and the key and quotes stay.
    /// </summary>
    private static readonly Regex JsonLicenseRegex = new("(?i)(\\\"licenseKey\\\"\\s*:\\s*\\\")(.*?)(\\\")", RegexOptions.Compiled);
    private static readonly Regex BearerRegex = new(@"(?i)\b(Bearer\s+)([A-Za-z0-9._-]+)", RegexOptions.Compiled);

    /// <summary>
    /// Any unrecognized level falls back to Info; for example, "WARN" gives Info, not Warning. The
    /// parent directory is created at once, so the first append does not fail on a missing folder.
    /// </summary>
    public static void Configure(string level, string? logFilePath)
    {
        _minLevel = ParseLevel(level);
        _logFilePath = string.IsNullOrWhiteSpace(logFilePath) ? null : Path.GetFullPath(logFilePath);
        if (!string.IsNullOrWhiteSpace(_logFilePath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath) ?? ".");
        }
    }

    public static void Debug(string source, string message, params object?[] args)
    {
        Write(AppLogLevel.Debug, source, message, args);
    }

    public static void Info(string source, string message, params object?[] args)
    {
        Write(AppLogLevel.Info, source, message, args);
    }

    public static void Warning(string source, string message, params object?[] args)
    {
        Write(AppLogLevel.Warning, source, message, args);
    }

    public static void Error(string source, string message, params object?[] args)
    {
        Write(AppLogLevel.Error, source, message, args);
    }

    /// <summary>
    /// The message goes out at Error with the exception text. The full exception, including the
    /// stack trace, goes out at Debug and so only appears when Debug is enabled.
    /// </summary>
    public static void Exception(string source, string message, Exception ex)
    {
        Write(AppLogLevel.Error, source, $"{message}: {ex.Message}");
        Write(AppLogLevel.Debug, source, ex.ToString());
    }

    private static void Write(AppLogLevel level, string source, string message, params object?[] args)
    {
        // Filtering happens before redaction and formatting, so suppressed messages cost almost
        // nothing.
        if (level < _minLevel)
        {
            return;
        }

        var sanitizedTemplate = RedactSecrets(message);
        var safeArgs = args.Length == 0
            ? Array.Empty<object?>()
            : args.Select(RedactArgument).ToArray();

        string rendered;
        // A template with unbalanced braces or an index beyond the arguments throws
        // FormatException. The template is then logged as is and the arguments are dropped.
        try
        {
            rendered = safeArgs.Length == 0
                ? sanitizedTemplate
                : string.Format(CultureInfo.InvariantCulture, sanitizedTemplate, safeArgs);
        }
        catch (FormatException)
        {
            rendered = sanitizedTemplate;
        }

        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {level.ToString().ToUpperInvariant()} | {source} | {rendered}";

        lock (Sync)
        {
            Console.WriteLine(line);

            if (string.IsNullOrEmpty(_logFilePath))
            {
                return;
            }

            // The size is checked before every append, so the active file is rotated on the first
            // write after it passes the limit.
            RotateIfNeeded(_logFilePath);
            File.AppendAllText(_logFilePath, line + Environment.NewLine);
        }
    }

    private static AppLogLevel ParseLevel(string level)
    {
        return level.Trim().ToUpperInvariant() switch
        {
            "DEBUG" => AppLogLevel.Debug,
            "INFO" => AppLogLevel.Info,
            "WARNING" => AppLogLevel.Warning,
            "ERROR" => AppLogLevel.Error,
            _ => AppLogLevel.Info
        };
    }

    private static void RotateIfNeeded(string logFilePath)
    {
        if (!File.Exists(logFilePath))
        {
            return;
        }

        var info = new FileInfo(logFilePath);
        if (info.Length < 2_000_000)
        {
            return;
        }

        // Shifts run from the highest index down: .2 to .3, .1 to .2, then the live file to .1. At
        // most three old files are kept, and the next append starts a new file.
        for (var index = 3; index >= 1; index--)
        {
            var source = index == 1 ? logFilePath : $"{logFilePath}.{index - 1}";
            var destination = $"{logFilePath}.{index}";

            if (!File.Exists(source))
            {
                continue;
            }

            if (File.Exists(destination))
            {
                File.Delete(destination);
            }

            File.Move(source, destination);
        }
    }

    /// <summary>
    /// Null stays null and renders as empty text in string.Format. Other objects that are not
    /// formattable are turned into strings and redacted.
    /// </summary>
    private static object? RedactArgument(object? value)
    {
        if (value is null)
        {
            return null;
        }

        // Numbers and dates pass through, so the template's format specifiers and the invariant
        // culture still apply to them.
        if (value is IFormattable)
        {
            return value;
        }

        if (value is not string text)
        {
            return RedactSecrets(value.ToString() ?? string.Empty);
        }

        return RedactSecrets(text);
    }

    /// <summary>
    /// Assignment, JSON and bearer values are replaced first, so a license token given as
    /// LICENSE_KEY=... becomes "***" before the partial license mask could run on it.
    /// </summary>
    private static string RedactSecrets(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        var sanitized = EnvSecretRegex.Replace(text, "$1=***");
        sanitized = JsonLicenseRegex.Replace(sanitized, "$1***$3");
        sanitized = BearerRegex.Replace(sanitized, "$1***");
        sanitized = ApiKeyRegex.Replace(sanitized, "***");
        sanitized = LicenseRegex.Replace(sanitized, match => MaskToken(match.Value));

        return sanitized;
    }

    /// <summary>
    /// Tokens of eight characters or fewer are fully hidden. Longer ones keep four characters at
    /// each end: "OA-123456789" becomes "OA-1***6789".
    /// </summary>
    private static string MaskToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length <= 8)
        {
            return "***";
        }

        var prefix = token[..Math.Min(4, token.Length)];
        var suffix = token[^Math.Min(4, token.Length - prefix.Length)..];
        return prefix + "***" + suffix;
    }
}
