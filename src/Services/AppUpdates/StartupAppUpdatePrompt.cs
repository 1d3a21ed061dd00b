using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using SalonManagement.Configuration;

namespace SalonManagement.Services.AppUpdates;

/// <summary>
/// The update check at start (at most AppUpdate:StartupUpdateCheckTimeoutSeconds): when a newer
/// version is out, the kiosk asks, and a yes opens the Store page or the download page. Nothing
/// here can stop the start.
/// </summary>
public static class StartupAppUpdatePrompt
{
    public static async Task RunAsync(IAppUpdateCheckService updates, AppUpdateOptions options)
    {
        try
        {
            var owner = Application.Current?.MainWindow is { } window ? new WindowInteropHelper(window).Handle : 0;
            var result = await updates.CheckForUpdatesAsync(
                    options.SideloadUpdateManifestUrl,
                    owner,
                    TimeSpan.FromSeconds(Math.Max(1, options.StartupUpdateCheckTimeoutSeconds)))
                .ConfigureAwait(true);
            if (!result.HasUpdate) return;

            var what = result.RemoteVersion is null ? "A new version" : $"Version {result.RemoteVersion}";
            if (!await App.KioskConfirm.ConfirmAsync(
                    "Update available",
                    $"{what} of Salon Management is available ({result.ChannelLabel}). Open it now?",
                    "Update",
                    "Later").ConfigureAwait(true))
                return;

            var target = !string.IsNullOrWhiteSpace(result.StoreProductId)
                ? $"ms-windows-store://pdp/?ProductId={result.StoreProductId}"
                : string.IsNullOrWhiteSpace(result.SideloadDownloadPageUrl)
                    ? options.FallbackDownloadPageUrl
                    : result.SideloadDownloadPageUrl;
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // An update check that fails leaves the program as it is.
        }
    }
}
