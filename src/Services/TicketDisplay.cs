using SalonManagement.Models;

namespace SalonManagement.Services;

/// <summary>Texts the day board, the queue and the reports show for a ticket.</summary>
public static class TicketDisplay
{
    /// <summary>The status word; it reads the same for every employee id a caller passes.</summary>
    public static string StatusText(TicketStatus status, int employeeId = 0) => status switch
    {
        TicketStatus.CheckedIn => "In Service",
        TicketStatus.Completed => "Completed",
        TicketStatus.Cancelled => "Cancelled",
        _ => "Waiting"
    };

    /// <summary>The status a row shows: every stored status is shown as it is.</summary>
    public static TicketStatus DisplayStatus(TicketStatus status) => status;

    /// <summary>The ticket number, or "T-{id}" for a ticket that has none.</summary>
    public static string TicketLabel(string? ticketNumber, int id)
        => string.IsNullOrWhiteSpace(ticketNumber) ? $"T-{id}" : ticketNumber;

    /// <summary>"7.5 h"; zero reads "0 h".</summary>
    public static string HoursText(decimal hours) => $"{hours:0.##} h";

    /// <summary>Revenue per hour worked, "$42.50/h", or a dash when there is none.</summary>
    public static string ProductivityText(decimal revenuePerHour)
        => revenuePerHour > 0 ? $"{revenuePerHour:C}/h" : "—";
}
