/*
 * Defines the result and view types for ticket workflows: per-employee tip shares, outcomes of
 * scanning or looking up a ticket, a per-employee day board and an employee report. The scan and
 * lookup results come from static factories, which leave Ticket null on failure and set it on
 * success. The board and report types have init-only properties. Their text fields default to
 * placeholders such as a dash or "0 h", so unset values still display.
 */
#nullable enable

#pragma warning disable SA1402 // FileMayOnlyContainASingleType
using SalonManagement.Data;
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>Tip portion assigned to one employee when a ticket is settled.</summary>
public sealed class TicketTipShare
{
    public int EmployeeId { get; init; }

    /// <summary>
    /// Amount is the tip portion for the employee in EmployeeId, as one entry among the shares of a
    /// settled ticket.
    /// </summary>
    public decimal Amount { get; init; }
}

public sealed class TicketScanResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Action is empty on Fail and holds the caller's action string on Success.
    /// </summary>
    public string Action { get; init; } = string.Empty;
    /// <summary>
    /// Only Fail leaves Ticket null, so a true Ok guarantees a ticket.
    /// </summary>
    public DayTicketRow? Ticket { get; init; }
    /// <summary>The checkout transaction a completed sale wrote (0 when none), for refund and void.</summary>
    public int TransactionId { get; init; }

    /// <summary>
    /// Fail leaves TransactionId at 0, the same value Success uses when no transaction was written.
    /// </summary>
    public static TicketScanResult Fail(string message) => new() { Ok = false, Message = message };

    public static TicketScanResult Success(string action, string message, DayTicketRow ticket, int transactionId = 0) =>
        new()
        {
            Ok = true,
            Action = action,
            Message = message,
            Ticket = ticket,
            TransactionId = transactionId
        };
}

public sealed class TicketLookupResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// On Fail, Status holds the enum's default value, so check Ok before reading it.
    /// </summary>
    public TicketStatus Status { get; init; }
    public DayTicketRow? Ticket { get; init; }

    public static TicketLookupResult Fail(string message) => new() { Ok = false, Message = message };

    /// <summary>
    /// Found copies ticket.Status into Status, so the two agree when the result is built.
    /// </summary>
    public static TicketLookupResult Found(DayTicketRow ticket, string message) =>
        new()
        {
            Ok = true,
            Message = message,
            Status = ticket.Status,
            Ticket = ticket
        };
}

public sealed class EmployeeDayBoard
{
    public string EmployeeName { get; init; } = string.Empty;

    public string Position { get; init; } = string.Empty;

    public IReadOnlyList<DayTicketRow> Tickets { get; init; } = [];

    /// <summary>
    /// LoginTime and LogoutTime are nullable, so a board can be built for someone with no recorded
    /// clock times.
    /// </summary>
    public DateTime? LoginTime { get; init; }

    public string WaitForNextTurnText { get; init; } = "—";

    public bool IsOnBreak { get; init; }

    public string DutyStatusText { get; init; } = "Off";

    public decimal TotalAmount { get; init; }

    public decimal TotalTips { get; init; }

    /// <summary>
    /// TotalTurns is a decimal, so it can hold fractional turn totals, while OpenTickets and
    /// CompletedTickets are integer counts.
    /// </summary>
    public decimal TotalTurns { get; init; }

    public int OpenTickets { get; init; }

    public int CompletedTickets { get; init; }

    /// <summary>
    /// This is null when there is no next-turn figure. WaitForNextTurnText keeps its own dash
    /// default and is not derived from this value.
    /// </summary>
    public int? MinutesUntilNextTurn { get; init; }

    public string LastTurnTimeText { get; init; } = "—";

    public string AverageDurationText { get; init; } = "—";

    public DateTime? LogoutTime { get; init; }

    public decimal HoursWorked { get; init; }

    public decimal ServiceHours { get; init; }

    public decimal IdleHours { get; init; }

    /// <summary>
    /// ProductivityScore holds the number and ProductivityText the display form. Neither is
    /// computed from the other here.
    /// </summary>
    public decimal ProductivityScore { get; init; }

    public string HoursWorkedText { get; init; } = "0 h";

    public string ServiceHoursText { get; init; } = "0 h";

    public string IdleHoursText { get; init; } = "0 h";

    public string ProductivityText { get; init; } = "—";
}

/// <summary>
/// The hours and productivity fields repeat those on EmployeeDayBoard, with the same text defaults.
/// MatchCount sits beside Activities, and nothing here enforces that it equals the list length.
/// </summary>
public sealed class EmployeeReportResult
{
    public decimal TotalAmount { get; init; }

    public decimal TotalTips { get; init; }

    public decimal TotalTurns { get; init; }

    public int MatchCount { get; init; }

    public IReadOnlyList<DayTicketRow> Activities { get; init; } = [];

    public decimal HoursWorked { get; init; }

    public decimal ServiceHours { get; init; }

    public decimal IdleHours { get; init; }

    public decimal ProductivityScore { get; init; }

    public string HoursWorkedText { get; init; } = "0 h";

    public string ServiceHoursText { get; init; } = "0 h";

    public string IdleHoursText { get; init; } = "0 h";

    public string ProductivityText { get; init; } = "—";

    /// <summary>
    /// CategoryBreakdown and TechnicianHours hold preformatted strings rather than structured
    /// values.
    /// </summary>
    public IReadOnlyList<string> CategoryBreakdown { get; init; } = [];

    public IReadOnlyList<string> TechnicianHours { get; init; } = [];
}
