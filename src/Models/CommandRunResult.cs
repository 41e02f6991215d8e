/*
 * Init-only command run result holding an exit code and keep-running flag.
 */
namespace DalbeVik.Windows.Models;

public sealed class CommandRunResult
{
    public int ExitCode { get; init; }
    public bool KeepRunning { get; init; }
}
