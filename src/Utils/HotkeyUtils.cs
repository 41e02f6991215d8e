/*
 * Parses text hotkeys such as "Ctrl+Alt+L" into a modifier bitmask and a Windows virtual-key code,
 * and manages the hotkeys of the overlay's three actions. MergeOverlayHotkeys lays non-blank user
 * overrides over the defaults. FindHotkeyConflicts normalizes each configured combo through
 * ParseHotkey and reports parse errors and actions that share a combo. Normalization lists
 * modifiers in the fixed order Ctrl, Alt, Shift, followed by the key, so equivalent combos written
 * differently compare equal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace DalbeVik.Windows.Utils;

/// <summary>
/// Parsed hotkey (modifiers and virtual key).
/// </summary>
public sealed record HotkeySpec(string Normalized, int Modifiers, int VirtualKey)
{
    /// <summary>
    /// These values match the Win32 MOD_CONTROL, MOD_ALT and MOD_SHIFT flags and combine by OR:
    /// Ctrl+Alt is 0x0003.
    /// </summary>
    public const int ModControl = 0x0002;
    public const int ModAlt = 0x0001;
    public const int ModShift = 0x0004;

    public int WindowsModifiers => Modifiers;
}

/// <summary>
/// Global overlay hotkey parsing and validation.
/// </summary>
public static class HotkeyUtils
{
    /// <summary>
    /// Only these actions are read from overrides and checked for conflicts, and their order
    /// decides which action is reported as the conflicting one.
    /// </summary>
    public static readonly IReadOnlyList<string> OverlayHotkeyActions = [
        "toggle_locked",
        "toggle_stealth",
        "exit_overlay",
    ];

    public static readonly IReadOnlyDictionary<string, string> DefaultOverlayHotkeys = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["toggle_locked"] = "Ctrl+Alt+L",
        ["toggle_stealth"] = "Ctrl+Alt+S",
        ["exit_overlay"] = "Ctrl+Alt+Q",
    });

    /// <summary>
    /// Starts from a copy of the defaults. Override keys outside OverlayHotkeyActions are ignored,
    /// and blank overrides keep the default. Values are trimmed but not validated, so
    /// {"toggle_stealth": " Ctrl+Shift+S "} yields "Ctrl+Shift+S" with the other two defaults
    /// unchanged.
    /// </summary>
    public static Dictionary<string, string> MergeOverlayHotkeys(
        IReadOnlyDictionary<string, string>? overrides)
    {
        var merged = new Dictionary<string, string>(DefaultOverlayHotkeys, StringComparer.OrdinalIgnoreCase);
        if (overrides is null)
        {
            return merged;
        }

        foreach (var action in OverlayHotkeyActions)
        {
            if (overrides.TryGetValue(action, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                merged[action] = value.Trim();
            }
        }

        return merged;
    }

    public static string NormalizeHotkey(string combo) => ParseHotkey(combo).Normalized;

    public static HotkeySpec ParseHotkey(string combo)
    {
        if (string.IsNullOrWhiteSpace(combo))
        {
            throw new ArgumentException("Hotkey must not be empty.");
        }

        // Because '+' is the separator, "Ctrl++" yields only the token "Ctrl" and later fails as
        // missing a key.
        var tokens = combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // "+" or " + " passes the whitespace check above but leaves no tokens after splitting, so
        // it is rejected here.
        if (tokens.Length == 0)
        {
            throw new ArgumentException("Hotkey must not be empty.");
        }

        var modifiers = 0;
        string? keyName = null;
        int virtualKey = 0;

        foreach (var token in tokens)
        {
            // Upper-casing makes tokens case-insensitive. A repeated modifier just sets the same
            // bit again, so "Ctrl+Ctrl+A" equals "Ctrl+A".
            var upper = token.Trim().ToUpperInvariant();
            switch (upper)
            {
                case "CTRL" or "CONTROL":
                    modifiers |= HotkeySpec.ModControl;
                    break;
                case "ALT" or "MENU":
                    modifiers |= HotkeySpec.ModAlt;
                    break;
                case "SHIFT":
                    modifiers |= HotkeySpec.ModShift;
                    break;
                default:
                    // A second non-modifier token is rejected, so "A+B" throws.
                    if (keyName is not null)
                    {
                        throw new ArgumentException($"Hotkey '{combo}' has multiple primary keys.");
                    }

                    if (NamedKeys.TryGetValue(upper, out var named))
                    {
                        // Title-casing gives "TAB" → "Tab", "SPACE" → "Space" and "F5" → "F5".
                        // Escape and Return aliases then collapse to a single display name, so
                        // "Escape" and "Esc" normalize identically.
                        keyName = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(upper.ToLowerInvariant());
                        if (upper is "ESC" or "ESCAPE")
                        {
                            keyName = "Esc";
                        }
                        else if (upper is "ENTER" or "RETURN")
                        {
                            keyName = "Enter";
                        }

                        virtualKey = named;
                    }
                    else if (upper.Length == 1 && char.IsLetterOrDigit(upper[0]))
                    {
                        keyName = upper;
                        virtualKey = upper[0];
                    }
                    else
                    {
                        throw new ArgumentException($"Unsupported hotkey token '{token}' in '{combo}'.");
                    }

                    break;
            }
        }

        // A combo of modifiers only, such as "Ctrl+Alt", ends with no key and throws here.
        if (string.IsNullOrEmpty(keyName) || virtualKey == 0)
        {
            throw new ArgumentException($"Hotkey '{combo}' is missing a key.");
        }

        // Example: "shift+l+ctrl" produces modifiers 0x0006, virtual key 0x4C and normalized text
        // "Ctrl+Shift+L".
        var parts = new List<string>();
        if ((modifiers & HotkeySpec.ModControl) != 0)
        {
            parts.Add("Ctrl");
        }

        if ((modifiers & HotkeySpec.ModAlt) != 0)
        {
            parts.Add("Alt");
        }

        if ((modifiers & HotkeySpec.ModShift) != 0)
        {
            parts.Add("Shift");
        }

        parts.Add(keyName);
        return new HotkeySpec(string.Join('+', parts), modifiers, virtualKey);
    }

    /// <summary>
    /// Actions that are missing or blank are skipped. A combo that fails to parse adds "action:
    /// message" and does not claim its combo. The first action to claim a normalized combo keeps
    /// it, and later ones are reported: toggle_locked "ctrl+alt+l" and exit_overlay "Alt+Ctrl+L"
    /// yield "exit_overlay conflicts with toggle_locked (Ctrl+Alt+L)". An empty list means no
    /// problems were found.
    /// </summary>
    public static List<string> FindHotkeyConflicts(IReadOnlyDictionary<string, string> hotkeys)
    {
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var conflicts = new List<string>();

        foreach (var action in OverlayHotkeyActions)
        {
            if (!hotkeys.TryGetValue(action, out var combo) || string.IsNullOrWhiteSpace(combo))
            {
                continue;
            }

            string normalized;
            try
            {
                normalized = NormalizeHotkey(combo);
            }
            catch (Exception exc)
            {
                conflicts.Add($"{action}: {exc.Message}");
                continue;
            }

            if (seen.TryGetValue(normalized, out var other))
            {
                conflicts.Add($"{action} conflicts with {other} ({normalized})");
            }
            else
            {
                seen[normalized] = action;
            }
        }

        return conflicts;
    }

    private static Dictionary<string, int> BuildNamedKeys()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["ENTER"] = VkReturn,
            ["RETURN"] = VkReturn,
            ["ESC"] = VkEscape,
            ["ESCAPE"] = VkEscape,
            ["TAB"] = VkTab,
            ["SPACE"] = VkSpace,
        };

        // F1–F24 map to consecutive codes from VkF1: F1 is 0x70, F12 is 0x7B and F24 is 0x87.
        for (var index = 1; index <= 24; index++)
        {
            map[$"F{index}"] = VkF1 + index - 1;
        }

        return map;
    }

    /// <summary>
    /// BuildNamedKeys reads only const fields, so declaring the constants below this initializer
    /// does not leave them unset.
    /// </summary>
    private static readonly Dictionary<string, int> NamedKeys = BuildNamedKeys();

    /// <summary>
    /// Win32 virtual-key codes for the named keys.
    /// </summary>
    private const int VkSpace = 0x20;
    private const int VkReturn = 0x0D;
    private const int VkEscape = 0x1B;
    private const int VkTab = 0x09;
    private const int VkF1 = 0x70;
}
