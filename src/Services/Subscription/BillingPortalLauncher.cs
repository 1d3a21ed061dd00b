using System.Windows;
using SalonManagement.Views.Billing;

namespace SalonManagement.Services.Subscription;

/// <summary>Opens the billing portal in its in-app window (a blank URL shows the pricing page).</summary>
public sealed class BillingPortalLauncher
{
    public void Open(string? url)
        => new BillingPortalWindow(url ?? string.Empty) { Owner = Application.Current?.MainWindow }.Show();
}
