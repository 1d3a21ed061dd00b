using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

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

    /// <summary>A board row from the primary technician's side (a completed flag wins over a stale status).</summary>
    public static DayTicketRow ToRow(Turn t)
    {
        var status = t.IsCompleted ? TicketStatus.Completed : t.Status;
        return new DayTicketRow
        {
            TurnId = t.Id,
            TicketNumber = TicketLabel(t.TicketNumber, t.Id),
            CustomerName = t.CustomerName,
            ServiceName = t.Service?.Name ?? "Service",
            ServiceId = t.ServiceId,
            Amount = t.IsDualTicket ? Math.Round(t.Price / 2m, 2) : t.Price,
            TicketPrice = t.Price,
            TipAmount = t.Tips.Where(x => x.EmployeeId == t.EmployeeId).Sum(x => x.Amount),
            TurnCredit = t.TurnCredit,
            Status = status,
            StatusText = StatusText(status, t.EmployeeId),
            CheckInText = t.CheckInTime?.ToString("t") ?? "—",
            CheckOutText = t.CheckOutTime?.ToString("t") ?? "—",
            TurnTypeText = t.TurnType.ToString(),
            IsDual = t.IsDualTicket,
            DualPartnerName = t.PartnerEmployee?.FullName ?? string.Empty,
            QueuePosition = t.QueuePosition,
            CanCheckIn = status == TicketStatus.Waiting,
            CanCheckOut = status is TicketStatus.Waiting or TicketStatus.CheckedIn,
            TechnicianName = t.Employee?.FullName ?? "Tech",
            PrimaryEmployeeId = t.EmployeeId,
            ActivityTime = t.Timestamp
        };
    }
}
