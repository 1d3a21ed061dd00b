/*
 * Kiosk LAN client: fetches a check-in ticket by code (nullable result) and tests connectivity
 * with optional URL and PIN overrides.
 */
namespace SalonManagement.Services.Interfaces;

public interface IKioskLanClient
{
    Task<SalonCheckinLocalTicket?> GetTicketAsync(string code, CancellationToken cancellationToken = default);
    Task<KioskLanTestResult> TestConnectionAsync(string? urlOverride = null, string? pinOverride = null, CancellationToken cancellationToken = default);
}
