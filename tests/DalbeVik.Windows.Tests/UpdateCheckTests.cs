/*
 * Tests two static OtaUpdateService helpers: which argument sets allow an update check, and how
 * the manifest URL comes from an environment variable. The collection groups these with other
 * process-state tests so they don't run in parallel.
 */
using DalbeVik.Windows.Services;

namespace DalbeVik.Windows.Tests;

[Collection(ProcessStateCollection.Name)]
public sealed class UpdateCheckTests
{
    /// <summary>
    /// No arguments and UI flags expect a check; device-name queries and support-bundle export
    /// expect none.
    /// </summary>
    [Theory]
    [InlineData(new string[0], true)]
    [InlineData(new[] { "--run-dalbevik", "--show-settings" }, true)]
    [InlineData(new[] { "--overlay-demo" }, true)]
    [InlineData(new[] { "--device-name", "x", "--ASK", "q" }, false)]
    [InlineData(new[] { "--export-support-bundle" }, false)]
    public void ShouldCheckForUpdates_SkipsHeadlessModes(string[] args, bool expected)
    {
        Assert.Equal(expected, OtaUpdateService.ShouldCheckForUpdates(args));
    }

    [Theory]
    [InlineData(null, "https://updates.example/update.xml")]
    [InlineData("ftp://updates.example/update.xml", "https://updates.example/update.xml")]
    [InlineData("updates/update.xml", "https://updates.example/update.xml")]
    [InlineData("http://app.legacy-updates.example:8080/feed.xml", "https://updates.example/feed.xml")]
    [InlineData("http://api.legacy-updates.example", "https://updates.example/update.xml")]
    [InlineData("http://127.0.0.1:9000", "http://127.0.0.1:9000/update.xml")]
    public void ResolveManifestUrl_MovesLegacyHostsAndRefusesNonHttpValues(string? value, string expected)
    {
        using var sandbox = new ProcessSandbox(("DALBEVIK_UPDATE_MANIFEST_URL", value));

        Assert.Equal(expected, OtaUpdateService.ResolveManifestUrl());
    }
}
