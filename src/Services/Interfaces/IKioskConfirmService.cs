/*
 * Kiosk dialogs: a yes/no confirmation that returns a bool and an acknowledgement whose button
 * text defaults to OK, both cancellable.
 */
namespace SalonManagement.Services.Interfaces;

public interface IKioskConfirmService
{
    Task<bool> ConfirmAsync(
        string title,
        string message,
        string yesText,
        string noText,
        CancellationToken cancellationToken = default);

    Task AcknowledgeAsync(
        string title,
        string message,
        string okText = "OK",
        CancellationToken cancellationToken = default);
}
