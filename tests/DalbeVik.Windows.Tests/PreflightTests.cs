/*
 * Drives the preflight checker with fixed device lists instead of the machine's devices, and
 * compares only the returned issue codes in their order. The class joins the process-state
 * collection because its sandbox changes the working directory and the environment, and because a
 * license key saved by one test is read back by the checker. It also covers the report text and
 * the name heuristics that tell virtual cables from microphones.
 */
using DalbeVik.Windows.Services;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Tests;

[Collection(ProcessStateCollection.Name)]
public sealed class PreflightTests
{
    private static readonly string[] Captures = { "Microphone Array (Realtek)", "Speakers (Realtek) [Loopback]" };
    private static readonly string[] Mics = { "Microphone Array (Realtek)" };

    /// <summary>
    /// Every call turns on the mic VAD check and passes the one-entry mic list; captures falls back
    /// to the two-entry list unless given.
    /// </summary>
    private static List<string> Codes(AppConfig config, string? capture = null, string? mic = null, bool stt = true, bool llm = true,
        IReadOnlyList<string>? captures = null)
    {
        return PreflightChecker.RunPreflightChecks(config, capture, mic, stt, llm, checkMicVad: true,
                captureDevices: captures ?? Captures, micDevices: Mics)
            .Select(issue => issue.Code)
            .ToList();
    }

    [Fact]
    public void Preflight_ReportsMissingKeysAndFiles()
    {
        using var sandbox = new ProcessSandbox();
        var config = new AppConfig
        {
            ResumePath = sandbox.PathOf("resume.pdf"),
            JobDescriptionPath = sandbox.PathOf("job.docx"),
            AudioDeviceName = "loopback",
        };

        // Paths that are named but do not exist give missing-file issues, and the code order is
        // part of what is checked.
        Assert.Equal(
            new[] { "missing_deepgram_key", "missing_license_key", "missing_resume_file", "missing_job_description_file" },
            Codes(config));

        LicenseService.SaveLicenseKey("OA-TEST-0000");
        // Pasted resume and job text covers for files that still do not exist; with the saved key
        // and an API key, nothing is left to report.
        var configured = new AppConfig
        {
            DeepgramApiKey = "dg-key",
            ResumePath = config.ResumePath,
            ResumeText = "pasted resume",
            JobDescriptionPath = config.JobDescriptionPath,
            JobDescriptionText = "pasted job",
            AudioDeviceName = "loopback",
        };
        Assert.Empty(Codes(configured));
    }

    [Fact]
    public void Preflight_ChecksTheCaptureAndMicDevices()
    {
        using var sandbox = new ProcessSandbox();
        var config = new AppConfig { DeepgramApiKey = "dg-key", AudioDeviceName = "speakers", MicDeviceName = "headset" };

        // "CABLE" matches neither listed capture device. With no mic argument, the config's
        // "headset" matches no mic either, so both are reported.
        Assert.Equal(new[] { "capture_device_missing", "mic_device_missing" }, Codes(config, capture: "CABLE", llm: false));
        // A capture name matching the microphone entry is flagged. With transcription off, the
        // same setup passes, so this warning applies only when speech-to-text is on.
        Assert.Equal(new[] { "capture_device_likely_mic" }, Codes(config, capture: "microphone array", mic: "realtek", llm: false));
        Assert.Empty(Codes(config, capture: "microphone array", mic: "realtek", stt: false, llm: false));
        // When the only capture option is a microphone, no device looks like a virtual cable.
        Assert.Equal(new[] { "no_virtual_cable_detected" },
            Codes(new AppConfig { DeepgramApiKey = "dg-key" }, mic: "realtek", llm: false, captures: Mics));
    }

    [Fact]
    public void FormatReport_NumbersEachIssueWithItsRecommendation()
    {
        var issues = new List<PreflightIssue>
        {
            new() { Code = "a", Message = "First.", Recommendation = "Fix a." },
            new() { Code = "b", Message = "Second.", Recommendation = "Fix b." },
        };

        // An empty issue list gives the title followed by ": OK (no warnings)"; the next call uses
        // the default title.
        Assert.Equal("Check: OK (no warnings)", PreflightChecker.FormatReport(Array.Empty<PreflightIssue>(), "Check"));
        Assert.Equal(
            string.Join(Environment.NewLine, "DalbeVik Preflight: 2 warning(s)", "1. [a] First.", "   -> Fix a.", "2. [b] Second.", "   -> Fix b."),
            PreflightChecker.FormatReport(issues));
    }

    [Theory]
    [InlineData("CABLE Output (VB-Audio Virtual Cable)", true, false)]
    [InlineData("Monitor of Built-in Audio", true, false)]
    [InlineData("Headset Mic (USB)", false, true)]
    [InlineData("Mic 2 (Yeti)", false, true)]
    [InlineData("Mick's Speakers", false, false)]
    public void DeviceNameHeuristics_TellCablesFromMicrophones(string name, bool cable, bool microphone)
    {
        Assert.Equal(cable, PreflightChecker.LooksLikeVirtualCable(name));
        Assert.Equal(microphone, PreflightChecker.LooksLikeMicrophone(name));
    }
}
