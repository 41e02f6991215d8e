namespace DalbeVik.Windows.Utils;

/// <summary>
/// Ordered so that AppLogger can drop every level below the configured minimum.
/// </summary>
public enum AppLogLevel
{
    Debug,
    Info,
    Warning,
    Error
}
