/*
 * Collects job-description text from a local file, a web URL or both, and returns it with the
 * sources that supplied text. Files are read by extension. URLs are downloaded with a timeout and
 * read by content type or path suffix, falling back to HTML stripping or plain text. PDFs are read
 * page by page with PdfPig. Local .docx files are read as body paragraphs with the Open XML SDK,
 * and downloaded ones by stripping tags from the package XML. Every path passes the text through
 * ResumeParser.NormalizeText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DalbeVik.Windows.Utils;

/// <summary>
/// Job description loading from files and URLs.
/// </summary>
public static class JobDescriptionLoader
{
    /// <summary>
    /// Holds the four extensions that LoadJobDescriptionFile's switch accepts, compared without
    /// regard to case.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".txt",
        ".md",
        ".pdf",
        ".docx",
    };

    /// <summary>
    /// The file is read before the URL, and the two texts are joined with a blank line. A source is
    /// listed only if it produced non-blank text. With neither input, the result is the normalized
    /// empty string and an empty list. Exceptions from either loader propagate to the caller.
    /// </summary>
    public static (string Text, List<string> LoadedSources) LoadJobDescriptionText(
        string? jobDescriptionPath = null,
        string? jobDescriptionUrl = null)
    {
        var chunks = new List<string>();
        var sources = new List<string>();

        if (!string.IsNullOrWhiteSpace(jobDescriptionPath))
        {
            var (fileText, sourceLabel) = LoadJobDescriptionFile(jobDescriptionPath);
            if (!string.IsNullOrWhiteSpace(fileText))
            {
                chunks.Add(fileText);
                sources.Add(sourceLabel);
            }
        }

        if (!string.IsNullOrWhiteSpace(jobDescriptionUrl))
        {
            var urlText = LoadJobDescriptionFromUrl(jobDescriptionUrl);
            if (!string.IsNullOrWhiteSpace(urlText))
            {
                chunks.Add(urlText);
                sources.Add(jobDescriptionUrl);
            }
        }

        return (NormalizeText(string.Join("\n\n", chunks)), sources);
    }

    public static (string Text, string SourceLabel) LoadJobDescriptionFile(string jobDescriptionPath)
    {
        // Environment variables are expanded first, for example "%USERPROFILE%\jd.pdf", and
        // relative paths resolve against the current directory. The error message shows the
        // resolved path.
        var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(jobDescriptionPath));
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"Job description file not found: {fullPath}");
        }

        // Lowercasing lets ".PDF" match. Any other extension, including none, throws
        // InvalidOperationException.
        var extension = Path.GetExtension(fullPath).ToLowerInvariant();
        return extension switch
        {
            ".pdf" => (ReadPdf(fullPath), fullPath),
            ".txt" or ".md" => (NormalizeText(File.ReadAllText(fullPath)), fullPath),
            ".docx" => (ReadDocx(fullPath), fullPath),
            _ => throw new InvalidOperationException(
                $"Unsupported job description format: {extension}. Use .txt, .md, .pdf, or .docx"),
        };
    }

    public static string LoadJobDescriptionFromUrl(string url, int timeoutSeconds = 8, int maxBytes = 4_000_000)
    {
        // Only absolute http or https URIs pass. Uri reports the scheme in lowercase, so "HTTPS"
        // is accepted as well.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new ArgumentException("Job description URL must start with http:// or https://");
        }

        // The handler and client are created and disposed on each call. Gzip and deflate bodies
        // are decompressed transparently.
        using var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };
        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(timeoutSeconds),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DalbeVikWindows/1.0");

        // Blocks the caller synchronously. EnsureSuccessStatusCode throws for any non-2xx status.
        using var response = client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();

        var contentType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? string.Empty;
        var payload = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // The limit is compared with the whole decompressed body already held in memory: a
        // 4_000_001-byte body throws.
        if (payload.Length > maxBytes)
        {
            throw new InvalidOperationException("Job description URL response is too large.");
        }

        // Either signal is enough. AbsolutePath excludes the query string, so a path ending in
        // .pdf followed by a query still counts. PDF is checked before DOCX.
        if (contentType.Contains("pdf", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return ReadPdf(payload);
        }

        if (contentType.Contains("wordprocessingml", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
        {
            return ReadDocx(payload);
        }

        // The bytes are decoded as UTF-8 whatever charset the response declares.
        var text = System.Text.Encoding.UTF8.GetString(payload);
        return LooksLikeHtml(contentType, text)
            ? ExtractTextFromHtml(text)
            : NormalizeText(text);
    }

    /// <summary>
    /// Delegates to ResumeParser.TrimText with a default limit of 12,000 characters.
    /// </summary>
    public static string TrimJobDescriptionText(string text, int maxChars = 12_000) =>
        ResumeParser.TrimText(text, maxChars);

    private static string ReadPdf(string path)
    {
        using var document = PdfDocument.Open(path);
        // Pages are joined with newlines in document order.
        var pages = document.GetPages().Select(page => page.Text).ToArray();
        return NormalizeText(string.Join(Environment.NewLine, pages));
    }

    private static string ReadPdf(byte[] payload)
    {
        using var stream = new MemoryStream(payload);
        using var document = PdfDocument.Open(stream);
        var pages = document.GetPages().Select(page => page.Text).ToArray();
        return NormalizeText(string.Join(Environment.NewLine, pages));
    }

    private static string ReadDocx(string path)
    {
        // Opened read-only. Elements<Paragraph> returns direct children of the body only, so
        // paragraphs nested in tables are not read, and blank paragraphs are dropped.
        using var document = WordprocessingDocument.Open(path, false);
        var body = document.MainDocumentPart?.Document?.Body;
        if (body is null)
        {
            return string.Empty;
        }

        var paragraphs = body.Elements<Paragraph>()
            .Select(p => p.InnerText?.Trim())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Cast<string>();
        return NormalizeText(string.Join(Environment.NewLine, paragraphs));
    }

    private static string ReadDocx(byte[] payload)
    {
        using var stream = new MemoryStream(payload);
        // A .docx is a zip package. Only its main document part is read, and its absence throws.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        var entry = archive.GetEntry("word/document.xml")
            ?? throw new InvalidOperationException("Invalid .docx file: missing word/document.xml");
        using var entryStream = entry.Open();
        using var reader = new StreamReader(entryStream);
        var xml = reader.ReadToEnd();
        // Paragraph ends become line breaks and other tags vanish, so a word split across runs
        // stays whole.
        var text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(xml, "</w:p>", "\n"), "<[^>]+>", string.Empty));
        // Unlike the file reader, this path keeps paragraphs inside tables, since every </w:p>
        // becomes a line break whatever its nesting.
        return NormalizeText(text);
    }

    /// <summary>
    /// A content type containing "html" decides the case directly. Otherwise the body is sniffed
    /// for a leading "&lt;!doctype html" or "&lt;html", ignoring leading whitespace and case.
    /// </summary>
    private static bool LooksLikeHtml(string contentType, string text)
    {
        if (contentType.Contains("html", StringComparison.OrdinalIgnoreCase) ||
            contentType.Contains("xhtml", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var prefix = text.TrimStart().ToLowerInvariant();
        return prefix.StartsWith("<!doctype html", StringComparison.Ordinal) || prefix.StartsWith("<html", StringComparison.Ordinal);
    }

    private static string ExtractTextFromHtml(string html)
    {
        // Script and style blocks are removed with their contents before the generic tag strip,
        // which would otherwise keep their code as text. The lazy match ends each block at its
        // first closing tag.
        var noScripts = Regex.Replace(html, "<script[\\s\\S]*?</script>", " ", RegexOptions.IgnoreCase);
        var noStyles = Regex.Replace(noScripts, "<style[\\s\\S]*?</style>", " ", RegexOptions.IgnoreCase);
        // Tags are replaced with a space so that adjacent cells such as "<td>a</td><td>b</td>"
        // stay separate words. Entities are decoded only afterwards, so an encoded "&lt;" is not
        // mistaken for a tag.
        var stripped = Regex.Replace(noStyles, "<[^>]+>", " ");
        return NormalizeText(WebUtility.HtmlDecode(stripped));
    }

    /// <summary>
    /// Sends every reader's output through the same ResumeParser normalization used for resumes.
    /// </summary>
    private static string NormalizeText(string text) => ResumeParser.NormalizeText(text);
}
