/*
 * Isolates tests that touch process-wide state. ProcessStateCollection turns off parallel runs for
 * every class that joins it. ProcessSandbox moves the working directory into a fresh temp folder
 * and records each variable's value from before the change, so dispose can put the variables, the
 * directory and the logger back.
 */
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Tests;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessStateCollection
{
    public const string Name = "Process state";
}

/// <summary>
/// A temporary working directory with environment variables set for one test; the working
/// directory, the variables and the logger are put back on dispose.
/// </summary>
public sealed class ProcessSandbox : IDisposable
{
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    /// <summary>
    /// TryAdd keeps only the first value seen per name, so setting a variable twice still restores
    /// the value from before the sandbox.
    /// </summary>
    private readonly Dictionary<string, string?> _previousVariables = new();

    public ProcessSandbox(params (string Name, string? Value)[] variables)
    {
        Root = Directory.CreateTempSubdirectory("dalbevik-test-").FullName;
        Directory.SetCurrentDirectory(Root);
        // Both settings-path variables are cleared so that a value from the surrounding
        // environment cannot redirect the settings lookup.
        SetVariable("DALBEVIK_SETTINGS_PATH", null);
        SetVariable("GHOST_SETTINGS_PATH", null);
        foreach (var (name, value) in variables)
        {
            SetVariable(name, value);
        }
    }

    public string Root { get; }

    public string PathOf(string name) => System.IO.Path.Combine(Root, name);

    public void SetVariable(string name, string? value)
    {
        _previousVariables.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        AppLogger.Configure("INFO", null);
        foreach (var (name, value) in _previousVariables)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        // The working directory is restored before Root is deleted, because Root is still the
        // current directory until then and Windows can refuse to delete a directory in use.
        Directory.SetCurrentDirectory(_previousDirectory);
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
            // Left for the system's temp clean-up.
        }
    }
}
