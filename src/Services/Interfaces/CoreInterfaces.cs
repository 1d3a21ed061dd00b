/*
 * Defines the data and result types passed around by appointment scheduling and by staff PIN
 * checks on kiosk terminals. The records describe bookable slots, placement outcomes and existing
 * bookings that take up time on the schedule. The two result classes are built through static
 * factory methods, and each factory sets its own combination of flags. A caller can tell the
 * outcomes apart by Ok, OpenTicketScan and ReturnToFloor without having to compare message text.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// MaxOnlinePartySize and SalonBookable default to 0 and false when a caller omits them.
/// </summary>
public sealed record AppointmentSlotOffer(
    TimeSpan Start,
    string Label,
    bool IsOpen,
    int FreeCount,
    int MaxOnlinePartySize = 0,
    bool SalonBookable = false);

/// <summary>
/// EmployeeId is nullable, so a result can carry CanBook without naming an employee. FreeCapacity,
/// MaxOnlinePartySize and RequiresCall default to 0, 0 and false.
/// </summary>
public sealed record AppointmentPlaceResult(
    bool CanBook,
    int? EmployeeId,
    string Message,
    int FreeCapacity = 0,
    int MaxOnlinePartySize = 0,
    bool RequiresCall = false);

/// <summary>Existing booking that occupies time on the schedule.</summary>
public sealed record AppointmentBusyBlock(
    int AppointmentId,
    DateTime Start,
    int DurationMinutes,
    int? EmployeeId,
    int PartySize = 1);

/// <summary>Staff PIN matched on a kiosk terminal.</summary>
public sealed class StaffArrivalResult
{
    /// <summary>
    /// Ok is true for results from Dashboard, FloorNotice and TicketScan, and false only for
    /// results from Fail.
    /// </summary>
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>Show the ticket-scan overlay on the current terminal.</summary>
    public bool OpenTicketScan { get; init; }

    /// <summary>Stay on the floor page and show a staff notice instead of navigating to dashboard.</summary>
    public bool ReturnToFloor { get; init; }

    public bool JustClockedIn { get; init; }
    /// <summary>
    /// The factories leave this null only in Fail results.
    /// </summary>
    public Employee? Employee { get; init; }
    public IReadOnlyList<Employee>? Ambiguous { get; init; }

    /// <summary>
    /// Fail leaves Employee null and both navigation flags false. Ambiguous stays null unless a
    /// list is passed.
    /// </summary>
    public static StaffArrivalResult Fail(string message, IReadOnlyList<Employee>? ambiguous = null)
        => new() { Ok = false, Message = message, Ambiguous = ambiguous };

    /// <summary>
    /// Dashboard sets neither OpenTicketScan nor ReturnToFloor, which tells it apart from the other
    /// two success results.
    /// </summary>
    public static StaffArrivalResult Dashboard(
        Employee employee,
        string message,
        bool justClockedIn = false)
        => new() { Ok = true, Message = message, Employee = employee, JustClockedIn = justClockedIn };

    /// <summary>
    /// This differs from Dashboard only by setting ReturnToFloor to true.
    /// </summary>
    public static StaffArrivalResult FloorNotice(
        Employee employee,
        string message,
        bool justClockedIn = false)
        => new() { Ok = true, Message = message, ReturnToFloor = true, Employee = employee, JustClockedIn = justClockedIn };

    /// <summary>
    /// Unlike Dashboard and FloorNotice, justClockedIn has no default here and comes before
    /// message.
    /// </summary>
    public static StaffArrivalResult TicketScan(Employee employee, bool justClockedIn, string message)
        => new()
        {
            Ok = true,
            Message = message,
            OpenTicketScan = true,
            JustClockedIn = justClockedIn,
            Employee = employee
        };
}

/// <summary>Staff PIN verification for terminal checks.</summary>
public sealed class StaffPinResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    public Employee? Employee { get; init; }
    public IReadOnlyList<Employee>? Ambiguous { get; init; }

    /// <summary>
    /// This mirrors StaffArrivalResult.Fail, with Employee null and Ambiguous set only when a list
    /// is passed.
    /// </summary>
    public static StaffPinResult Fail(string message, IReadOnlyList<Employee>? ambiguous = null)
        => new() { Ok = false, Message = message, Ambiguous = ambiguous };

    /// <summary>
    /// Match leaves Message as an empty string.
    /// </summary>
    public static StaffPinResult Match(Employee employee)
        => new() { Ok = true, Employee = employee };
}
