using NAudio.CoreAudioApi;
using NAudio.Wave;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Services.Audio;

public enum CaptureDeviceKind
{
    WaveInInput,
    WasapiOutput
}

/// <summary>
/// A capture source: a wave-in input by index, or a render endpoint captured through WASAPI
/// loopback by its endpoint id.
/// </summary>
public sealed class CaptureDeviceDescriptor
{
    public string Name { get; init; } = string.Empty;
    public CaptureDeviceKind Kind { get; init; }
    public string? LoopbackDeviceId { get; init; }
    public int? InputDeviceIndex { get; init; }
}

public static class AudioDeviceService
{
    private const string LoopbackSuffix = " [Loopback]";

    public static IReadOnlyList<string> ListCaptureDeviceNames(bool includeLoopback)
    {
        return ListCaptureDevices(includeLoopback).Select(device => device.Name).ToList();
    }

    public static IReadOnlyList<string> ListInputDeviceNames()
    {
        return ListCaptureDevices(false).Select(device => device.Name).ToList();
    }

    /// <summary>
    /// Matches as PreflightChecker does, by a case-insensitive part of the name; a blank name takes
    /// the default render endpoint's loopback.
    /// </summary>
    public static CaptureDeviceDescriptor ResolveCaptureDevice(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return new CaptureDeviceDescriptor
            {
                Name = device.FriendlyName + LoopbackSuffix,
                Kind = CaptureDeviceKind.WasapiOutput,
                LoopbackDeviceId = device.ID
            };
        }

        var devices = ListCaptureDevices(true);
        return devices.FirstOrDefault(device => device.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException(
                   $"Capture device '{name}' not found. Available: {string.Join(", ", devices.Select(device => device.Name))}");
    }

    public static bool LooksLikeLoopbackDevice(string deviceName) => PreflightChecker.LooksLikeVirtualCable(deviceName);

    public static bool LooksLikeMicrophoneDevice(string deviceName) => PreflightChecker.LooksLikeMicrophone(deviceName);

    private static List<CaptureDeviceDescriptor> ListCaptureDevices(bool includeLoopback)
    {
        var devices = new List<CaptureDeviceDescriptor>();
        for (var index = 0; index < WaveInEvent.DeviceCount; index++)
        {
            devices.Add(new CaptureDeviceDescriptor
            {
                Name = WaveInEvent.GetCapabilities(index).ProductName,
                Kind = CaptureDeviceKind.WaveInInput,
                InputDeviceIndex = index
            });
        }

        if (!includeLoopback)
        {
            return devices;
        }

        using var enumerator = new MMDeviceEnumerator();
        foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (endpoint)
            {
                devices.Add(new CaptureDeviceDescriptor
                {
                    Name = endpoint.FriendlyName + LoopbackSuffix,
                    Kind = CaptureDeviceKind.WasapiOutput,
                    LoopbackDeviceId = endpoint.ID
                });
            }
        }

        return devices;
    }
}
