using System.Net;
using System.Windows;
using System.Windows.Threading;
using DalbeVik.Windows.Models;
using DalbeVik.Windows.Services.Audio;
using DalbeVik.Windows.Services.Brain;
using DalbeVik.Windows.Services.Diagnostics;
using DalbeVik.Windows.Services.Transcription;
using DalbeVik.Windows.Utils;
using DalbeVik.Windows.Views;
using DalbeVik.Windows.Services;


namespace DalbeVik.Windows.Controllers;

/// <summary>
/// Turns parsed CLI options into a single mode. Modes are checked in a fixed order, and the first
/// one that applies returns: support bundle, device lists, standalone preflight, settings,
/// auto-select, probe, ask, run, live transcription, overlay demo, and plain recording as the
/// default.
/// </summary>
public static class CommandRunner
{
    private static DalbeVikController? _activeController;

    private static SettingsWindow? _standaloneSettingsWindow;

    /// <summary>
    /// Returns an exit code of 0 or 1, or the preflight result. KeepRunning is set only for the
    /// modes that leave a window or session open.
    /// </summary>
    public static async Task<CommandRunResult> RunAsync(string[] args)
    {
        CliOptions options;
        try
        {
            options = CliParser.Parse(args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return new CommandRunResult { ExitCode = 1 };
        }

        // This must run before LoadConfig so the loader reads the chosen file. Both the current
        // and the legacy key get the same absolute path, resolved against the working directory at
        // this point.
        if (!string.IsNullOrWhiteSpace(options.SettingsPath))
        {
            var resolvedSettingsPath = Path.GetFullPath(options.SettingsPath);
            Environment.SetEnvironmentVariable(AppConfigLoader.SettingsEnvKey, resolvedSettingsPath);
            Environment.SetEnvironmentVariable(AppConfigLoader.LegacySettingsEnvKey, resolvedSettingsPath);
        }

        AppConfig config;
        try
        {
            config = AppConfigLoader.LoadConfig();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Config load failed: {ex.Message}");
            return new CommandRunResult { ExitCode = 1 };
        }

        // Logging is configured only after config loads, so earlier failures go straight to
        // stderr. A CLI log level overrides the config one.
        AppLogger.Configure(options.LogLevel ?? config.LogLevel, config.LogFilePath);
        AppTelemetry.Increment("command.run.total");

        if (options.ExportSupportBundle)
        {
            try
            {
                var bundlePath = SupportBundleService.CreateBundle(config, options.SupportBundleOutput);
                AppTelemetry.Increment("support_bundle.export.success");
                Console.WriteLine($"Support bundle created: {bundlePath}");
                return new CommandRunResult { ExitCode = 0 };
            }
            catch (Exception ex)
            {
                AppTelemetry.Increment("support_bundle.export.failure");
                AppLogger.Error("CommandRunner", "Support bundle export failed: {0}", ex.Message);
                return new CommandRunResult { ExitCode = 1 };
            }
        }

        if (options.ListDevices)
        {
            try
            {
                var devices = AudioDeviceService.ListCaptureDeviceNames(true);
                PrintDevices(devices);
                return new CommandRunResult { ExitCode = 0 };
            }
            catch (Exception ex)
            {
                AppLogger.Error("CommandRunner", "Could not list capture devices: {0}", ex.Message);
                return new CommandRunResult { ExitCode = 1 };
            }
        }

        if (options.ListMicDevices)
        {
            try
            {
                var devices = AudioDeviceService.ListInputDeviceNames();
                PrintDevices(devices);
                return new CommandRunResult { ExitCode = 0 };
            }
            catch (Exception ex)
            {
                AppLogger.Error("CommandRunner", "Could not list mic devices: {0}", ex.Message);
                return new CommandRunResult { ExitCode = 1 };
            }
        }

        // --preflight always runs the standalone check. --strict-preflight does so only when no
        // ask, run or transcribe mode is requested; otherwise it just makes the embedded preflight
        // fail on issues.
        var shouldRunPreflight = options.Preflight
                                 || ((options.StrictPreflight) && options.Ask is null && !options.RunDalbeVik && !options.TranscribeLive);
        // A run needs speech-to-text unless the mock interviewer is used without mock audio.
        var runDalbeVikRequiresStt = options.RunDalbeVik
                                      && (!options.MockInterviewer || options.MockLiveAudioPath is not null);
        if (shouldRunPreflight)
        {
            // This uses the raw CLI device names, because the config fallbacks for devices are
            // resolved only further down.
            var preflightExitCode = RunPreflight(
                config,
                options.DeviceName,
                options.MicDeviceName,
                requireStt: runDalbeVikRequiresStt || options.TranscribeLive,
                requireLlm: options.RunDalbeVik || !string.IsNullOrWhiteSpace(options.Ask),
                checkMicVad: !options.DisableMicVad,
                checkCaptureDevice: options.MockLiveAudioPath is null,
                strict: options.StrictPreflight
            );
            return new CommandRunResult { ExitCode = preflightExitCode };
        }

        if (options.Settings)
        {
            // The static field keeps a reference to the window while it is open. Its Closed
            // handler clears that reference and shuts the application down.
            _standaloneSettingsWindow = new SettingsWindow(
                options.SettingsPath,
                apiBaseUrl: config.DalbeVikApiBaseUrl);
            _standaloneSettingsWindow.Closed += (_, _) =>
            {
                _standaloneSettingsWindow = null;
                Application.Current.Shutdown();
            };
            _standaloneSettingsWindow.Show();
            return new CommandRunResult { ExitCode = 0, KeepRunning = true };
        }

        // From here on, each CLI value overrides the config value only when it was given.
        var duration = options.Duration ?? config.AudioCaptureSeconds;
        var sampleRate = options.SampleRate ?? config.AudioSampleRate;
        var channels = options.Channels ?? config.AudioChannels;
        var deviceName = options.DeviceName ?? config.AudioDeviceName;
        var micDeviceName = options.MicDeviceName ?? config.MicDeviceName;
        // The CLI can only turn VAD off; it cannot enable VAD that the config disables.
        var micVadEnabled = config.MicVadEnabled && !options.DisableMicVad;
        var micVadThreshold = options.MicVadThreshold ?? config.MicVadThreshold;
        var micVadHoldMs = options.MicVadHoldMs ?? config.MicVadHoldMs;
        var reconnectRetries = options.DeepgramReconnectRetries ?? config.DeepgramReconnectRetries;
        var reconnectBackoff = options.DeepgramReconnectBackoff ?? config.DeepgramReconnectBackoffSeconds;
        var reconnectBackoffMax = options.DeepgramReconnectBackoffMax ?? config.DeepgramReconnectBackoffMaxSeconds;
        var reconnectJitter = options.DeepgramReconnectJitter ?? config.DeepgramReconnectBackoffJitter;
        var output = options.Output ?? config.AudioOutputPath;
        var questionFlushSeconds = options.QuestionFlushSilenceSeconds ?? config.QuestionFlushSilenceSeconds;
        var questionBufferMax = options.QuestionBufferMaxSeconds ?? config.QuestionBufferMaxSeconds;

        // The selected device and rate are written to both the settings file and ".env" in the
        // working directory. Channels are saved as given, not probed.
        if (options.AutoSelectCapture)
        {
            try
            {
                var rates = ParseSampleRateCandidates(options.AutoSelectRates, sampleRate);
                var selected = await AutoSelectCaptureAsync(rates, channels);

                LocalSettingsStore.Update(
                    new Dictionary<string, object?>
                    {
                        ["AUDIO_DEVICE_NAME"] = selected.Name,
                        ["AUDIO_SAMPLE_RATE"] = selected.SampleRate,
                        ["AUDIO_CHANNELS"] = channels
                    },
                    AppConfigLoader.ResolveSettingsPath());
                EnvFile.Upsert(".env", new Dictionary<string, string>
                {
                    ["AUDIO_DEVICE_NAME"] = selected.Name,
                    ["AUDIO_SAMPLE_RATE"] = selected.SampleRate.ToString(),
                    ["AUDIO_CHANNELS"] = channels.ToString()
                });

                Console.WriteLine(
                    $"Selected capture config saved: device='{selected.Name}', sample_rate={selected.SampleRate}, channels={channels}, rms={selected.Rms:F4}");

                // Later modes in this same run use the selected device and rate instead of the
                // configured ones.
                deviceName = selected.Name;
                sampleRate = selected.SampleRate;

                // Execution continues only if ask, run, transcribe or overlay was also requested.
                // Otherwise auto-select ends the run here, so it never falls through to probing or
                // recording.
                if (!options.RunDalbeVik && !options.TranscribeLive && !options.OverlayDemo && options.Ask is null) {
                    return new CommandRunResult { ExitCode = 0 };
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("CommandRunner", "Auto-select capture failed: {0}", ex.Message);
                return new CommandRunResult { ExitCode = 1 };
            }
        }

        if (options.ProbeCaptureDevices)
        {
            try
            {
                var results = await AudioRecorderService.ProbeCaptureDevicesAsync(sampleRate, channels, 0.25);
                PrintCaptureProbeResults(results, sampleRate, channels);
                return new CommandRunResult { ExitCode = 0 };
            }
            catch (Exception ex)
            {
                AppLogger.Error("CommandRunner", "Capture probe failed: {0}", ex.Message);
                return new CommandRunResult { ExitCode = 1 };
            }
        }

        if (!string.IsNullOrWhiteSpace(options.Ask))
        {
            // Ask mode checks only the LLM side, with no speech-to-text, VAD or capture device
            // checks.
            if (!options.NoPreflight)
            {
                var preflightExitCode = RunPreflight(
                    config,
                    deviceName,
                    micDeviceName,
                    requireStt: false,
                    requireLlm: true,
                    checkMicVad: false,
                    checkCaptureDevice: false,
                    strict: options.StrictPreflight
                );
                if (preflightExitCode != 0)
                {
                    return new CommandRunResult { ExitCode = preflightExitCode };
                }
            }

            var askExitCode = await RunLlmAskAsync(options, config);
            return new CommandRunResult { ExitCode = askExitCode };
        }

        if (options.RunDalbeVik)
        {
            if (!string.IsNullOrWhiteSpace(options.MockLiveAudioPath) && !File.Exists(options.MockLiveAudioPath))
            {
                Console.Error.WriteLine($"--mock-live-audio file not found: {options.MockLiveAudioPath}");
                return new CommandRunResult { ExitCode = 1 };
            }

            if (!string.IsNullOrWhiteSpace(options.MockLiveAudioPath))
            {
                (double DurationSeconds, double Rms, double Peak) inspection;
                try
                {
                    inspection = InspectMockLiveAudio(options.MockLiveAudioPath!, sampleRate, channels);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Could not read --mock-live-audio file: {ex.Message}");
                    return new CommandRunResult { ExitCode = 1 };
                }

                AppLogger.Info(
                    "CommandRunner",
                    "Mock live audio loaded: duration={0:F2}s rms={1:F6} peak={2:F6}",
                    inspection.DurationSeconds,
                    inspection.Rms,
                    inspection.Peak);
                // The peak is normalised by 32767, so a single sample of magnitude 1 already gives
                // about 0.0000305. That is above this limit, so in practice only an empty or
                // all-zero clip is rejected.
                if (inspection.Peak <= 0.00001d)
                {
                    Console.Error.WriteLine(
                        $"--mock-live-audio appears silent (rms={inspection.Rms:F6}, peak={inspection.Peak:F6}). Provide a WAV with spoken content.");
                    return new CommandRunResult { ExitCode = 1 };
                }
                // Short clips only get a warning, and only when they are not looped.
                if (!options.MockLiveAudioLoop && inspection.DurationSeconds < 2.0d)
                {
                    AppLogger.Warning(
                        "CommandRunner",
                        "--mock-live-audio is very short ({0:F2}s). Use --mock-live-audio-loop or a longer clip for better results.",
                        inspection.DurationSeconds);
                }
            }

            if (micVadThreshold < 0.0d)
            {
                Console.Error.WriteLine("--mic-vad-threshold must be >= 0");
                return new CommandRunResult { ExitCode = 1 };
            }
            if (micVadHoldMs < 0)
            {
                Console.Error.WriteLine("--mic-vad-hold-ms must be >= 0");
                return new CommandRunResult { ExitCode = 1 };
            }
            // The question interval matters only for a script-driven mock, meaning a mock
            // interviewer without mock audio.
            if (options.MockInterviewer
                && string.IsNullOrWhiteSpace(options.MockLiveAudioPath)
                && options.MockQuestionInterval <= 0.0d)
            {
                Console.Error.WriteLine("--mock-question-interval must be > 0");
                return new CommandRunResult { ExitCode = 1 };
            }

            if (!options.NoPreflight)
            {
                var preflightExitCode = RunPreflight(
                    config,
                    deviceName,
                    micDeviceName,
                    requireStt: runDalbeVikRequiresStt,
                    requireLlm: true,
                    checkMicVad: micVadEnabled,
                    checkCaptureDevice: options.MockLiveAudioPath is null,
                    strict: options.StrictPreflight
                );
                if (preflightExitCode != 0)
                {
                    return new CommandRunResult { ExitCode = preflightExitCode };
                }
            }

            // These checks run after preflight, so a preflight failure is reported first.
            if (questionFlushSeconds <= 0.0d || questionBufferMax <= 0.0d)
            {
                Console.Error.WriteLine("Question flush/buffer values must be > 0.");
                return new CommandRunResult { ExitCode = 1 };
            }

            // Jitter is a fraction and must be within 0..1. Backoff values only need to be
            // non-negative.
            if (reconnectRetries < 0 || reconnectBackoff < 0.0d || reconnectBackoffMax < 0.0d || reconnectJitter < 0.0d || reconnectJitter > 1.0d)
            {
                Console.Error.WriteLine("Deepgram reconnect values are invalid.");
                return new CommandRunResult { ExitCode = 1 };
            }

            var runtime = new DalbeVikRuntimeOptions
            {
                DeviceName = deviceName,
                MicDeviceName = micDeviceName,
                MicVadEnabled = micVadEnabled,
                MicVadThreshold = micVadThreshold,
                MicVadHoldMs = micVadHoldMs,
                SampleRate = sampleRate,
                Channels = channels,
                FrameMs = options.FrameMs,
                DeepgramModel = options.DeepgramModel,
                DeepgramMaxSeconds = options.TranscribeSeconds,
                DeepgramReconnectRetries = reconnectRetries,
                DeepgramReconnectBackoffSeconds = reconnectBackoff,
                DeepgramReconnectBackoffMaxSeconds = reconnectBackoffMax,
                DeepgramReconnectBackoffJitter = reconnectJitter,
                OverlayStealth = options.OverlayStealth,
                ResumePath = options.Resume,
                ResumeText = string.IsNullOrWhiteSpace(options.Resume) ? config.ResumeText : null,
                LlmModel = options.LlmModel,
                LlmQualityMode = options.QualityMode,
                LlmAnswerStyle = options.AnswerStyle,
                LlmTemperature = options.Temperature,
                LlmMaxTokens = options.MaxTokens,
                ShowSettings = options.ShowSettings,
                SettingsPath = options.SettingsPath,
                MinQuestionWords = options.MinQuestionWords,
                QuestionFlushSilenceSeconds = questionFlushSeconds,
                QuestionBufferMaxSeconds = questionBufferMax,
                AutoStopSeconds = options.DalbeVikSeconds,
                MockInterviewer = options.MockInterviewer,
                MockScriptPath = options.MockScriptPath,
                MockQuestionIntervalSeconds = options.MockQuestionInterval,
                MockLiveAudioPath = options.MockLiveAudioPath,
                MockLiveAudioLoop = options.MockLiveAudioLoop,
                JobDescriptionPath = options.JobFile,
                JobDescriptionUrl = options.JobUrl,
                JobDescriptionText = (string.IsNullOrWhiteSpace(options.JobFile) && string.IsNullOrWhiteSpace(options.JobUrl))
                    ? config.JobDescriptionText
                    : null,
            };

            try
            {
                // The static field keeps the controller reachable after this method returns while
                // the session keeps running.
                _activeController = new DalbeVikController(config, runtime);
                await _activeController.StartAsync();
                return new CommandRunResult { ExitCode = 0, KeepRunning = true };
            }
            catch (Exception ex)
            {
                AppLogger.Error("CommandRunner", "DalbeVik session failed: {0}", ex.Message);
                return new CommandRunResult { ExitCode = 1 };
            }
        }

        if (options.TranscribeLive)
        {
            if (!string.IsNullOrWhiteSpace(options.MockLiveAudioPath) && !File.Exists(options.MockLiveAudioPath))
            {
                Console.Error.WriteLine($"--mock-live-audio file not found: {options.MockLiveAudioPath}");
                return new CommandRunResult { ExitCode = 1 };
            }
            if (!string.IsNullOrWhiteSpace(options.MockLiveAudioPath))
            {
                (double DurationSeconds, double Rms, double Peak) inspection;
                try
                {
                    inspection = InspectMockLiveAudio(options.MockLiveAudioPath!, sampleRate, channels);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Could not read --mock-live-audio file: {ex.Message}");
                    return new CommandRunResult { ExitCode = 1 };
                }

                AppLogger.Info(
                    "CommandRunner",
                    "Mock live audio loaded: duration={0:F2}s rms={1:F6} peak={2:F6}",
                    inspection.DurationSeconds,
                    inspection.Rms,
                    inspection.Peak);
                if (inspection.Peak <= 0.00001d)
                {
                    Console.Error.WriteLine(
                        $"--mock-live-audio appears silent (rms={inspection.Rms:F6}, peak={inspection.Peak:F6}). Provide a WAV with spoken content.");
                    return new CommandRunResult { ExitCode = 1 };
                }
                if (!options.MockLiveAudioLoop && inspection.DurationSeconds < 2.0d)
                {
                    AppLogger.Warning(
                        "CommandRunner",
                        "--mock-live-audio is very short ({0:F2}s). Use --mock-live-audio-loop or a longer clip for better results.",
                        inspection.DurationSeconds);
                }
            }

            if (reconnectRetries < 0)
            {
                Console.Error.WriteLine("--deepgram-reconnect-retries must be >= 0");
                return new CommandRunResult { ExitCode = 1 };
            }
            if (reconnectBackoff < 0.0d)
            {
                Console.Error.WriteLine("--deepgram-reconnect-backoff must be >= 0");
                return new CommandRunResult { ExitCode = 1 };
            }
            if (reconnectBackoffMax < 0.0d)
            {
                Console.Error.WriteLine("--deepgram-reconnect-backoff-max must be >= 0");
                return new CommandRunResult { ExitCode = 1 };
            }
            if (reconnectJitter < 0.0d || reconnectJitter > 1.0d)
            {
                Console.Error.WriteLine("--deepgram-reconnect-jitter must be between 0 and 1");
                return new CommandRunResult { ExitCode = 1 };
            }

            if (!options.NoPreflight)
            {
                var preflightExitCode = RunPreflight(
                    config,
                    deviceName,
                    micDeviceName,
                    requireStt: true,
                    requireLlm: false,
                    checkMicVad: false,
                    checkCaptureDevice: options.MockLiveAudioPath is null,
                    strict: options.StrictPreflight
                );
                if (preflightExitCode != 0)
                {
                    return new CommandRunResult { ExitCode = preflightExitCode };
                }
            }

            // This check runs even with --no-preflight.
            if (string.IsNullOrWhiteSpace(config.DeepgramApiKey))
            {
                Console.Error.WriteLine("DEEPGRAM_API_KEY is required for --transcribe-live");
                return new CommandRunResult { ExitCode = 1 };
            }

            try
            {
                // Nothing here can cancel the call, so it runs until the transcribe limit or until
                // the service returns or throws.
                await LiveTranscriptionService.TranscribeLiveAudioAsync(
                    config.DeepgramApiKey,
                    deviceName,
                    sampleRate,
                    channels,
                    options.FrameMs,
                    options.TranscribeSeconds,
                    options.DeepgramModel,
                    reconnectRetries,
                    reconnectBackoff,
                    reconnectBackoffMax,
                    reconnectJitter,
                    onEvent: null,
                    onAudioLevel: null,
                    cancellationToken: CancellationToken.None,
                    mockAudioPath: options.MockLiveAudioPath,
                    mockAudioLoop: options.MockLiveAudioLoop);
                return new CommandRunResult { ExitCode = 0 };
            }
            catch (Exception ex)
            {
                AppLogger.Error("CommandRunner", "Live transcription failed: {0}", ex.Message);
                return new CommandRunResult { ExitCode = 1 };
            }
        }

        if (options.OverlayDemo)
        {
            var demoWindow = new OverlayWindow(
                "DalbeVik ready. Default lock hotkey: Ctrl+Alt+L.",
                fontSize: config.OverlayFontSize,
                textColor: config.OverlayTextColor,
                opacity: config.OverlayOpacity,
                stealthMode: options.OverlayStealth
            );
            demoWindow.Closed += (_, _) =>
            {
                Application.Current.Shutdown();
            };
            demoWindow.Show();

            // Stealth is applied once, 150 ms after Show, on the dispatcher thread. The tick stops
            // the timer so it does not repeat.
            if (options.OverlayStealth)
            {
                var stealthTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(150)
                };
                stealthTimer.Tick += (_, _) =>
                {
                    stealthTimer.Stop();
                    demoWindow.SetStealth(true);
                };
                stealthTimer.Start();
            }

            // A null or non-positive value leaves the overlay open until it is closed by hand.
            if (options.OverlayDemoSeconds is > 0)
            {
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(options.OverlayDemoSeconds.Value),
                };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    demoWindow.Close();
                };
                timer.Start();
            }

            return new CommandRunResult { ExitCode = 0, KeepRunning = true };
        }

