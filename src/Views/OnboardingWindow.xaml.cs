using System.ComponentModel;
using System.Windows;
using DalbeVik.Windows.Services;
using DalbeVik.Windows.Services.Audio;
using DalbeVik.Windows.Services.Brain;
using DalbeVik.Windows.Utils;
using DalbeVik.Windows.ViewModels;

namespace DalbeVik.Windows.Views;

/// <summary>
/// First-run setup over OnboardingViewModel: compliance, licence, audio checks, then resume and
/// job context. Finish writes the choices to the settings file and marks onboarding complete.
/// </summary>
public partial class OnboardingWindow : Window
{
    /// <summary>
    /// Compared against the raw level, not the meter, which shows the level multiplied by four.
    /// </summary>
    private const double CaptureSignalThreshold = 0.01;
    private const double MicSpeechThreshold = 0.02;

    private readonly string _settingsPath;
    private readonly string? _apiBaseUrl;
    private readonly OnboardingViewModel _viewModel = new();
    private CancellationTokenSource? _speakerTestCts;
    private MicVadMonitor? _micMonitor;

    public OnboardingWindow(string settingsPath, string? apiBaseUrl)
    {
        InitializeComponent();
        _settingsPath = settingsPath;
        _apiBaseUrl = apiBaseUrl;
        DataContext = _viewModel;
        // Subscribed before the first ShowCurrentStep. The initial step is shown explicitly,
        // because no change event fires for it.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        LoadDevices();
        ShowCurrentStep();
        // Closing the window stops any tone capture or microphone monitor still running.
        Closed += (_, _) => StopAudioTests();
    }

    public bool Completed { get; private set; }

