/*
 * Checks configuration and audio devices before a session and reports problems as a list of coded
 * warnings instead of failing. RunPreflightChecks looks at the transcription and license keys, the
 * resume and job description files, the capture device and the microphone, using device lists
 * passed in or enumerated through AudioDeviceService. The name heuristics LooksLikeVirtualCable
 * and LooksLikeMicrophone tell loopback devices from microphones. FormatReport turns the collected
 * issues into a numbered text report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DalbeVik.Windows.Models;
using DalbeVik.Windows.Services;
using DalbeVik.Windows.Services.Audio;

namespace DalbeVik.Windows.Utils;

public static class PreflightChecker
{
    /// <summary>
    /// Case-insensitive substring match; the broad "virtual" keyword makes any name that contains
    /// it count, such as "Virtual Desktop Audio".
    /// </summary>
    public static bool LooksLikeVirtualCable(string deviceName)
    {
        var lowered = deviceName.ToLowerInvariant();
        string[] keywords =
        {
            "vb-cable",
            "virtual audio cable",
            "cable output",
            "blackhole",
            "loopback",
            "stereo mix",
            "what u hear",
            "monitor of",
            "soundflower",
            "virtual",
        };

        return keywords.Any(lowered.Contains);
    }

    public static bool LooksLikeMicrophone(string deviceName)
    {
        var lowered = deviceName.ToLowerInvariant();
        // Loopback names are excluded first, so "Microphone (VB-Audio Virtual Cable)" is not
        // treated as a microphone even though it contains "microphone".
        if (LooksLikeVirtualCable(lowered))
        {
            return false;
        }

        string[] keywords =
        {
            "microphone array",
            "microphone",
            "internal mic",
            "built-in mic",
            "headset mic",
            "webcam mic",
        };

        // A leading "mic " also counts, as in "Mic 2 (USB)"; "mic" elsewhere in a name counts only
        // inside one of the listed phrases.
        return keywords.Any(lowered.Contains) || lowered.StartsWith("mic ", StringComparison.Ordinal);
    }

    public static List<PreflightIssue> RunPreflightChecks(
        AppConfig config,
        string? captureDeviceName,
        string? micDeviceName,
        bool requireStt,
        bool requireLlm,
        bool checkMicVad,
        bool checkCaptureDevice = true,
        IReadOnlyList<string>? captureDevices = null,
        IReadOnlyList<string>? micDevices = null)
    {
        // Each check adds its issue and moves on, so one call reports all the problems found; an
        // empty list means no warnings.
        var issues = new List<PreflightIssue>();

        if (requireStt && string.IsNullOrWhiteSpace(config.DeepgramApiKey))
        {
            issues.Add(new PreflightIssue
            {
                Code = "missing_deepgram_key",
                Message = "DEEPGRAM_API_KEY is not set.",
                Recommendation = "Add DEEPGRAM_API_KEY in .env or Settings before live transcription.",
            });
        }

        // The license key is looked up only when an LLM is required.
        if (requireLlm && string.IsNullOrWhiteSpace(LicenseService.LoadLicenseKey()))
        {
            issues.Add(new PreflightIssue
            {
                Code = "missing_license_key",
                Message = "License key is not configured.",
                Recommendation = "Open Settings and save a valid DalbeVik license key.",
            });
        }

        // A missing resume file is reported only when no resume text is set; with text present,
        // the path is not checked.
        if (!string.IsNullOrWhiteSpace(config.ResumePath) && string.IsNullOrWhiteSpace(config.ResumeText))
        {
            if (!File.Exists(config.ResumePath))
            {
                issues.Add(new PreflightIssue
                {
                    Code = "missing_resume_file",
                    Message = $"Configured resume file does not exist: {config.ResumePath}",
                    Recommendation = "Update RESUME_PATH or paste resume content into Settings.",
                });
            }
        }

        if (!string.IsNullOrWhiteSpace(config.JobDescriptionPath) && string.IsNullOrWhiteSpace(config.JobDescriptionText))
        {
            if (!File.Exists(config.JobDescriptionPath))
            {
                issues.Add(new PreflightIssue
                {
                    Code = "missing_job_description_file",
                    Message = $"Configured job description file does not exist: {config.JobDescriptionPath}",
                    Recommendation = "Update JOB_DESCRIPTION_PATH or paste job context into Settings.",
                });
            }
        }

        if (checkCaptureDevice)
        {
            IReadOnlyList<string> devices;
            // A supplied list is used as it is, and no enumeration happens.
            if (captureDevices is not null)
            {
                devices = captureDevices;
            }
            else
            {
                try
                {
                    devices = AudioDeviceService.ListCaptureDeviceNames(true);
                }
                catch (Exception ex)
                {
                    // After a failed enumeration the list is empty, so a selected capture device
                    // is also reported missing, and with no selection the no-loopback warning
                    // follows as well.
                    devices = Array.Empty<string>();
                    issues.Add(new PreflightIssue
                    {
                        Code = "capture_device_probe_failed",
                        Message = $"Could not enumerate capture devices: {ex.Message}",
                        Recommendation = "Check audio driver setup and loopback permissions.",
                    });
                }
            }

            // The argument takes precedence over config; matching is a case-insensitive substring,
            // so "cable" matches "CABLE Output (VB-Audio Virtual Cable)".
            var selectedCapture = captureDeviceName ?? config.AudioDeviceName;
            if (!string.IsNullOrWhiteSpace(selectedCapture))
            {
                var exists = devices.Any(name => name.Contains(selectedCapture, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
                    issues.Add(new PreflightIssue
                    {
                        Code = "capture_device_missing",
                        Message = $"Capture device '{selectedCapture}' was not found. Available: {string.Join(", ", devices)}",
                        Recommendation = "Use --list-devices and select a matching device name.",
                    });
                }
                else if (requireStt && LooksLikeMicrophone(selectedCapture))
                {
                    issues.Add(new PreflightIssue
                    {
                        Code = "capture_device_likely_mic",
                        Message = $"Selected capture device '{selectedCapture}' looks like a microphone input, not interviewer loopback audio.",
                        Recommendation = "Set meeting speaker output to a loopback endpoint and set DalbeVik capture to that loopback device.",
                    });
                }
            }
            else if (!devices.Any(LooksLikeVirtualCable))
            {
                issues.Add(new PreflightIssue
                {
                    Code = "no_virtual_cable_detected",
                    Message = "No obvious virtual cable/loopback device was detected in capture devices.",
                    Recommendation = "Install VB-Cable/BlackHole and route interview audio through it.",
                });
            }
        }

        if (checkMicVad)
        {
            IReadOnlyList<string> mics;
            if (micDevices is not null)
            {
                mics = micDevices;
            }
            else
            {
                try
                {
                    mics = AudioDeviceService.ListInputDeviceNames();
                }
                catch (Exception ex)
                {
                    mics = Array.Empty<string>();
                    issues.Add(new PreflightIssue
                    {
                        Code = "mic_device_probe_failed",
                        Message = $"Could not enumerate microphone devices: {ex.Message}",
                        Recommendation = "Check microphone permissions and input device setup.",
                    });
                }
            }

            var selectedMic = micDeviceName ?? config.MicDeviceName;
            // Unlike the capture check, an empty microphone list skips the missing check, so a
            // failed enumeration yields only the probe-failure issue.
            if (!string.IsNullOrWhiteSpace(selectedMic) && mics.Count > 0)
            {
                var exists = mics.Any(name => name.Contains(selectedMic, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
                    issues.Add(new PreflightIssue
                    {
                        Code = "mic_device_missing",
                        Message = $"Mic device '{selectedMic}' was not found. Available: {string.Join(", ", mics)}",
                        Recommendation = "Use --list-mic-devices and select a matching microphone name.",
                    });
                }
            }
        }

        return issues;
    }

    /// <summary>
    /// Example: two issues with the default title give "DalbeVik Preflight: 2 warning(s)", then for
    /// each issue "1. [code] message" and an indented "-&gt; recommendation" line.
    /// </summary>
    public static string FormatReport(IReadOnlyList<PreflightIssue> issues, string title = "DalbeVik Preflight")
    {
        if (issues.Count == 0)
        {
            return $"{title}: OK (no warnings)";
        }

        var lines = new List<string>
        {
            $"{title}: {issues.Count} warning(s)",
        };

        for (var i = 0; i < issues.Count; i++)
        {
            var issue = issues[i];
            lines.Add($"{i + 1}. [{issue.Code}] {issue.Message}");
            lines.Add($"   -> {issue.Recommendation}");
        }

        // Lines are joined with the platform newline.
        return string.Join(Environment.NewLine, lines);
    }
}
