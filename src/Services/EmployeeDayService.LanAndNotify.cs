/*
 * Supports the employee-day service with a LAN ticket lookup that returns null on any error, a
 * mapping from free-text cloud status strings onto TicketStatus, a name fallback, and two
 * technician notifications that read open, non-cancelled turns from the database and start the
 * notify call without awaiting it.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Interfaces;
using System.Net.Http;
using System.Text.Json;

namespace SalonManagement.Services;

public partial class EmployeeDayService : IEmployeeDayService
{
    /// <summary>
    /// Fetch ticket data from the LAN peer.
    /// Silent on failure — returns null.
    /// </summary>
    private async Task<SalonCheckinLocalTicket?> TryLanTicketAsync(string code)
    {
        // Because every exception becomes null, callers cannot tell a failed fetch from a null
        // result.
        try { return await _lan.GetTicketAsync(code).ConfigureAwait(false); }
        catch { return null; }
    }

    private static TicketStatus MapCloudStatus(string status)
    {
        var s = (status ?? string.Empty).Trim();
        // Completed is tested first, so "Service completed" maps to Completed rather than
        // CheckedIn.
        if (s.Contains("complete", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Done", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Closed", StringComparison.OrdinalIgnoreCase))
            return TicketStatus.Completed;
        if (s.Contains("service", StringComparison.OrdinalIgnoreCase)
            || s.Contains("started", StringComparison.OrdinalIgnoreCase)
            || s.Equals("CheckedIn", StringComparison.OrdinalIgnoreCase))
            return TicketStatus.CheckedIn;
        // Null, blank or unrecognised statuses all fall through to Waiting.
        return TicketStatus.Waiting;
    }

    /// <summary>
    /// Gives the first non-blank value, trimmed, or "Guest" when every value is blank or none is
    /// passed.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "Guest";

    private async Task NotifyTurnPositionAsync(int employeeId, string customerName)
    {
        var count = await _db.Turns
            .CountAsync(t => t.EmployeeId == employeeId && !t.IsCompleted && t.Status != TicketStatus.Cancelled);
        // Only notifies when this is the technician's sole open turn; a count of 2 sends nothing.
        if (count == 1)
            _ = _notify.NotifyTechnicianTurnAsync(employeeId, count, customerName);
    }

    private async Task NotifyRemainingTurnsAsync(int employeeId)
    {
        var first = await _db.Turns
            .Where(t => t.EmployeeId == employeeId && !t.IsCompleted && t.Status != TicketStatus.Cancelled)
            .OrderBy(t => t.QueuePosition == 0 ? int.MaxValue : t.QueuePosition)
            .ThenBy(t => t.Timestamp)
            .FirstOrDefaultAsync();
        if (first is null) return;
        // A first turn with position 0 is reported as position 1.
        var pos  = first.QueuePosition > 0 ? first.QueuePosition : 1;
        _ = _notify.NotifyTechnicianTurnAsync(first.EmployeeId, pos, first.CustomerName);
    }
}
