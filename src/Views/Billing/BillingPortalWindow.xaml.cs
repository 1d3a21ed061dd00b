/*
 * Shows a billing portal page in an embedded WebView2 control, or a fallback panel with an
 * open-in-browser option when the control cannot start. The constructor settles the URL once, and
 * the load, reload and external-open paths all use it. OnLoaded creates the WebView2 environment
 * through the shared helper, attaches it and navigates. Any startup failure swaps the web view for
 * the fallback panel.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using SalonManagement.Services.Ui;

namespace SalonManagement.Views.Billing;

/// <summary>
/// Hosts the cloud billing member portal inside the desktop app. Falls back to
/// opening the portal in the external browser when the WebView2 runtime is
/// unavailable.
/// </summary>
public partial class BillingPortalWindow : Window
{
    private readonly string _portalUrl;
    private bool _initialized;

    public BillingPortalWindow(string portalUrl)
    {
        // A blank or whitespace-only URL falls back to a fixed pricing page; any other value is
        // used trimmed.
        _portalUrl = string.IsNullOrWhiteSpace(portalUrl)
            ? "https://vendor.example/salon-management.html#pricing-section"
            : portalUrl.Trim();
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once. The flag is set before the first await, so a repeat
        // event, even one during startup, never starts a second initialization.
        if (_initialized) return;
        _initialized = true;

        try
        {
            var env = await WebView2HostHelper.CreateEnvironmentAsync("billing");
            // CoreWebView2 is null until this await completes, so Navigate must come after it.
            await PortalWebView.EnsureCoreWebView2Async(env);
            PortalWebView.CoreWebView2.Navigate(_portalUrl);
            StatusText.Text = "Signed in — subscribe below.";
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // A missing runtime gets its own message; any other failure shows the exception text.
            ShowRuntimeFallback("WebView2 Runtime is not installed on this PC.");
        }
        catch (Exception ex)
        {
            ShowRuntimeFallback("Unable to open the in-app site: " + ex.Message);
        }
    }

    private void ShowRuntimeFallback(string message)
    {
        PortalWebView.Visibility = Visibility.Collapsed;
        RuntimeFallbackMessage.Text = message;
        RuntimeFallbackPanel.Visibility = Visibility.Visible;
        StatusText.Text = "Open in browser instead.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // CoreWebView2 stays null when startup failed, so in the fallback state Refresh does
            // nothing.
            if (PortalWebView.CoreWebView2 is not null)
                PortalWebView.CoreWebView2.Reload();
        }
        catch
        {
            // ignore
        }
    }

    private void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With UseShellExecute the URL goes to the shell's default handler, normally the
            // browser.
            Process.Start(new ProcessStartInfo { FileName = _portalUrl, UseShellExecute = true });
        }
        catch
        {
            StatusText.Text = "Could not open the external browser.";
        }
    }
}
