/*
 * Reads and writes simple KEY=VALUE text files. Load builds a case-insensitive dictionary and
 * skips blank lines, lines starting with '#', and lines with no key before '='. Upsert rewrites
 * matching key lines in place, appends keys that were not found, and leaves every other line,
 * including comments, where it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalbeVik.Windows.Utils;

public static class EnvFile
{
    public static Dictionary<string, string> Load(string path = ".env")
    {
        // Keys are compared ignoring case, so "api_key" and "API_KEY" share one entry, and the
        // later line in the file wins.
        var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing file yields an empty dictionary rather than an exception.
        if (!File.Exists(path))
        {
            return results;
        }

        foreach (var rawLine in File.ReadAllLines(path))
        {
            var line = rawLine.Trim();
            // Only whole-line comments are recognised. A '#' after a value stays part of that
            // value.
            if (string.IsNullOrEmpty(line) || line.StartsWith('#'))
            {
                continue;
            }

            // The split is at the first '=', so a value may itself contain '=': "A=b=c" gives key
            // "A" and value "b=c". An index of 0 (line starts with '=') or -1 (no '=') skips the
            // line.
            var separatorIndex = line.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = line[..separatorIndex].Trim();
            var value = line[(separatorIndex + 1)..].Trim();
            // Exactly one pair of surrounding double quotes is removed, with no escape handling.
            // "\"abc\"" becomes abc, while single quotes and a lone '"' are kept.
            if (value.Length >= 2 && value.StartsWith('"') && value.EndsWith('"'))
            {
                value = value[1..^1];
            }

            if (key.Length > 0)
            {
                results[key] = value;
            }
        }

        return results;
    }

    public static void Upsert(string path, IReadOnlyDictionary<string, string> values)
    {
        // With no existing file the list starts empty and WriteAllLines creates the file.
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        // Records the keys already rewritten in place, so the loop below appends only keys that
        // had no line in the file.
        var updated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#'))
            {
                continue;
            }

            // Comment and blank detection uses the trimmed line, but the key is cut from the raw
            // line and then trimmed.
            var separatorIndex = line.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = line[..separatorIndex].Trim();
            // The lookup uses the comparer of the supplied dictionary. The line is rewritten with
            // the file's key spelling and the new value as given. Original spacing and quotes are
            // lost, and every duplicate line for the key is rewritten.
            if (values.TryGetValue(key, out var value))
            {
                lines[index] = $"{key}={value}";
                updated.Add(key);
            }
        }

        // New keys are appended in the enumeration order of values.
        foreach (var pair in values)
        {
            if (!updated.Contains(pair.Key))
            {
                lines.Add($"{pair.Key}={pair.Value}");
            }
        }

        File.WriteAllLines(path, lines);
    }
}
