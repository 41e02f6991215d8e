/*
 * Builds the two chat messages (system, then user) for a live interview question. The question is
 * sorted into behavioral, technical or general by substring cues. The resume and job-description
 * lines that share keywords with the question are picked out, and format rules chosen from the
 * question style and the normalized answer style are added. Context lines are scored by keyword
 * overlap plus small bonuses, the best are put back in document order, and the set is cut to a
 * character budget. Every member is static and reads only fixed tables, so calls need no order.
 */
using DalbeVik.Windows.Utils;
using System.Text.RegularExpressions;

namespace DalbeVik.Windows.Services.Brain;

public static class InterviewPromptBuilder
{
    public const string DefaultSystemPrompt = "You are a real-time interview assistant helping the candidate answer clearly and credibly. Use interview best practices: answer directly, stay concise, and structure reasoning. Ground every claim in provided resume evidence. When target role/job context is provided, align the answer to that role. If evidence is missing, say that explicitly and provide an honest fallback phrasing. If the interviewer asks multiple parts, answer all parts in one cohesive response.";
    /// <summary>
    /// Tokens are lowercased before this ordinal lookup, so entries must stay lowercase.
    /// </summary>
    private static readonly HashSet<string> Stopwords = new(StringComparer.Ordinal)
    {
        "a", "an", "and", "are", "as", "at", "be", "by", "for", "from", "how", "i", "in", "is", "it", "me", "my", "of", "on", "or", "our", "that", "the", "their", "them", "to", "was", "we", "what", "when", "where", "which", "who", "why", "with", "you", "your"
    };
    /// <summary>
    /// Matched as substrings of the lowercased line, so "experiences" also counts and adds 0.5 even
    /// when the line shares no keyword with the question.
    /// </summary>
    private static readonly HashSet<string> SectionHints = new(StringComparer.Ordinal)
    {
        "experience", "project", "projects", "skills", "summary", "education", "certification", "achievements"
    };
    /// <summary>
    /// Counted as plain substrings, so "conflicts" or "challenges" each score one hit per cue.
    /// </summary>
    private static readonly string[] BehavioralCues =
    [
        "tell me about a time", "walk me through", "describe a time", "how did you handle", "conflict", "challenge", "mistake", "failure", "stakeholder", "leadership", "difficult"
    ];
    /// <summary>
    /// Any one of these phrases decides "behavioral" outright, before the cue counts are compared.
    /// </summary>
    private static readonly string[] BehavioralPhraseCues =
    [
        "tell me about a time", "describe a time", "walk me through a time"
    ];
    /// <summary>
    /// Substring matching makes "scal" hit "scale", "scaling" and "scalability", and short cues can
    /// also hit inside longer words.
    /// </summary>
    private static readonly string[] TechnicalCues =
    [
        "system design", "architecture", "scal", "latency", "throughput", "tradeoff", "reliability", "observability", "api", "database", "distributed", "incident", "performance"
    ];

    /// <summary>
    /// Ties, including zero against zero, give "general". Example: "How did you handle a database
    /// incident?" scores behavioral 1 ("how did you handle") against technical 2 ("database",
    /// "incident") and so returns "technical".
    /// </summary>
    public static string ClassifyQuestionStyle(string question)
    {
        var lowered = question.ToLowerInvariant();
        if (BehavioralPhraseCues.Any(cue => lowered.Contains(cue, StringComparison.Ordinal)))
        {
            return "behavioral";
        }

        var behavioralScore = BehavioralCues.Count(cue => lowered.Contains(cue, StringComparison.Ordinal));
        var technicalScore = TechnicalCues.Count(cue => lowered.Contains(cue, StringComparison.Ordinal));
        if (behavioralScore > technicalScore && behavioralScore > 0)
        {
            return "behavioral";
        }

        if (technicalScore > behavioralScore && technicalScore > 0)
        {
            return "technical";
        }

        return "general";
    }

    /// <summary>
    /// BuildStyleSpecificRules knows only "concise" and "deep_technical"; any other result gets the
    /// middle rule set.
    /// </summary>
    public static string NormalizeAnswerStyle(string? style)
    {
        return AppConfigLoader.NormalizeAnswerStyle(style);
    }

