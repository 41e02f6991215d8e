/*
 * Starts the app by hooking crash handlers, optionally showing a first-run onboarding dialog, then
 * passing the command-line arguments to CommandRunner. Onboarding appears only for normal
 * launches, and only until the settings file records it as done. The three crash handlers share
 * one pattern: count a telemetry event, write a crash report, log the exception, and log the
 * report path when one was written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DalbeVik.Windows.Controllers;
using DalbeVik.Windows.Services;
using DalbeVik.Windows.Services.Diagnostics;
using DalbeVik.Windows.Utils;
using DalbeVik.Windows.Views;

namespace DalbeVik.Windows
{
  public partial class App : Application
  {
    /// <summary>
    /// Handlers are registered before anything else so that failures during onboarding or the
    /// command run are reported.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
      RegisterGlobalExceptionHandlers();
      base.OnStartup(e);

      // Start OTA update service
      OtaUpdateService.StartIfEligible(e.Args);

      if (ShouldShowOnboarding(e.Args))
      {
        string? settingsPath = AppConfigLoader.ResolveSettingsPath();
        if (!OnboardingStateService.HasCompletedOnboarding(settingsPath))
        {
          string? apiBaseUrl = TryResolveApiBaseUrl();
          OnboardingWindow onboarding = new OnboardingWindow(settingsPath!, apiBaseUrl);
          bool? onboardingResult = onboarding.ShowDialog();
          // Closing or cancelling the dialog without finishing quits with exit code 0 before any
          // command runs.
          if (onboardingResult != true || !onboarding.Completed)
          {
            Shutdown(0);
            return;
          }
        }
      }

      // A launch with no arguments is treated as the default run command.
      string[] args = e.Args.Length == 0
          ? new[] { "--run-dalbevik" }
          : e.Args;

      var runResult = await CommandRunner.RunAsync(args);
      // CommandRunner decides whether the window stays open; if not, its exit code ends the
      // process.
      if (!runResult.KeepRunning)
      {
        Shutdown(runResult.ExitCode);
      }
    }

    /// <summary>
    /// For example, no arguments or only "--run-dalbevik" returns true, while any listed utility
    /// flag, in any case, returns false.
    /// </summary>
    private static bool ShouldShowOnboarding(IReadOnlyCollection<string> args)
    {
      if (args.Count == 0)
      {
        return true;
      }

      var skipFlags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      {
        "--list-devices",
        "--list-mic-devices",
        "--probe-capture-devices",
        "--auto-select-capture",
        "--preflight",
        "--strict-preflight",
        "--transcribe-live",
        "--overlay-demo",
        "--ask",
        "--settings",
        "--export-support-bundle"
      };

      return args.All(arg => !skipFlags.Contains(arg));
    }

    /// <summary>
    /// Any config load failure gives a null URL, so onboarding still opens without it.
    /// </summary>
    private static string? TryResolveApiBaseUrl()
    {
      try
      {
        AppConfig config = AppConfigLoader.LoadConfig();
        return config.DalbeVikApiBaseUrl;
      }
      catch
      {
        return null;
      }
    }

    private void RegisterGlobalExceptionHandlers()
    {
      DispatcherUnhandledException += OnDispatcherUnhandledException;
      AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
      TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    /// <summary>
    /// Marking the exception handled suppresses the default WPF crash behaviour, and the app then
    /// shuts down with exit code 1.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
      AppTelemetry.Increment("crash.dispatcher");
      string reportPath = CrashReportService.WriteReport("dispatcher", e.Exception);
      AppLogger.Exception("App", "Unhandled dispatcher exception", e.Exception);
      if (!string.IsNullOrWhiteSpace(reportPath))
      {
        AppLogger.Error("App", "Crash report written to {0}", reportPath);
      }
      e.Handled = true;
      Shutdown(exitCode: 1);
    }

    /// <summary>
    /// This handler cannot stop termination and only records the crash; non-Exception objects are
    /// wrapped so reporting still works.
    /// </summary>
    private void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      Exception ex = e.ExceptionObject as Exception ?? new Exception("Unknown unhandled domain exception");
      AppTelemetry.Increment("crash.appdomain");
      string reportPath = CrashReportService.WriteReport("appdomain", ex, e.IsTerminating);
      AppLogger.Exception("App", "Unhandled app-domain exception", ex);
      if (!string.IsNullOrWhiteSpace(reportPath))
      {
        AppLogger.Error("App", "Crash report written to {0}", reportPath);
      }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
      AppTelemetry.Increment("crash.unobserved_task");
      string reportPath = CrashReportService.WriteReport("task", e.Exception);
      AppLogger.Exception("App", "Unobserved task exception", e.Exception);
      if (!string.IsNullOrWhiteSpace(reportPath))
      {
        AppLogger.Error("App", "Crash report written to {0}", reportPath);
      }
      // Marking it observed stops it from being escalated by the runtime.
      e.SetObserved();
    }
  }
}
