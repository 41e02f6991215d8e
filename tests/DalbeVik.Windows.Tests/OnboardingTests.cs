/*
 * Covers onboarding persistence and the setup wizard's view model. The state service stores a
 * version key in the same JSON settings file that holds other settings, and reads completion back
 * from a flag that accepts several boolean spellings. The view model enables Next per step from
 * its own flags, and drops a step's check when the input that check was based on changes.
 */
using DalbeVik.Windows.Services;
using DalbeVik.Windows.Utils;
using DalbeVik.Windows.ViewModels;

namespace DalbeVik.Windows.Tests;

public sealed class OnboardingTests
{
    [Fact]
    public void MarkCompleted_IsReadBackAndKeepsOtherSettings()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("dalbevik-onboarding-").FullName, "settings.json");
        LocalSettingsStore.Save(new Dictionary<string, object?> { ["AUDIO_DEVICE_NAME"] = "Speakers" }, path);
        // A settings file with other keys but no completion flag reads as not completed.
        Assert.False(OnboardingStateService.HasCompletedOnboarding(path));

        OnboardingStateService.MarkCompleted(path);

        Assert.True(OnboardingStateService.HasCompletedOnboarding(path));
        var stored = LocalSettingsStore.Load(path);
        Assert.Equal("Speakers", stored["AUDIO_DEVICE_NAME"]);
        // MarkCompleted merges into the file: the saved device name survives next to the new
        // version key.
        Assert.Equal(OnboardingStateService.CurrentVersion, stored[OnboardingStateService.VersionKey]);
    }

    [Theory]
    [InlineData("\"Yes\"", true)]
    [InlineData("1", true)]
    [InlineData("\"on\"", true)]
    [InlineData("\"done\"", false)]
    [InlineData("false", false)]
    public void HasCompletedOnboarding_AcceptsTheBooleanSpellings(string json, bool expected)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("dalbevik-onboarding-").FullName, "settings.json");
        // Raw JSON is written so that the value's JSON type (string, number or boolean) reaches
        // the reader unchanged.
        File.WriteAllText(path, $"{{\"HAS_COMPLETED_ONBOARDING\": {json}}}");

        Assert.Equal(expected, OnboardingStateService.HasCompletedOnboarding(path));
    }

    [Fact]
    public void ViewModel_GatesEachStep()
    {
        var model = new OnboardingViewModel();
        // On step 0, Next waits only on compliance acceptance, and Back is off.
        Assert.False(model.CanGoNext);
        Assert.False(model.CanGoBack);
        model.ComplianceAccepted = true;
        Assert.True(model.CanGoNext);

        model.CurrentStepIndex = 1;
        // The step text is one-based over four steps.
        Assert.Equal("Step 2 of 4", model.ProgressText);
        model.IsLicenseValid = true;
        // Step 1 needs both a valid key and a known credit count. Zero credits is enough, so the
        // check is that a value is present, not that it is positive.
        Assert.False(model.CanGoNext);
        model.CreditsRemaining = 0;
        Assert.True(model.CanGoNext);

        model.CurrentStepIndex = 2;
        Assert.False(model.CanGoNext);
        model.AudioCalibrationPassed = true;
        Assert.True(model.CanGoNext);

        // Index 3 is the last step: Next becomes Finish Setup and needs no further check. Index 4
        // lies past the steps, so Next is off.
        model.CurrentStepIndex = 3;
        Assert.True(model.CanGoNext);
        Assert.Equal("Finish Setup", model.NextButtonText);
        model.CurrentStepIndex = 4;
        Assert.False(model.CanGoNext);
    }

    [Fact]
    public void ViewModel_EditingTheKeyOrDeviceDropsItsCheck()
    {
        var model = new OnboardingViewModel { CurrentStepIndex = 1, IsLicenseValid = true, CreditsRemaining = 12 };
        var raised = new List<string?>();
        model.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Changing the key clears both the validity and the credit count, and raises CanGoNext so
        // bound buttons refresh.
        model.LicenseKey = "OA-NEW";

        Assert.False(model.IsLicenseValid);
        Assert.Null(model.CreditsRemaining);
        Assert.Equal("--", model.CreditsRemainingText);
        Assert.Contains(nameof(OnboardingViewModel.CanGoNext), raised);

        model.AudioCalibrationPassed = true;
        model.CaptureMeterLevel = 0.4;
        // Changing the capture device clears the calibration result and zeroes the meter.
        model.CaptureDeviceName = "CABLE Output";

        Assert.False(model.AudioCalibrationPassed);
        Assert.Equal(0, model.CaptureMeterLevel);
        Assert.Equal("Audio signal has not been confirmed yet.", model.CalibrationStatusText);
    }
}
