/*
 * Covers loading the resume and the job description. Plain text and markdown are read directly,
 * PDF goes through PdfPig and DOCX through the Open XML SDK. Each test builds its inputs in a temp
 * directory made per class instance, and xUnit creates a new instance for each test. Trimming is
 * covered too, as is the refusal of missing files, unknown extensions and non-web URLs.
 */
using DalbeVik.Windows.Utils;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace DalbeVik.Windows.Tests;

public sealed class ResumeAndJobTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dalbevik-docs-").FullName;

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void LoadResumeText_ReadsTheGivenOrFirstDefaultFile()
    {
        // With no path and no default file in the directory, the result is empty text with a null
        // source.
        Assert.Equal((string.Empty, null), ResumeParser.LoadResumeText(null, _dir));

        Write("resume.md", "# From markdown");
        // Both default files exist and the .txt one is chosen, so the default names are tried in a
        // fixed order. The read normalises CRLF, trims trailing spaces from each line, keeps the
        // blank line and drops the final newline.
        var txt = Write("resume.txt", "Senior engineer   \r\n\r\nKafka, Go  \n");

        Assert.Equal(("Senior engineer\n\nKafka, Go", txt), ResumeParser.LoadResumeText(null, _dir));
        Assert.Equal("# From markdown", ResumeParser.LoadResumeText(Path.Combine(_dir, "resume.md")).Text);
    }

    [Fact]
    public void LoadResumeText_ReadsPdfText()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // A single line of text on one page, so extraction should give exactly that string.
        builder.AddPage(PageSize.A4).AddText("Led the payments team", 12, new PdfPoint(40, 700), font);
        var path = Path.Combine(_dir, "resume.pdf");
        File.WriteAllBytes(path, builder.Build());

        Assert.Equal("Led the payments team", ResumeParser.LoadResumeText(path).Text);
    }

    [Fact]
    public void LoadResumeText_RefusesMissingFilesAndOtherFormats()
    {
        Assert.Throws<FileNotFoundException>(() => ResumeParser.LoadResumeText(Path.Combine(_dir, "gone.txt")));
        var error = Assert.Throws<InvalidOperationException>(() => ResumeParser.LoadResumeText(Write("resume.rtf", "x")));
        Assert.Equal("Unsupported resume format: .rtf. Use .txt, .md, or .pdf", error.Message);
    }

    [Theory]
    [InlineData("abcdefghijkl", 10, "abcdefg...")]
    [InlineData("abcdef   ghijkl", 10, "abcdef...")]
    [InlineData("abcdefghijkl", 3, "abc")]
    [InlineData("  short  ", 10, "short")]
    public void TrimText_CutsWithAnEllipsisWithinTheLimit(string text, int maxChars, string expected)
    {
        Assert.Equal(expected, ResumeParser.TrimText(text, maxChars));
        Assert.Throws<ArgumentException>(() => ResumeParser.TrimText(text, 0));
    }

    [Fact]
    public void LoadJobDescriptionText_ReadsTextAndDocxFiles()
    {
        var txt = Write("job.txt", "Platform engineer\nRust or Go");
        var docx = Path.Combine(_dir, "job.docx");
        using (var document = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new Run(new Text("Own the billing API"))),
                new Paragraph(new Run(new Text("  "))),
                new Paragraph(new Run(new Text("On-call one week a month")))));
        }

        // The whitespace-only paragraph is dropped, and the remaining paragraphs are joined with
        // "\n".
        Assert.Equal("Own the billing API\nOn-call one week a month", JobDescriptionLoader.LoadJobDescriptionFile(docx).Text);
        var (text, sources) = JobDescriptionLoader.LoadJobDescriptionText(txt);
        Assert.Equal("Platform engineer\nRust or Go", text);
        Assert.Equal(new[] { txt }, sources);
        Assert.Throws<InvalidOperationException>(() => JobDescriptionLoader.LoadJobDescriptionFile(Write("job.html", "<p>x</p>")));
        // A file-scheme URL is refused before any fetch is tried.
        Assert.Throws<ArgumentException>(() => JobDescriptionLoader.LoadJobDescriptionFromUrl("file:///etc/passwd"));
    }
}
