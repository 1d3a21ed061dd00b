/*
 * Shows a modal kiosk dialog, either yes/no or acknowledge-only, and returns the choice as a task.
 * ShowAsync moves itself onto the WPF dispatcher when called off the UI thread. It sizes the
 * dialog over the loaded main window, or centers it at a fixed size. ShowDialog runs between the
 * presence service's PauseForModal and ResumeAfterModal, so motion and voice flows stay quiet
 * while the dialog is open.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SalonManagement.Services.Interfaces;
using KioskConfirmDialog = SalonManagement.Views.Dialogs.KioskConfirmDialog;

namespace SalonManagement.Services;

public sealed class KioskConfirmService : IKioskConfirmService
{
    private readonly IKioskPresenceService _presence;

    public KioskConfirmService(IKioskPresenceService presence)
    {
        _presence = presence;
    }

    /// <summary>
    /// Resolves true only when ShowDialog returns true; any other way of closing the dialog gives
    /// false.
    /// </summary>
    public Task<bool> ConfirmAsync(
        string title,
        string message,
        string yesText,
        string noText,
        CancellationToken cancellationToken = default)
        => ShowAsync(title, message, yesText, noText, acknowledgeOnly: false, cancellationToken);

    /// <summary>
    /// Uses the yes button as the OK label and discards the bool result.
    /// </summary>
    public async Task AcknowledgeAsync(
        string title,
        string message,
        string okText = "OK",
        CancellationToken cancellationToken = default)
        => await ShowAsync(title, message, okText, string.Empty, acknowledgeOnly: true, cancellationToken)
            .ConfigureAwait(true);

    private Task<bool> ShowAsync(
        string title,
        string message,
        string yesText,
        string noText,
        bool acknowledgeOnly,
        CancellationToken cancellationToken)
    {
        // With no running application there is nothing to show, so the call resolves false.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return Task.FromResult(false);

        if (!dispatcher.CheckAccess())
        {
            // Runs ShowAsync again on the UI thread; Unwrap flattens the nested task so callers
            // await the dialog result directly.
            return dispatcher.InvokeAsync(
                    () => ShowAsync(title, message, yesText, noText, acknowledgeOnly, cancellationToken),
                    System.Windows.Threading.DispatcherPriority.Normal,
                    cancellationToken)
                .Task.Unwrap();
        }

        // Checked only here; once ShowDialog starts, the token no longer affects the dialog.
        cancellationToken.ThrowIfCancellationRequested();

        var owner = Application.Current?.MainWindow;
        var dialog = new KioskConfirmDialog();
        if (acknowledgeOnly)
            dialog.ConfigureAcknowledge(title, message, yesText);
        else
            dialog.Configure(title, message, yesText, noText);

        if (owner is { IsLoaded: true })
        {
            dialog.Owner = owner;
            // Covers the owner but never goes below 640x480, e.g. a 500x400 owner gets a 640x480
            // dialog.
            dialog.Width = Math.Max(owner.ActualWidth, 640);
            dialog.Height = Math.Max(owner.ActualHeight, 480);
            dialog.Left = owner.Left;
            dialog.Top = owner.Top;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Width = 900;
            dialog.Height = 600;
        }

        // PauseForModal counts nesting, so it must be paired with the ResumeAfterModal in finally
        // even if ShowDialog throws.
        _presence.PauseForModal();
        try
        {
            var result = dialog.ShowDialog();
            return Task.FromResult(result == true);
        }
        finally
        {
            _presence.ResumeAfterModal();
        }
    }
}
