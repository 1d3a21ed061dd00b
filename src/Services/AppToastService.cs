/*
 * Forwards each non-blank message, trimmed, to the subscribers of ToastRequested; null or blank
 * messages are dropped.
 */
namespace SalonManagement.Services;

public sealed class AppToastService : SalonManagement.Services.Interfaces.IAppToastService
{
    public event System.Action<string> ToastRequested;

    public void Show(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        this.ToastRequested?.Invoke(message.Trim());
    }
}
