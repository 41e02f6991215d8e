/*
 * Feeds CliParser argument lists and checks the CliOptions it returns. The tests cover flags and
 * values under a comma-decimal culture, the older ghost aliases and answer-style normalisation,
 * and the exact ArgumentException messages for missing or badly typed values.
 */
using System.Globalization;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Tests;

public sealed class CliParserTests
{
    [Fact]
    public void Parse_ReadsFlagsAndValues()
    {
        // "2.5" stays two and a half where the culture writes decimals with a comma.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        CliOptions options;
        try
        {
            // "--unknown-flag" is included, and Parse is expected to pass over it without
            // throwing.
            options = CliParser.Parse(new[]
            {
                "--transcribe-live", "--device-name", "CABLE Output", "--transcribe-seconds", "2.5", "--frame-ms", "40",
                "--mock-live-audio", "q.wav", "--mock-live-audio-loop", "--deepgram-reconnect-retries", "3", "--no-preflight",
                "--unknown-flag",
            });
        }
        finally
        {
            // The culture is restored in finally, so a throwing Parse cannot leave de-DE set for
            // other tests in the process.
            CultureInfo.CurrentCulture = culture;
        }

        Assert.True(options.TranscribeLive);
        Assert.Equal("CABLE Output", options.DeviceName);
        Assert.Equal(2.5, options.TranscribeSeconds);
        Assert.Equal(40, options.FrameMs);
        Assert.Equal("q.wav", options.MockLiveAudioPath);
        Assert.True(options.MockLiveAudioLoop);
        Assert.Equal(3, options.DeepgramReconnectRetries);
        Assert.True(options.NoPreflight);
        Assert.False(options.RunDalbeVik);
        // With no arguments, the frame size falls back to 20 ms.
        Assert.Equal(20, CliParser.Parse(Array.Empty<string>()).FrameMs);
    }

    [Fact]
    public void Parse_TakesTheLegacyAliasesAndUnderscoresTheAnswerStyle()
    {
        // The older --run-ghost and --ghost-seconds map to RunDalbeVik and DalbeVikSeconds, and
        // the hyphen in "deep-technical" becomes an underscore.
        var options = CliParser.Parse(new[] { "--run-ghost", "--ghost-seconds", "30", "--answer-style", "deep-technical" });

        Assert.True(options.RunDalbeVik);
        Assert.Equal(30, options.DalbeVikSeconds);
        Assert.Equal("deep_technical", options.AnswerStyle);
    }

    [Theory]
    [InlineData("--ask", "--ask requires a value.")]
    [InlineData("--ask  ", "--ask requires a value.")]
    [InlineData("--frame-ms ten", "--frame-ms expects an integer value.")]
    [InlineData("--temperature hot", "--temperature expects a numeric value.")]
    public void Parse_RefusesMissingAndBadValues(string args, string message)
    {
        // Splitting on single spaces turns "--ask  " into "--ask", "", "", so a blank value must
        // be refused just like a missing one.
        var parts = args.Split(' ');
        var error = Assert.Throws<ArgumentException>(() => CliParser.Parse(parts));

        Assert.Equal(message, error.Message);
    }
}
