/*
 * Checks HotkeyUtils on combo text. ParseHotkey orders modifiers as Ctrl+Alt+Shift, maps aliases
 * to canonical key names and gives Windows modifier flags and virtual-key codes. It refuses empty,
 * key-less, multi-key and unknown combos with exact messages. FindHotkeyConflicts reports clashes
 * and bad combos for each action, and the default overlay hotkeys have none.
 */
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Tests;

public sealed class HotkeyTests
{
    /// <summary>
    /// The modifier flags add up as Alt 1, Ctrl 2 and Shift 4, so the first case gives 7. Control,
    /// menu, return and Escape are aliases for Ctrl, Alt, Enter and Esc.
    /// </summary>
    [Theory]
    [InlineData("shift+ctrl+alt+k", "Ctrl+Alt+Shift+K", 0x0007, 'K')]
    [InlineData("Control + Escape", "Ctrl+Esc", 0x0002, 0x1B)]
    [InlineData("alt+return", "Alt+Enter", 0x0001, 0x0D)]
    [InlineData("Ctrl+f12", "Ctrl+F12", 0x0002, 0x7B)]
    [InlineData("menu+space", "Alt+Space", 0x0001, 0x20)]
    [InlineData("7", "7", 0, '7')]
    public void ParseHotkey_NormalizesModifiersAndNamedKeys(string combo, string normalized, int modifiers, int virtualKey)
    {
        var spec = HotkeyUtils.ParseHotkey(combo);

        Assert.Equal(normalized, spec.Normalized);
        Assert.Equal(modifiers, spec.WindowsModifiers);
        Assert.Equal(virtualKey, spec.VirtualKey);
    }

    [Theory]
    [InlineData("", "Hotkey must not be empty.")]
    [InlineData("+", "Hotkey must not be empty.")]
    [InlineData("Ctrl+Alt", "Hotkey 'Ctrl+Alt' is missing a key.")]
    [InlineData("Ctrl+A+B", "Hotkey 'Ctrl+A+B' has multiple primary keys.")]
    [InlineData("Ctrl+PgUp", "Unsupported hotkey token 'PgUp' in 'Ctrl+PgUp'.")]
    public void ParseHotkey_RefusesBadCombos(string combo, string message)
    {
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => HotkeyUtils.ParseHotkey(combo)).Message);
    }

    [Fact]
    public void FindHotkeyConflicts_ReportsClashesAndBadCombosPerAction()
    {
        var conflicts = HotkeyUtils.FindHotkeyConflicts(new Dictionary<string, string>
        {
            ["toggle_locked"] = "Ctrl+Alt+L",
            ["toggle_stealth"] = "alt+ctrl+l",
            ["exit_overlay"] = "Ctrl+Alt+Nope",
            ["unrelated"] = "Ctrl+Alt+L",
        });

        // A clash names the later action against the earlier one, with the normalised combo. The
        // "unrelated" entry repeats Ctrl+Alt+L but is absent from the expected list.
        Assert.Equal(new[]
        {
            "toggle_stealth conflicts with toggle_locked (Ctrl+Alt+L)",
            "exit_overlay: Unsupported hotkey token 'Nope' in 'Ctrl+Alt+Nope'.",
        }, conflicts);
        Assert.Empty(HotkeyUtils.FindHotkeyConflicts(HotkeyUtils.DefaultOverlayHotkeys));
    }
}