    /// <summary>
    /// Resume text gets a larger budget than job text (3500 chars and 24 lines against 2800 and
    /// 20).
    /// </summary>
    public static string ExtractRelevantResumeContext(string question, string resumeText, int maxChars = 3500, int maxLines = 24)
    {
        return ExtractRelevantContext(question, resumeText, maxChars, maxLines, "[No resume context provided]");
    }

    public static string ExtractRelevantJobContext(string question, string jobText, int maxChars = 2800, int maxLines = 20)
    {
        return ExtractRelevantContext(question, jobText, maxChars, maxLines, "[No job description context provided]");
    }

    /// <summary>
    /// Returns role/content pairs with the system message first; the system prompt is taken as
    /// given and only trimmed. The question must be non-null, since it is trimmed here and
    /// lowercased in the helpers.
    /// </summary>
    public static List<Dictionary<string, string>> BuildMessages(string question, string resumeText, string jobDescriptionText, string systemPrompt, string answerStyle)
    {
        var focusedResume = ExtractRelevantResumeContext(question, resumeText);
        var focusedJob = ExtractRelevantJobContext(question, jobDescriptionText);
        var normalizedStyle = NormalizeAnswerStyle(answerStyle);
        var questionStyle = ClassifyQuestionStyle(question);
        var formatGuidance = BuildAnswerFormatGuidance(questionStyle, normalizedStyle);

        // The format guidance always ends in a newline, so the mandatory rules follow after a
        // blank line.
        var userPrompt = "Interview question:\n"
                         + question.Trim()
                         + "\n\nQuestion style hint:\n"
                         + questionStyle
                         + "\n\nAnswer style setting:\n"
                         + normalizedStyle
                         + "\n\nRelevant resume evidence:\n"
                         + focusedResume
                         + "\n\nTarget job description context:\n"
                         + focusedJob
                         + "\n\nAnswer format:\n"
                         + formatGuidance
                         + "\nMandatory formatting rules:\n"
                         + "- Output bullets only. Never output paragraphs.\n"
                         + "- Start every bullet with '- **Keyword:** '.\n"
                         + "- One idea per bullet; keep each bullet short and skimmable.\n"
                         + "- Use plain text only; no markdown headings or code blocks.\n";

        return [
            new Dictionary<string, string> { ["role"] = "system", ["content"] = systemPrompt.Trim() },
            new Dictionary<string, string> { ["role"] = "user", ["content"] = userPrompt }
        ];
    }

    /// <summary>
    /// A null contextText throws at the Trim call; only empty or whitespace text yields
    /// emptyMessage.
    /// </summary>
    private static string ExtractRelevantContext(string question, string contextText, int maxChars, int maxLines, string emptyMessage)
    {
        var normalized = contextText.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return emptyMessage;
        }

        // Leading and trailing hyphens, spaces, tabs and bullet glyphs are stripped so each line
        // can be re-bulleted with "- " below without doubling the marker.
        var lines = normalized
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Select(line => line.Trim().Trim('-', ' ', '\t', '•'))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();
        // Reached when every non-blank line held only bullet marks, for example "- •".
        if (lines.Count == 0)
        {
            return emptyMessage;
        }

        var keywords = TokenizeKeywords(question);
        var scored = new List<(double Score, int Index, string Text)>();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var lowered = line.ToLowerInvariant();
            var lineTokens = TokenizeKeywords(lowered);
            // Each shared keyword is worth 4, far above the largest bonus total of 0.8, so any
            // overlap outranks every heading-only line. Example: question "Tell me about
            // Kubernetes scaling" and line "Led Kubernetes migration:" share "kubernetes", giving
            // 4 + 0.3 = 4.3.
            var score = keywords.Intersect(lineTokens).Count() * 4d;
            if (SectionHints.Any(hint => lowered.Contains(hint, StringComparison.Ordinal)))
            {
                score += 0.5;
            }

            if (line.EndsWith(':'))
            {
                score += 0.3;
            }

