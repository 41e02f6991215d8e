using System.Runtime.InteropServices;
using System.Windows.Interop;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Interop;

public sealed class GlobalHotkeyManager : IDisposable
{
    private const int WmHotkey = 0x0312;

    private readonly IntPtr _hwnd;
    private readonly HwndSource _source;
    private HwndSourceHook? _hook;
    private readonly Dictionary<int, Action> _callbacks = new();
    private readonly List<int> _registeredIds = new();

    public GlobalHotkeyManager(IntPtr hwnd, HwndSource source)
    {
        _hwnd = hwnd;
        _source = source;
    }

    /// <summary>
    /// Returns how many combos were registered. Combos that fail to parse or that Windows refuses
    /// are skipped without error.
    /// </summary>
    public int RegisterHotkeys(
        IReadOnlyDictionary<string, IReadOnlyList<string>> actionToCombos,
        Func<string, Action> callbackFactory)
    {
        // Clears earlier registrations and the hook first, so calling this again never leaves
        // stale ids or attaches the hook twice.
        UnregisterAll();
        _hook = WndProc;
        _source.AddHook(_hook);

        // Ids start at 100 and advance only after a successful registration, so a failed combo's
        // id is reused by the next one.
        var nextId = 100;
        var success = 0;

        foreach (var (action, combos) in actionToCombos)
        {
            foreach (var combo in combos)
            {
                HotkeySpec spec;
                try
                {
                    spec = HotkeyUtils.ParseHotkey(combo);
                }
                catch
                {
                    continue;
                }

                var modifiers = spec.WindowsModifiers | NativeMethods.MOD_NOREPEAT;
                if (!NativeMethods.RegisterHotKey(_hwnd, nextId, modifiers, spec.VirtualKey))
                {
                    var err = Marshal.GetLastWin32Error();
                    // Error 87 is ERROR_INVALID_PARAMETER. Retrying without MOD_NOREPEAT means a
                    // held key may then fire the callback repeatedly.
                    if (err == 87)
                    {
                        modifiers &= ~NativeMethods.MOD_NOREPEAT;
                        if (!NativeMethods.RegisterHotKey(_hwnd, nextId, modifiers, spec.VirtualKey))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }
                }

                _registeredIds.Add(nextId);
                _callbacks[nextId] = callbackFactory(action);
                nextId++;
                success++;
            }
        }

        return success;
    }

    public void UnregisterAll()
    {
        foreach (var id in _registeredIds)
        {
            NativeMethods.UnregisterHotKey(_hwnd, id);
        }

        _registeredIds.Clear();
        _callbacks.Clear();

        if (_hook is not null)
        {
            _source.RemoveHook(_hook);
            _hook = null;
        }
    }

    public void Dispose()
    {
        UnregisterAll();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Messages other than WM_HOTKEY, and ids not registered here, are left unhandled for other
        // hooks.
        if (msg != WmHotkey)
        {
            return IntPtr.Zero;
        }

        var id = wParam.ToInt32();
        if (_callbacks.TryGetValue(id, out var callback))
        {
            callback();
            handled = true;
        }

        return IntPtr.Zero;
    }
}
