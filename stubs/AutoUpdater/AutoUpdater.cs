// Stand-in for the AutoUpdater class of the Autoupdater.NET.Official package, which is not served
// here: only the members that OtaUpdateService uses, written from that caller.
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;

namespace AutoUpdaterDotNET;

public static class AutoUpdater
{
    public static bool ShowSkipButton { get; set; } = true;
    public static bool ShowRemindLaterButton { get; set; } = true;
    public static bool RunUpdateAsAdmin { get; set; } = true;
    public static bool ReportErrors { get; set; }
    public static string? HttpUserAgent { get; set; }

    /// <summary>
    /// Reads the manifest's item (version and url) in the background; a newer version than the
    /// running program's is offered to the user, who may open its download.
    /// </summary>
    public static void Start(string appCastUrl)
    {
        var installed = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version ?? new Version(0, 0);
        _ = Task.Run(async () =>
        {
            try
            {
                var (version, url) = await ReadManifestAsync(appCastUrl);
                if (version > installed)
                {
                    OnDispatcher(() =>
                    {
                        var answer = MessageBox.Show(
                            $"Version {version} is available (you have {installed}). Open the download now?",
                            "Update available",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);
                        if (answer == MessageBoxResult.Yes)
                        {
                            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                        }
                    });
                }
            }
            catch (Exception ex) when (ReportErrors)
            {
                OnDispatcher(() => MessageBox.Show(ex.Message, "Update check failed", MessageBoxButton.OK, MessageBoxImage.Error));
            }
            catch
            {
                // ReportErrors is off: a failed check stays silent.
            }
        });
    }

    private static async Task<(Version Version, string Url)> ReadManifestAsync(string appCastUrl)
    {
        using var client = new HttpClient();
        if (!string.IsNullOrWhiteSpace(HttpUserAgent))
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd(HttpUserAgent);
        }

        var document = XDocument.Parse(await client.GetStringAsync(appCastUrl));
        var item = document.Root?.Name.LocalName == "item" ? document.Root : document.Descendants("item").First();
        return (Version.Parse(item.Element("version")!.Value.Trim()), item.Element("url")!.Value.Trim());
    }

    private static void OnDispatcher(Action action)
    {
        if (Application.Current?.Dispatcher is { } dispatcher)
        {
            dispatcher.Invoke(action);
        }
    }
}
