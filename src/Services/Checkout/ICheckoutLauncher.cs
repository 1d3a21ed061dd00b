/*
 * Launches finish or checkout for a turn and employee; finishing may yield null, and checkout
 * returns a bool.
 */
using SalonManagement.Views;

namespace SalonManagement.Services.Checkout;

public interface ICheckoutLauncher
{
    Task<SalonManagement.Services.Interfaces.TicketScanResult?> TryFinishAsync(int turnId, int employeeId, decimal? tipHint);
    Task<bool> TryCheckOutAsync(int turnId, int employeeId, decimal? tipHint, bool splitTip);
}
