/*
 * Toast contract: a Show method and a ToastRequested event carrying a message string.
 */
namespace SalonManagement.Services.Interfaces;

public interface IAppToastService
{
    event Action<string>? ToastRequested;
    void Show(string message);
}