        // This is the default when no mode flag matched: record for the resolved duration.
        try
        {
            var outputPath = await AudioRecorderService.RecordToWavAsync(
                output,
                deviceName,
                sampleRate,
                channels,
                duration);
            AppLogger.Info("CommandRunner", "Capture saved to {0}", outputPath);
            return new CommandRunResult { ExitCode = 0 };
        }
        catch (Exception ex)
        {
            AppLogger.Error("CommandRunner", "Audio capture failed: {0}", ex.Message);
            return new CommandRunResult { ExitCode = 1 };
        }
    }

    /// <summary>
    /// Runs the checks and logs the report. Issues produce exit code 1 only when strict; otherwise
    /// they are logged as a warning and give 0.
    /// </summary>
    private static int RunPreflight(
        AppConfig config,
        string? captureDevice,
        string? micDevice,
        bool requireStt,
        bool requireLlm,
        bool checkMicVad,
        bool checkCaptureDevice,
        bool strict)
    {
        var issues = PreflightChecker.RunPreflightChecks(
            config,
            captureDeviceName: captureDevice,
            micDeviceName: micDevice,
            requireStt: requireStt,
            requireLlm: requireLlm,
            checkMicVad: checkMicVad,
            checkCaptureDevice: checkCaptureDevice
        );
        var report = PreflightChecker.FormatReport(issues, title: "DalbeVik Preflight");
        if (issues.Count > 0)
        {
            AppLogger.Warning("CommandRunner", report);
            return strict ? 1 : 0; // If strict, fail. Otherwise just warn.
        }

        AppLogger.Info("CommandRunner", report);
        return 0;
    }

    /// <summary>
    /// The license must be present and validated before any generation. Each failure path records
    /// its own telemetry counter and returns 1.
    /// </summary>
    private static async Task<int> RunLlmAskAsync(CliOptions options, AppConfig config)
    {
        AppTelemetry.Increment("llm.ask.requested");
        var licenseKey = LicenseService.LoadLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            AppTelemetry.Increment("llm.ask.failed.missing_license");
            Console.Error.WriteLine("License key is required for ask mode. Save a valid license key in Settings.");
            return 1;
        }

        var service = new LlmService(config.DalbeVikApiBaseUrl);
        LicenseValidationResult validation;
        try
        {
            validation = await service.ValidateLicenseAsync(licenseKey);
        }
        catch (Exception ex)
        {
            AppTelemetry.Increment("llm.ask.failed.validation");
            Console.Error.WriteLine($"License validation failed: {ex.Message}");
            return 1;
        }

        if (!validation.IsValid)
        {
            AppTelemetry.Increment("llm.ask.failed.invalid_license");
            Console.Error.WriteLine("Invalid License Key. Please check your web dashboard.");
            return 1;
        }

        try
        {
            // Tokens are written as they arrive, so partial output may already be on the console
            // when an exception is caught below.
            await foreach (var token in service.GenerateFrameworkAsync(licenseKey, options.Ask!))
            {
                Console.Write(token);
            }
            Console.WriteLine();
            AppTelemetry.Increment("llm.ask.success");
            return 0;
        }
        catch (ProxyRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            AppTelemetry.Increment("llm.ask.failed.unauthorized");
            Console.Error.WriteLine("License key unauthorized. Please check your web dashboard.");
            return 1;
        }
        catch (Exception ex)
        {
            AppTelemetry.Increment("llm.ask.failed.exception");
            Console.Error.WriteLine($"LLM query failed: {ex.Message}");
            return 1;
        }
    }

    private static void PrintDevices(IReadOnlyList<string> devices)
    {
        if (devices.Count == 0)
        {
            // The mic-device listing prints this same message when nothing is found.
            Console.WriteLine("No capture devices found.");
            return;
        }

        Console.WriteLine("Available capture devices:");
        for (var i = 0; i < devices.Count; i++)
        {
            // The list is 1-based and right-aligned to width 2, for example " 1." through "10.".
            Console.WriteLine($"{i + 1,2}. {devices[i]}");
        }
    }

    private static void PrintCaptureProbeResults(IReadOnlyList<CaptureProbeResult> results, int sampleRate, int channels)
    {
        Console.WriteLine($"Capture probe results (sample_rate={sampleRate}, channels={channels}):");
        if (results.Count == 0)
        {
            Console.WriteLine("No capture devices found.");
            return;
        }

        for (var i = 0; i < results.Count; i++)
        {
            var item = results[i];
            var status = item.Ok ? "OK" : "FAIL";
            // RMS is shown only for OK results.
            var rms = item.Ok ? item.Rms.ToString("F4") : "-";
            Console.WriteLine($"{i + 1,2}. [{status}] rms={rms} | {item.Name}");
            // The message line appears only when it says something other than "OK"
            // (case-insensitive) and is not blank.
            if (!string.Equals(item.Message, "OK", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Message))
            {
                Console.WriteLine($"    -> {item.Message}");
            }
        }
    }

    /// <summary>
    /// Keeps positive, distinct integers in input order and silently drops unparsable entries, then
    /// appends the fallback if it is positive and not already present. For example, "48000,
    /// 44100,abc,48000" with fallback 16000 gives [48000, 44100, 16000]. If the list is empty and
    /// the fallback is &lt;= 0, the result is empty and auto-select then throws.
    /// </summary>
    private static List<int> ParseSampleRateCandidates(string raw, int fallback)
    {
        var values = new List<int>();
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(part, out var value) && value > 0 && !values.Contains(value))
            {
                values.Add(value);
            }
        }

        if (fallback > 0 && !values.Contains(fallback))
        {
            values.Add(fallback);
        }

        return values;
    }

    /// <summary>
    /// Probes every candidate rate and keeps the single highest-scoring device and rate. Throws if
    /// no rate yields an OK device, and that includes an empty rate list.
    /// </summary>
    private static async Task<(string Name, int SampleRate, double Rms)> AutoSelectCaptureAsync(
        IReadOnlyList<int> sampleRates,
        int channels)
    {
        (string Name, int SampleRate, double Rms)? best = null;
        // This starts at double.MinValue because scores can be negative (a microphone name gives
        // -80), and the first usable candidate must still be taken.
        var bestScore = double.MinValue;

        foreach (var rate in sampleRates)
        {
            var results = await AudioRecorderService.ProbeCaptureDevicesAsync(rate, channels, 0.25);
            PrintCaptureProbeResults(results, rate, channels);

            var candidate = BestCaptureCandidate(results);
            if (candidate is null)
            {
                continue;
            }

            // Each rate's best device gets a score of name priority plus RMS, with RMS clamped to
            // 0..1, scaled by 1500 and capped at 50. Any RMS of about 0.0334 or more adds the full
            // 50. A loopback name (+85) with RMS 0.02 scores 85 + 30 = 115, while a microphone
            // (-80) at full level scores only -30.
            var score = CaptureNamePriority(candidate.Value.Name) + Math.Min(50.0d, Math.Clamp(candidate.Value.Rms, 0.0d, 1.0d) * 1500.0d);

            // The comparison is strict, so on a tie the earlier rate in the list wins. The config
            // fallback rate is appended last, so it loses ties to rates given on the command line.
            if (score <= bestScore)
            {
                continue;
            }

            bestScore = score;
            best = (candidate.Value.Name, rate, candidate.Value.Rms);
        }

        if (best is null)
        {
            throw new InvalidOperationException("No usable capture device found during auto-select.");
        }

        return best.Value;
    }

    /// <summary>
    /// Candidates are picked in tiers, and the first non-empty tier wins. The tiers are:
    /// loopback-looking devices at any level, then non-microphone devices with RMS &gt;= 0.001,
    /// then any non-microphone device, and finally any OK device including microphones. Returns
    /// null only when no probe result is OK.
    /// </summary>
    private static (string Name, double Rms)? BestCaptureCandidate(IReadOnlyList<CaptureProbeResult> results)
    {
        var ok = results.Where(r => r.Ok).ToList();
        if (ok.Count == 0)
        {
            return null;
        }

        var loopback = ok.Where(r => AudioDeviceService.LooksLikeLoopbackDevice(r.Name)).ToList();
        if (loopback.Count > 0)
        {
            var chosen = loopback.MaxBy(Score);
            return (chosen.Name, chosen.Rms);
        }

        var nonMic = ok.Where(r => !AudioDeviceService.LooksLikeMicrophoneDevice(r.Name) && r.Rms >= 0.001).ToList();
        if (nonMic.Count > 0)
        {
            var chosen = nonMic.MaxBy(Score);
            return (chosen.Name, chosen.Rms);
        }

        var allNonMic = ok.Where(r => !AudioDeviceService.LooksLikeMicrophoneDevice(r.Name)).ToList();
        if (allNonMic.Count > 0)
        {
            var chosen = allNonMic.MaxBy(Score);
            return (chosen.Name, chosen.Rms);
        }

        var fallback = ok.MaxBy(Score);
        return (fallback.Name, fallback.Rms);
    }

    private static double Score(CaptureProbeResult result)
    {
        return CaptureNamePriority(result.Name) + Math.Min(50.0d, Math.Clamp(result.Rms, 0.0d, 1.0d) * 1500.0d);
    }

    /// <summary>
    /// This is a name-only bias added to the RMS part of the score. For example, "speakers
    /// (loopback)" scores 85 + 18 = 103 if the loopback test matches it, and a name that only looks
    /// like a microphone scores -80.
    /// </summary>
    private static int CaptureNamePriority(string name)
    {
        var lowered = name.ToLowerInvariant();
        var priority = 0;
        if (AudioDeviceService.LooksLikeLoopbackDevice(lowered))
        {
            priority += 85;
        }

        if (lowered.Contains("input (", StringComparison.Ordinal)
            || lowered.Contains("input ", StringComparison.Ordinal)
            || lowered.Contains("monitor of", StringComparison.Ordinal)
            || lowered.Contains("speaker", StringComparison.Ordinal)
            || lowered.Contains("output", StringComparison.Ordinal))
        {
            priority += 18;
        }

        if (AudioDeviceService.LooksLikeMicrophoneDevice(lowered))
        {
            priority -= 80;
        }

        return priority;
    }

    /// <summary>
    /// Returns duration, RMS and peak of the clip, with RMS and peak on a 0..1 scale.
    /// </summary>
    private static (double DurationSeconds, double Rms, double Peak) InspectMockLiveAudio(
        string wavPath,
        int sampleRate,
        int channels)
    {
        var pcm16 = MockAudioSource.LoadWavAsPcm16(wavPath, sampleRate, channels);
        // An empty clip returns all zeros. The caller then sees peak 0 and rejects it as silent.
        if (pcm16.Length == 0)
        {
            return (0.0d, 0.0d, 0.0d);
        }

        double sumSquares = 0.0d;
        double peak = 0.0d;
        foreach (var sample in pcm16)
        {
            // Dividing by 32767 lets a -32768 sample come out at about 1.00003, so the peak can
            // slightly exceed 1.0.
            var normalized = sample / 32767.0d;
            var absValue = Math.Abs(normalized);
            if (absValue > peak)
            {
                peak = absValue;
            }

            sumSquares += normalized * normalized;
        }

        var rms = Math.Sqrt(sumSquares / pcm16.Length);
        // The sample count is divided by sampleRate * channels. For example, 96000 samples at
        // 16000 Hz with 2 channels gives 3.0 s. This only holds when the loaded samples are
        // interleaved at that rate and channel count.
        var durationSeconds = pcm16.Length / (double)(sampleRate * channels);
        return (durationSeconds, rms, peak);
    }
}
