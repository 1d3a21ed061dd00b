/*
 * Reports whether a kiosk network test passed, with a message to show.
 */
namespace SalonManagement.Services.Interfaces;

public sealed class KioskLanTestResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
}