            scored.Add((score, i, line));
        }

        // Take runs before Where, so the top maxLines are chosen first and zero scores are then
        // dropped, which can leave fewer than maxLines. Equal scores keep the earlier line.
        var selectedIndices = scored
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Index)
            .Take(maxLines)
            .Where(item => item.Score > 0)
            .Select(item => item.Index)
            .ToHashSet();

        // With no overlap and no bonus anywhere, the opening lines are used instead of returning
        // nothing.
        if (selectedIndices.Count == 0)
        {
            for (var i = 0; i < Math.Min(maxLines, lines.Count); i++)
            {
                selectedIndices.Add(i);
            }
        }

        // Selection was by score; sorting the indices puts the lines back in their source order.
        var selectedLines = selectedIndices
            .OrderBy(i => i)
            .Select(i => lines[i])
            .ToList();

        var outputLines = new List<string>();
        var charCount = 0;
        // The budget counts the "- " prefix and one newline before each line after the first.
        // Example, maxChars 20: "- abc" makes 5, "- defghij" makes 15, and "- 12345" would make
        // 23, so the loop stops there. A later shorter line is never tried.
        foreach (var line in selectedLines)
        {
            var bulletLine = "- " + line;
            var nextCount = charCount + bulletLine.Length + (outputLines.Count > 0 ? 1 : 0);
            if (nextCount > maxChars)
            {
                break;
            }

            outputLines.Add(bulletLine);
            charCount = nextCount;
        }

        if (outputLines.Count == 0)
        {
            // Only reached when even the first selected line exceeds maxChars; that line is then
            // cut so "- " plus the text fits, keeping at least one character when maxChars is 2 or
            // less.
            var first = selectedLines[0];
            if (first.Length > maxChars - 2)
            {
                first = first.Substring(0, Math.Max(1, maxChars - 2));
            }

            return "- " + first;
        }

        if (outputLines.Count < selectedLines.Count)
        {
            // The marker is appended after the budget check, so the result can run past maxChars
            // by its length. Its wording fits resume and job-ad context alike.
            outputLines.Add("- [Additional details omitted for brevity]");
        }

        return string.Join('\n', outputLines);
    }

    /// <summary>
    /// Tokens are runs of letters, digits, '+', '#', '.', '_' and '-', with '.', '_' and '-'
    /// trimmed from the ends. Example: "C# and .NET." gives "c#" and "net", and "and" is dropped as
    /// a stopword; one-character tokens are dropped too.
    /// </summary>
    private static HashSet<string> TokenizeKeywords(string text)
    {
        return Regex.Matches(text.ToLowerInvariant(), "[a-zA-Z0-9+#._-]+")
            .Select(match => match.Value.Trim('.', '_', '-'))
            .Where(token => token.Length >= 2)
            .Where(token => !Stopwords.Contains(token))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// The flow lines for the question style come first, then the length and bullet rules for the
    /// answer style.
    /// </summary>
    private static string BuildAnswerFormatGuidance(string questionStyle, string answerStyle)
    {
        var styleRules = BuildStyleSpecificRules(answerStyle);
        return questionStyle switch
        {
            "behavioral" =>
                "- Use mini-STAR flow: Situation/Task -> Action -> Result -> Relevance\n"
                + "- Emphasize ownership with first-person language (I led, I decided, I improved)\n"
                + "- Include one measurable outcome when possible\n"
                + styleRules,
            "technical" =>
                "- Use flow: Approach -> Trade-offs -> Validation -> Risk/Next step\n"
                + "- Mention one practical metric, signal, or tool if available in resume evidence\n"
                + styleRules,
            _ =>
                "- Start with a direct answer, then supporting evidence, then a short example\n"
                + styleRules
        };
    }

    /// <summary>
    /// Only the bullet count and word limit change between styles, plus a risk line for
    /// deep_technical.
    /// </summary>
    private static string BuildStyleSpecificRules(string answerStyle)
    {
        var rules = answerStyle switch
        {
            "concise" =>
                "- Answer all parts of the interviewer question in one response\n"
                + "- Use 2 to 4 concise bullets\n"
                + "- Keep total response under 90 words\n"
                + "- Include one concrete detail grounded in resume evidence\n",
            "deep_technical" =>
                "- Answer all parts of the interviewer question in one response\n"
                + "- Use 5 to 8 concise bullets\n"
                + "- Keep total response under 170 words\n"
                + "- Include one concrete detail grounded in resume evidence\n"
                + "- Include one risk, limitation, or next-step note\n",
            _ =>
                "- Answer all parts of the interviewer question in one response\n"
                + "- Use 4 to 6 concise bullets\n"
                + "- Keep total response under 130 words\n"
                + "- Include one concrete detail grounded in resume evidence\n"
        };

        // Appended to every style, so the guidance asks for the same bullet format as the
        // mandatory rules in the user prompt.
        return rules + "- Make every bullet follow the format '**Keyword:** message'\n";
    }
}
