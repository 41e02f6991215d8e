/*
 * Cleans up speech transcript text and decides whether it forms a question worth submitting.
 * Normalizing collapses whitespace. Canonicalizing also lowercases and replaces everything but
 * ASCII letters, digits and whitespace with spaces, so comparisons ignore punctuation and case.
 * BuildQuestionFromFragments joins fragments after dropping consecutive duplicates and collapsing
 * a repeated leading cycle, and ShouldSubmitQuestion enforces a minimum word count and rejects a
 * repeat of the last question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalbeVik.Windows.Utils;

public static class QuestionUtils
{
    private static readonly HashSet<string> QuestionStarters = new(StringComparer.OrdinalIgnoreCase)
    {
        "what",
        "why",
        "how",
        "when",
        "where",
        "who",
        "which",
        "can",
        "could",
        "would",
        "should",
        "do",
        "does",
        "did",
        "is",
        "are",
        "was",
        "were",
    };

    private static readonly string[] QuestionPrefixes =
    {
        "tell me about",
        "walk me through",
        "describe",
        "explain",
        "give me",
    };

    public static string NormalizeTranscript(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        return Regex.Replace(text, "\\s+", " ").Trim();
    }

    public static string CanonicalizeQuestion(string? text)
    {
        var normalized = NormalizeTranscript(text).ToLowerInvariant();
        // Example: "What's your role?" becomes "what s your role"; accented and other non-ASCII
        // letters are replaced by spaces too.
        normalized = Regex.Replace(normalized, "[^a-z0-9\\s]", " ");
        return NormalizeTranscript(normalized);
    }

    public static bool LooksLikeQuestion(string? text)
    {
        var normalized = NormalizeTranscript(text);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        var lowered = normalized.ToLowerInvariant();
        // A trailing question mark is enough, whatever the wording.
        if (lowered.EndsWith('?'))
        {
            return true;
        }

        // Prefixes match the raw start of the text, so "explained" also counts as starting with
        // "explain".
        if (QuestionPrefixes.Any(prefix => lowered.StartsWith(prefix, StringComparison.Ordinal)))
        {
            return true;
        }

        // The first word keeps its punctuation, so "what's up" gives "what's", which is not in the
        // starter set.
        var firstWordAndRest = lowered.Split(' ', 2, StringSplitOptions.None);
        var firstWord = firstWordAndRest.Length > 0 ? firstWordAndRest[0] : lowered;
        return QuestionStarters.Contains(firstWord);
    }

    public static string BuildQuestionFromFragments(IReadOnlyList<string> fragments)
    {
        var deduped = new List<string>();
        string? previousCanonical = null;

        foreach (var raw in fragments)
        {
            var normalized = NormalizeTranscript(raw);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            var canonical = CanonicalizeQuestion(normalized);
            // A fragment of only punctuation, such as "...", canonicalizes to empty, so its
            // lowercased text is compared instead.
            if (string.IsNullOrWhiteSpace(canonical))
            {
                canonical = normalized.ToLowerInvariant();
            }

            // Only adjacent repeats are dropped: "how are you" followed by "How are you?" keeps
            // one, but A, B, A keeps all three.
            if (!string.IsNullOrWhiteSpace(previousCanonical) && canonical == previousCanonical)
            {
                continue;
            }

            deduped.Add(normalized);
            previousCanonical = canonical;
        }

        deduped = CollapseRepeatingFragmentCycle(deduped);
        return NormalizeTranscript(string.Join(' ', deduped));
    }

    public static bool ShouldSubmitQuestion(string? question, int minWords, string? lastQuestion)
    {
        var normalized = NormalizeTranscript(question);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Words are counted after whitespace is collapsed.
        if (words.Length < minWords)
        {
            return false;
        }

        // Repeats are judged on canonical form, so "Why Rust?" right after "why rust" is not
        // submitted.
        if (!string.IsNullOrWhiteSpace(lastQuestion) &&
            CanonicalizeQuestion(normalized) == CanonicalizeQuestion(lastQuestion))
        {
            return false;
        }

        return true;
    }

    private static List<string> CollapseRepeatingFragmentCycle(List<string> fragments)
    {
        // Lists with fewer than four fragments are returned unchanged.
        if (fragments.Count < 4)
        {
            return fragments;
        }

        var canonical = fragments
            .Select(fragment =>
            {
                var value = CanonicalizeQuestion(fragment);
                return string.IsNullOrWhiteSpace(value) ? fragment.ToLowerInvariant() : value;
            })
            .ToArray();

        // Cycle sizes from 1 up to 4, and no more than half the list, are tried smallest first,
        // and only from the start of the list.
        var maxCycle = Math.Min(4, canonical.Length / 2);
        for (var cycleSize = 1; cycleSize <= maxCycle; cycleSize++)
        {
            var pattern = canonical.Take(cycleSize).ToArray();
            var offset = 0;
            while (offset + cycleSize <= canonical.Length && IsPatternMatch(canonical, offset, pattern))
            {
                offset += cycleSize;
            }

            // Example: A, B, A, B, C fails size 1 (offset stops at 1), while size 2 matches twice
            // and reaches offset 4, so the result is A, B, C.
            if (offset >= cycleSize * 2)
            {
                var collapsed = new List<string>();
                collapsed.AddRange(fragments.Take(cycleSize));
                collapsed.AddRange(fragments.Skip(offset));
                return collapsed;
            }
        }

        return fragments;
    }

    private static bool IsPatternMatch(string[] values, int offset, string[] pattern)
    {
        for (var i = 0; i < pattern.Length; i++)
        {
            if (!string.Equals(values[offset + i], pattern[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }
}
