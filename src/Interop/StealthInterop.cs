using System.Runtime.InteropServices;

namespace DalbeVik.Windows.Interop;

public sealed class StealthResult
{
    public bool Supported { get; init; }
    public bool Enabled { get; init; }
    public string Message { get; init; } = string.Empty;
}

public static class StealthInterop
{
    /// <summary>
    /// Supported is true on any Windows call, even a failed one. Enabled is also true when only the
    /// WDA_MONITOR fallback applies.
    /// </summary>
    public static StealthResult SetWindowDisplayAffinity(IntPtr hwnd, bool excludeFromCapture)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new StealthResult
            {
                Supported = false,
                Enabled = false,
                Message = "SetWindowDisplayAffinity is only available on Windows."
            };
        }

        var affinity = excludeFromCapture ? NativeMethods.WDA_EXCLUDEFROMCAPTURE : NativeMethods.WDA_NONE;
        if (NativeMethods.SetWindowDisplayAffinity(hwnd, affinity))
        {
            return new StealthResult
            {
                Supported = true,
                Enabled = excludeFromCapture,
                Message = "Display affinity applied successfully."
            };
        }

        // The fallback is tried only when exclusion was requested. A failed WDA_NONE reports the
        // error directly.
        if (excludeFromCapture)
        {
            var fallback = NativeMethods.SetWindowDisplayAffinity(hwnd, NativeMethods.WDA_MONITOR);
            if (fallback)
            {
                return new StealthResult
                {
                    Supported = true,
                    Enabled = true,
                    Message = "Applied WDA_MONITOR fallback (partial capture protection)."
                };
            }
        }

        // Read after any fallback attempt, so the code reflects the last native call made.
        var err = Marshal.GetLastWin32Error();
        return new StealthResult
        {
            Supported = true,
            Enabled = false,
            Message = $"SetWindowDisplayAffinity failed ({err})."
        };
    }
}
