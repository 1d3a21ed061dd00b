/*
 * Creates a WebView2 environment on the default runtime with a separate user-data folder per
 * profile under local application data, so each profile keeps its own browser state.
 */
using Microsoft.Web.WebView2.Core;

namespace SalonManagement.Services.Ui;

/// <summary>WebView2 environments with their user data under %LOCALAPPDATA%\SalonManagement\WebView2\{profile}.</summary>
public static class WebView2HostHelper
{
    public static Task<CoreWebView2Environment> CreateEnvironmentAsync(string profile)
        => CoreWebView2Environment.CreateAsync(
            null,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SalonManagement",
                "WebView2",
                profile));
}
