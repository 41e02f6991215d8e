/*
 * Holds the state of a four-step setup wizard: compliance acceptance, license validation with a
 * credit count, audio capture calibration with microphone testing, and a final step. Each
 * [ObservableProperty] field becomes a bindable property through the CommunityToolkit source
 * generator. The computed properties have no backing field, so the partial On...Changed hooks
 * raise PropertyChanged for whichever computed values depend on the field that changed. CanGoNext
 * gates forward movement per step. Editing the license key clears any earlier validation, and
 * changing the capture device clears any earlier calibration result.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalbeVik.Windows.ViewModels;

public partial class OnboardingViewModel : ObservableObject
{
    /// <summary>
    /// ProgressText and IsFinalStep are derived from this count, but the CanGoNext switch lists
    /// steps 0 to 3 by hand, so changing the count also means updating that switch.
    /// </summary>
    public const int TotalSteps = 4;

    public ObservableCollection<string> CaptureDevices { get; } = new();
    public ObservableCollection<string> MicDevices { get; } = new();

    [ObservableProperty]
    private int currentStepIndex;

    [ObservableProperty]
    private bool complianceAccepted;

    [ObservableProperty]
    private string licenseKey = string.Empty;

    [ObservableProperty]
    private bool isLicenseValid;

    [ObservableProperty]
    private bool isLicenseValidationRunning;

    [ObservableProperty]
    private int? creditsRemaining;

    [ObservableProperty]
    private string licenseStatusText = "Enter your license key and validate to continue.";

    [ObservableProperty]
    private string captureDeviceName = string.Empty;

    [ObservableProperty]
    private string micDeviceName = string.Empty;

    [ObservableProperty]
    private double captureMeterLevel;

    [ObservableProperty]
    private string captureMeterText = "Play audio from your speakers to confirm loopback capture.";

    [ObservableProperty]
    private bool calibrationRunning;

    [ObservableProperty]
    private bool speakerTestRunning;

    [ObservableProperty]
    private bool audioCalibrationPassed;

    [ObservableProperty]
    private string calibrationStatusText = "Audio signal has not been confirmed yet.";

    [ObservableProperty]
    private string micMeterText = "Microphone test: idle";

    [ObservableProperty]
    private double micMeterLevel;

    [ObservableProperty]
    private bool micMeterRunning;

    [ObservableProperty]
    private string micTestResultText = "Not tested yet.";

    [ObservableProperty]
    private string micTestResultColor = "#5B6B84";

    [ObservableProperty]
    private string resumeText = string.Empty;

    [ObservableProperty]
    private string jobDescriptionText = string.Empty;

    [ObservableProperty]
    private string statusText = "Complete setup to start DalbeVik.";

    public int CurrentStepNumber => CurrentStepIndex + 1;
    /// <summary>
    /// Shows the zero-based index as one-based; for example, index 2 reads "Step 3 of 4".
    /// </summary>
    public string ProgressText => $"Step {CurrentStepIndex + 1} of {TotalSteps}";

    public bool CanGoBack => CurrentStepIndex > 0;
    public bool IsFinalStep => CurrentStepIndex == TotalSteps - 1;

    public string NextButtonText => IsFinalStep ? "Finish Setup" : "Next";

    /// <summary>
    /// A null count, meaning not yet validated, shows "--", while a count of 0 shows "0".
    /// </summary>
    public string CreditsRemainingText =>
        CreditsRemaining?.ToString() ?? "--";

    public bool CanValidateLicense => !IsLicenseValidationRunning;

    public string SpeakerTestButtonText => SpeakerTestRunning ? "Stop Test" : "Start Test";
    public string MicMeterButtonText => MicMeterRunning ? "Stop Test" : "Start Test";

    /// <summary>
    /// Step 1 needs a valid license and a known credit count; a count of 0 still passes because
    /// only null is rejected. Any index outside 0 to 3 returns false.
    /// </summary>
    public bool CanGoNext => CurrentStepIndex switch
    {
        0 => ComplianceAccepted,
        1 => IsLicenseValid && CreditsRemaining is not null,
        2 => AudioCalibrationPassed,
        3 => true,
        _ => false
    };

    /// <summary>
    /// Computed properties never raise their own notifications, so every value derived from the
    /// step index must be raised here or bound controls keep stale values.
    /// </summary>
    partial void OnCurrentStepIndexChanged(int value)
    {
        OnPropertyChanged(nameof(CurrentStepNumber));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(IsFinalStep));
        OnPropertyChanged(nameof(NextButtonText));
        OnPropertyChanged(nameof(CanGoNext));
    }

    partial void OnComplianceAcceptedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanGoNext));
    }

    /// <summary>
    /// Any edit to the key discards the earlier result, so the user must validate again. These
    /// assignments also run their own change hooks, which raise CanGoNext again.
    /// </summary>
    partial void OnLicenseKeyChanged(string value)
    {
        IsLicenseValid = false;
        CreditsRemaining = null;
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CreditsRemainingText));
    }

    partial void OnIsLicenseValidChanged(bool value)
    {
        OnPropertyChanged(nameof(CanGoNext));
    }

    partial void OnIsLicenseValidationRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(CanValidateLicense));
    }

    partial void OnCreditsRemainingChanged(int? value)
    {
        OnPropertyChanged(nameof(CreditsRemainingText));
        OnPropertyChanged(nameof(CanGoNext));
    }

    /// <summary>
    /// A new device invalidates a signal confirmed on the old one, so calibration must pass again
    /// before step 2 can advance.
    /// </summary>
    partial void OnCaptureDeviceNameChanged(string value)
    {
        ResetAudioCalibrationState();
    }

    partial void OnSpeakerTestRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(SpeakerTestButtonText));
    }

    partial void OnAudioCalibrationPassedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanGoNext));
    }

    partial void OnMicMeterRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(MicMeterButtonText));
    }

    /// <summary>
    /// These texts match the field initializers, so any wording change must be made in both places
    /// to keep the reset state identical to the initial one.
    /// </summary>
    private void ResetAudioCalibrationState()
    {
        AudioCalibrationPassed = false;
        CaptureMeterLevel = 0;
        CaptureMeterText = "Play audio from your speakers to confirm loopback capture.";
        CalibrationStatusText = "Audio signal has not been confirmed yet.";
        OnPropertyChanged(nameof(CanGoNext));
    }
}
