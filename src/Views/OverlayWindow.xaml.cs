using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DalbeVik.Windows.Interop;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Views;

/// <summary>
/// Borderless topmost overlay that shows the assistant's text; its three global hotkeys lock
/// dragging, flip capture exclusion and close it.
/// </summary>
public partial class OverlayWindow : Window
{
    private readonly IReadOnlyDictionary<string, string> _hotkeys;
    private bool _stealth;
    private bool _locked;
    private GlobalHotkeyManager? _hotkeyManager;

    public OverlayWindow(
        string text,
        int fontSize,
        string textColor,
        int opacity,
        bool stealthMode,
        IReadOnlyDictionary<string, string>? hotkeys = null)
    {
        InitializeComponent();
        _stealth = stealthMode;
        _hotkeys = hotkeys ?? HotkeyUtils.DefaultOverlayHotkeys;
        OverlayText.Text = text;
        OverlayText.FontSize = fontSize;
        OverlayText.Foreground = ParseBrush(textColor);
        // The setting is a percentage. 85 gives 0.85, and values outside 0 to 100 are clamped.
        Opacity = Math.Clamp(opacity, 0, 100) / 100.0;
        // Hotkeys and display affinity need the window handle, which exists only from
        // SourceInitialized on.
        SourceInitialized += OnSourceInitialized;
        Closed += (_, _) => _hotkeyManager?.Dispose();
    }

    public void SetText(string text)
    {
        OverlayText.Text = text;
    }

    public void SetStealth(bool enabled)
    {
        // The flag is recorded before the handle check, so a call made too early is applied in
        // OnSourceInitialized.
        _stealth = enabled;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
        {
            // Applied from OnSourceInitialized once the handle exists.
            return;
        }

        var result = StealthInterop.SetWindowDisplayAffinity(hwnd, enabled);
        AppLogger.Info("OverlayWindow", "Stealth {0}: {1}", enabled ? "on" : "off", result.Message);
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        _hotkeyManager = new GlobalHotkeyManager(hwnd, HwndSource.FromHwnd(hwnd));
        // Only actions that have a configured combo are registered, each with one combo. The log
        // shows how many succeeded.
        var combos = HotkeyUtils.OverlayHotkeyActions
            .Where(_hotkeys.ContainsKey)
            .ToDictionary(action => action, action => (IReadOnlyList<string>)new[] { _hotkeys[action] });
        var registered = _hotkeyManager.RegisterHotkeys(combos, action => () => OnHotkey(action));
        AppLogger.Info("OverlayWindow", "Registered {0} of {1} overlay hotkeys", registered, combos.Count);

        if (_stealth)
        {
            SetStealth(true);
        }
    }

    /// <summary>
    /// Unknown action names are ignored.
    /// </summary>
    private void OnHotkey(string action)
    {
        switch (action)
        {
            case "toggle_locked":
                _locked = !_locked;
                AppLogger.Info("OverlayWindow", "Overlay {0}", _locked ? "locked" : "unlocked");
                break;
            case "toggle_stealth":
                SetStealth(!_stealth);
                break;
            case "exit_overlay":
                Close();
                break;
        }
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // While locked, a click no longer starts a drag.
        if (!_locked)
        {
            DragMove();
        }
    }

    private static Brush ParseBrush(string color)
    {
        try
        {
            // An unparseable colour falls back to white instead of failing the window.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
        catch (FormatException)
        {
            return Brushes.White;
        }
    }
}
