/*
 * Loads resume text from a plain text, Markdown or PDF file and tidies it for later use.
 * LoadResumeText uses the given path, or else the first of resume.txt, resume.md and resume.pdf
 * found in the search directory, then reads the file by extension, extracting PDF text page by
 * page with PdfPig. The text passes through NormalizeText, and TrimText caps its length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DalbeVik.Windows.Utils;

public static class ResumeParser
{
    private static readonly string[] DefaultCandidates =
    {
        "resume.txt",
        "resume.md",
        "resume.pdf",
    };

    public static (string Text, string? ResolvedPath) LoadResumeText(string? resumePath = null, string searchDir = ".")
    {
        var candidatePath = resumePath;
        if (string.IsNullOrWhiteSpace(candidatePath))
        {
            foreach (var fileName in DefaultCandidates)
            {
                var candidate = Path.Combine(searchDir, fileName);
                if (File.Exists(candidate))
                {
                    candidatePath = candidate;
                    break;
                }
            }
        }

        // No path and no default file means no resume: empty text and a null path, not an error.
        if (string.IsNullOrWhiteSpace(candidatePath))
        {
            return (string.Empty, null);
        }

        var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(candidatePath));
        if (!File.Exists(fullPath))
        {
            // A path that is set but does not exist throws, unlike the no-resume case above.
            throw new FileNotFoundException($"Resume file not found: {fullPath}");
        }

        // The extension match ignores case, so "CV.PDF" is read as a PDF; any other extension
        // throws.
        var extension = Path.GetExtension(fullPath).ToLowerInvariant();
        return extension switch
        {
            ".pdf" => (NormalizeText(ReadPdf(fullPath)), fullPath),
            ".txt" or ".md" => (NormalizeText(File.ReadAllText(fullPath)), fullPath),
            _ => throw new InvalidOperationException($"Unsupported resume format: {extension}. Use .txt, .md, or .pdf"),
        };
    }

    public static string TrimResumeText(string text, int maxChars = 12000)
    {
        return TrimText(text, maxChars);
    }

    public static string NormalizeText(string text)
    {
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        // CRLF becomes LF and trailing spaces on each line are dropped; leading indentation is
        // kept.
        var lines = normalized.Split('\n').Select(line => line.TrimEnd());
        return string.Join('\n', lines).Trim();
    }

    public static string TrimText(string text, int maxChars)
    {
        if (maxChars <= 0)
        {
            throw new ArgumentException("maxChars must be > 0");
        }

        var cleaned = NormalizeText(text);
        if (cleaned.Length <= maxChars)
        {
            return cleaned;
        }

        // Very small limits cut the text with no ellipsis.
        if (maxChars <= 3)
        {
            return cleaned[..maxChars];
        }

        // Example: maxChars 10 on "abcdefghijkl" keeps "abcdefg" plus "...", 10 characters in all;
        // trimming trailing spaces can make the result shorter.
        return cleaned[..(maxChars - 3)].TrimEnd() + "...";
    }

    private static string ReadPdf(string path)
    {
        using var document = PdfDocument.Open(path);
        var pages = new List<string>();
        foreach (Page page in document.GetPages())
        {
            pages.Add(page.Text);
        }
        return string.Join(Environment.NewLine, pages);
    }
}