    private void LoadDevices()
    {
        try
        {
            foreach (var name in AudioDeviceService.ListCaptureDeviceNames(true))
            {
                _viewModel.CaptureDevices.Add(name);
            }

            foreach (var name in AudioDeviceService.ListInputDeviceNames())
            {
                _viewModel.MicDevices.Add(name);
            }
        }
        catch (Exception ex)
        {
            // A listing failure keeps the devices added so far and shows the reason instead of
            // failing the window.
            _viewModel.StatusText = $"Could not list audio devices: {ex.Message}";
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OnboardingViewModel.CurrentStepIndex))
        {
            ShowCurrentStep();
        }
    }

    private void ShowCurrentStep()
    {
        // This order must match the view model's step indexes. An index outside 0 to 3 hides every
        // step.
        UIElement[] steps = { ComplianceStep, LicenseStep, AudioStep, ContextStep };
        for (var i = 0; i < steps.Length; i++)
        {
            steps[i].Visibility = i == _viewModel.CurrentStepIndex ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnBackClicked(object sender, RoutedEventArgs e)
    {
        if (_viewModel.CanGoBack)
        {
            _viewModel.CurrentStepIndex--;
        }
    }

    private void OnNextClicked(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanGoNext)
        {
            return;
        }

        if (!_viewModel.IsFinalStep)
        {
            // Tests stop on each forward move, so no capture outlives the audio step.
            StopAudioTests();
            _viewModel.CurrentStepIndex++;
            return;
        }

        try
        {
            // Only the final step saves. A failure leaves Completed false and the window open,
            // though the licence key may already be written.
            LicenseService.SaveLicenseKey(_viewModel.LicenseKey.Trim(), _settingsPath);
            // CAPTURE_TEST_DEVICE records which device the pass flag applies to.
            LocalSettingsStore.Update(new Dictionary<string, object?>
            {
                ["AUDIO_DEVICE_NAME"] = _viewModel.CaptureDeviceName,
                ["MIC_DEVICE_NAME"] = _viewModel.MicDeviceName,
                ["CAPTURE_TEST_PASSED"] = _viewModel.AudioCalibrationPassed,
                ["CAPTURE_TEST_DEVICE"] = _viewModel.CaptureDeviceName,
                ["CAPTURE_TEST_LAST_UTC"] = DateTime.UtcNow.ToString("O"),
                ["RESUME_TEXT"] = _viewModel.ResumeText,
                ["JOB_DESCRIPTION_TEXT"] = _viewModel.JobDescriptionText,
            }, _settingsPath);
            OnboardingStateService.MarkCompleted(_settingsPath);
        }
        catch (Exception ex)
        {
            _viewModel.StatusText = $"Could not save settings: {ex.Message}";
            return;
        }

        Completed = true;
        DialogResult = true;
    }

    private async void OnValidateLicenseClicked(object sender, RoutedEventArgs e)
    {
        var key = _viewModel.LicenseKey.Trim();
        if (key.Length == 0)
        {
            _viewModel.LicenseStatusText = "Enter your license key first.";
            return;
        }

        _viewModel.IsLicenseValidationRunning = true;
        _viewModel.LicenseStatusText = "Validating...";
        try
        {
            // A null base URL is passed on as an empty string.
            var result = await new LlmService(_apiBaseUrl ?? string.Empty).ValidateLicenseAsync(key);
            _viewModel.IsLicenseValid = result.IsValid;
            _viewModel.CreditsRemaining = result.IsValid ? result.CreditsRemaining : null;
            _viewModel.LicenseStatusText = result.IsValid
                ? "License is valid."
                : "Invalid license key. Please check your web dashboard.";
        }
        catch (Exception ex)
        {
            _viewModel.LicenseStatusText = $"License validation failed: {ex.Message}";
        }
        finally
        {
            _viewModel.IsLicenseValidationRunning = false;
        }
    }

    /// <summary>
    /// Plays the calibration tone while capturing the chosen device; the test passes once the
    /// captured level shows the tone came through.
    /// </summary>
    private async void OnSpeakerTestClicked(object sender, RoutedEventArgs e)
    {
        // A second click while a test runs stops it instead of starting another.
        if (_speakerTestCts is not null)
        {
            _speakerTestCts.Cancel();
            return;
        }

        var cts = new CancellationTokenSource();
        _speakerTestCts = cts;
        _viewModel.SpeakerTestRunning = true;
        _viewModel.CalibrationStatusText = "Playing test tone...";
        var device = _viewModel.CaptureDeviceName;
        var peak = 0.0;
        var tone = CalibrationTonePlayer.PlayAsync(cts.Token);
        // When the tone finishes, the capture is cancelled too, so the test ends with the tone.
        _ = tone.ContinueWith(_ => cts.Cancel(), TaskScheduler.Default);
        try
        {
            // The level callback is marshalled to the UI thread, so peak and the view model are
            // only touched there.
            await using var source = new LiveAudioChunkSource(device, 16000, 1, 20, 15, level => Dispatcher.BeginInvoke(() =>
            {
                peak = Math.Max(peak, level);
                // The meter is scaled by four and capped at 1. A level of 0.1 fills 40 %, and 0.25
                // or more fills it.
                _viewModel.CaptureMeterLevel = Math.Min(1, level * 4);
                _viewModel.CaptureMeterText = $"Capture level: {level:F4}";
                // The device check keeps a pass from being credited to a device chosen after the
                // test started.
                if (peak >= CaptureSignalThreshold && !_viewModel.AudioCalibrationPassed && _viewModel.CaptureDeviceName == device)
                {
                    _viewModel.AudioCalibrationPassed = true;
                    _viewModel.CalibrationStatusText = "Audio signal confirmed on this device.";
                }
            }));
            await foreach (var _ in source.CaptureAsync(cts.Token))
            {
                // Each chunk's level arrives through the callback above.
            }
        }
        catch (OperationCanceledException)
        {
            // The tone ended, the time limit passed or the user stopped the test.
        }
        catch (Exception ex)
        {
            _viewModel.CalibrationStatusText = $"Speaker test failed: {ex.Message}";
        }
        finally
        {
            // Also stops the tone when capture ended first, for example on an error.
            cts.Cancel();
            _speakerTestCts = null;
            _viewModel.SpeakerTestRunning = false;
        }

        try
        {
            // Awaited after the finally, so a tone failure is reported without leaving the test
            // marked as running.
            await tone;
        }
        catch (OperationCanceledException)
        {
            // Stopped with the capture.
        }
        catch (Exception ex)
        {
            _viewModel.CalibrationStatusText = $"Could not play the test tone: {ex.Message}";
            return;
        }

        // Same device check as in the callback: a device the user has since switched away from
        // gets no failure message.
        if (!_viewModel.AudioCalibrationPassed && _viewModel.CaptureDeviceName == device)
        {
            _viewModel.CalibrationStatusText = $"No test tone heard on '{device}' (peak {peak:F4}). Pick the device your speakers play through.";
        }
    }

    private void OnMicTestClicked(object sender, RoutedEventArgs e)
    {
        if (_micMonitor is not null)
        {
            StopMicTest();
            return;
        }

        _viewModel.MicTestResultText = "Speak now...";
        var monitor = new MicVadMonitor(
            _viewModel.MicDeviceName,
            16000,
            1,
            20,
            MicSpeechThreshold,
            450,
            onStateChange: speaking => Dispatcher.BeginInvoke(() =>
            {
                // Only the start of speech is shown. Falling silent leaves the success message in
                // place.
                if (speaking)
                {
                    _viewModel.MicTestResultText = "Voice detected. Microphone works.";
                    _viewModel.MicTestResultColor = "#1E7F3C";
                }
            }),
            onLevel: level => Dispatcher.BeginInvoke(() =>
            {
                _viewModel.MicMeterLevel = Math.Min(1, level * 4);
                _viewModel.MicMeterText = $"Microphone level: {level:F4}";
            }),
            onError: ex => Dispatcher.BeginInvoke(() =>
            {
                _viewModel.MicTestResultText = $"Microphone test failed: {ex.Message}";
                _viewModel.MicTestResultColor = "#B42318";
            }));
        try
        {
            monitor.Start();
        }
        catch
        {
            // A monitor that fails to start is not kept, so the next click starts afresh.
            monitor.Dispose();
            return;
        }

        _micMonitor = monitor;
        _viewModel.MicMeterRunning = true;
    }

    private void StopMicTest()
    {
        _micMonitor?.Dispose();
        _micMonitor = null;
        _viewModel.MicMeterRunning = false;
        _viewModel.MicMeterText = "Microphone test: idle";
    }

    private void StopAudioTests()
    {
        _speakerTestCts?.Cancel();
        StopMicTest();
    }
}
