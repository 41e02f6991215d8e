/*
 * Persists app settings as a flat JSON object in a file, with keys matched case-insensitively.
 * Load parses the file, turns each JSON value into a plain .NET value and decrypts the sensitive
 * keys. Save and Update trim values and drop empty ones, encrypt the sensitive keys with Windows
 * DPAPI for the current user under a versioned prefix, and write indented JSON. Update merges new
 * values into what Load returns, so it relies on the encrypt step undoing cleanly what the decrypt
 * step produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalbeVik.Windows.Utils;

public static class LocalSettingsStore
{
    public const string DefaultSettingsFile = ".dalbevik_settings.json";
    /// <summary>
    /// Marks a string as already encrypted; prefixed values are stored as they are, and values
    /// without the prefix are read back as plaintext.
    /// </summary>
    private const string ProtectedPrefix = "dpapi:v1:";

    /// <summary>
    /// Only these keys are encrypted on save and decrypted on load; every other key stays
    /// plaintext.
    /// </summary>
    private static readonly HashSet<string> ProtectedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "DEEPGRAM_API_KEY",
        "OPENAI_API_KEY",
        "RESUME_TEXT",
        "JOB_DESCRIPTION_TEXT",
    };

    public static Dictionary<string, object?> Load(string? path = null)
    {
        var settingsPath = ExpandPath(path ?? DefaultSettingsFile);
        if (!File.Exists(settingsPath))
        {
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var raw = File.ReadAllText(settingsPath);
            // A file whose JSON root is not an object, such as an array, loads as empty instead of
            // failing.
            if (JsonConvert.DeserializeObject<JToken>(raw) is not JObject obj)
            {
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            }

            // ToDictionary throws on keys that differ only by case, such as "Foo" and "foo"; the
            // catch below turns that into an empty result.
            var loaded = obj.Properties()
                .ToDictionary(
                    p => p.Name,
                    p => ConvertJToken(p.Value),
                    StringComparer.OrdinalIgnoreCase);

            return UnprotectSensitiveValues(loaded);
        }
        catch
        {
            // Any read or parse failure gives an empty dictionary, the same as a missing file.
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static string Save(Dictionary<string, object?> values, string? path = null)
    {
        var settingsPath = ExpandPath(path ?? DefaultSettingsFile);
        var directory = Path.GetDirectoryName(settingsPath) ?? ".";
        Directory.CreateDirectory(directory);

        // Save replaces the whole file with only the given values; use Update to keep existing
        // keys.
        var protectedValues = ProtectSensitiveValues(Clean(values));
        var content = JsonConvert.SerializeObject(protectedValues, Formatting.Indented);
        File.WriteAllText(settingsPath, content);
        return settingsPath;
    }

    public static string Update(Dictionary<string, object?> values, string? path = null)
    {
        var settingsPath = ExpandPath(path ?? DefaultSettingsFile);
        var directory = Path.GetDirectoryName(settingsPath) ?? ".";
        Directory.CreateDirectory(directory);

        // Load has already decrypted protected keys, so every sensitive value is encrypted again
        // below with the current user's key. Load gives an empty result for a file it cannot read,
        // so such a file fails here instead of being overwritten.
        var stored = File.Exists(settingsPath)
            ? JsonConvert.DeserializeObject<JObject>(File.ReadAllText(settingsPath)) ?? new JObject()
            : new JObject();
        var merged = Load(settingsPath);
        // Example: a file with keys "A" and "a" has two stored properties, but Load fails on the
        // case-only duplicate and returns none, so the counts differ and the write is refused.
        if (merged.Count != stored.Count)
        {
            throw new InvalidDataException($"Settings file could not be read: {settingsPath}");
        }

        // Clean drops null and blank values, so Update cannot remove a key by passing null or "":
        // the stored value stays.
        foreach (var (key, value) in Clean(values))
        {
            merged[key] = value;
        }

        var protectedValues = ProtectSensitiveValues(merged);
        var content = JsonConvert.SerializeObject(protectedValues, Formatting.Indented);
        File.WriteAllText(settingsPath, content);
        return settingsPath;
    }

    private static string ExpandPath(string path)
    {
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
    }

    /// <summary>
    /// Nulls and whitespace-only strings are dropped, other strings are trimmed, and non-string
    /// values pass through unchanged.
    /// </summary>
    private static Dictionary<string, object?> Clean(Dictionary<string, object?> values)
    {
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in values)
        {
            if (value is null)
            {
                continue;
            }

            if (value is string text)
            {
                var trimmed = text.Trim();
                if (string.IsNullOrEmpty(trimmed))
                {
                    continue;
                }

                result[key] = trimmed;
                continue;
            }

            result[key] = value;
        }

        return result;
    }

    private static Dictionary<string, object?> ProtectSensitiveValues(Dictionary<string, object?> values)
    {
        // Works on a copy so the caller's dictionary keeps plaintext values.
        var protectedValues = new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase);
        foreach (var key in ProtectedKeys)
        {
            if (!protectedValues.TryGetValue(key, out var value) || value is not string text || string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            protectedValues[key] = ProtectString(text);
        }

        return protectedValues;
    }

    private static Dictionary<string, object?> UnprotectSensitiveValues(Dictionary<string, object?> values)
    {
        // Decrypts in place; the dictionary passed in is the one returned.
        foreach (var key in ProtectedKeys)
        {
            if (!values.TryGetValue(key, out var value) || value is not string text || string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            values[key] = UnprotectString(text);
        }

        return values;
    }

    private static string ProtectString(string plainText)
    {
        var trimmed = plainText.Trim();
        // A value that already carries the prefix is returned unchanged, so it is never wrapped
        // twice.
        if (trimmed.StartsWith(ProtectedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        var plainBytes = Encoding.UTF8.GetBytes(trimmed);
        // CurrentUser scope with no extra entropy: only the same Windows user account can decrypt
        // the value.
        var protectedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        return ProtectedPrefix + Convert.ToBase64String(protectedBytes);
    }

    private static string UnprotectString(string storedValue)
    {
        var trimmed = storedValue.Trim();
        if (!trimmed.StartsWith(ProtectedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Backward compatibility for legacy plaintext settings files.
            return trimmed;
        }

        try
        {
            var payload = trimmed[ProtectedPrefix.Length..];
            var protectedBytes = Convert.FromBase64String(payload);
            var plainBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes).Trim();
        }
        catch
        {
            // Bad base64 or a failed decrypt, for instance under another Windows user, reads back
            // as an empty string instead of throwing.
            return string.Empty;
        }
    }

    /// <summary>
    /// Integers become long and decimals double; nested objects, arrays and other token types are
    /// kept as compact JSON text, so [1, 2] is loaded as the string "[1,2]".
    /// </summary>
    private static object? ConvertJToken(JToken token)
    {
        return token.Type switch
        {
            JTokenType.Boolean => token.Value<bool>(),
            JTokenType.Integer => token.Value<long>(),
            JTokenType.Float => token.Value<double>(),
            JTokenType.String => token.Value<string>(),
            _ => token.ToString(Formatting.None),
        };
    }
}
