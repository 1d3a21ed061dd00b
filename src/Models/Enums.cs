/*
 * Core salon enumerations and string-code classes for appointments, tickets, turns, staff status,
 * pay, login, tips and language. Each enum's first member is its zero value and therefore its
 * default. The static classes hold upper-case text codes used for sources, business-day types and
 * payroll clock entries.
 */
namespace SalonManagement.Models;

public enum AppointmentStatus
{
    Scheduled,
    CheckedIn,
    InProgress,
    Completed,
    Cancelled,
    NoShow
}

/// <summary>
/// The zero member Waiting is the default ticket status.
/// </summary>
public enum TicketStatus
{
    Waiting,
    CheckedIn,
    Completed,
    Cancelled
}

public enum TurnType
{
    WalkIn,
    Appointment,
    Requested
}

/// <summary>
/// Duty status and floor status are separate enums with different members.
/// </summary>
public enum TechnicianDutyStatus
{
    Active,
    Break,
    Busy,
    Off,
    LateArrival,
    EarlyLeave
}

public enum TechnicianFloorStatus
{
    Available,
    Working,
    OnBreak,
    OffFloor
}

public enum SalaryType
{
    Hourly,
    Commission,
    Salary,
    Hybrid
}

public enum EmployeeRole
{
    Technician,
    Manager,
    Owner,
    Helper,
    Receptionist
}

public enum LoginMethod
{
    Passcode,
    QrCode,
    Face
}

public enum StaffLoginIntent
{
    Auto,
    ClockIn,
    ScanTicket,
    Dashboard
}

public enum TipRuleType
{
    Individual,
    Pooled,
    Split
}

public enum TurnRuleType
{
    RoundRobin,
    LeastTurns,
    SkillBased,
    TurnByServiceCategory,
    TurnByAmount,
    HybridSmartMode
}

/// <summary>
/// The form is spelled out as Form1099 because a C# identifier cannot start with a digit.
/// </summary>
public enum TaxForm
{
    W2,
    Form1099
}

public enum AppLanguage
{
    English,
    Vietnamese,
    Spanish
}

/// <summary>
/// LOCAL, ONLINE and CLIENTAPP have the same spelling as the codes in GiftCardSources.
/// </summary>
public static class AppointmentSources
{
    public const string Local = "LOCAL";
    public const string Online = "ONLINE";
    public const string ClientApp = "CLIENTAPP";
    public const string CallIn = "CALLIN";
    public const string StaffApp = "STAFFAPP";
}

public static class GiftCardSources
{
    public const string Local = "LOCAL";
    public const string Online = "ONLINE";
    public const string ClientApp = "CLIENTAPP";
}

public static class BusinessDayTypes
{
    public const string Open = "OPEN";
    public const string Closed = "CLOSED";
    public const string Holiday = "HOLIDAY";
    public const string Special = "SPECIAL";
    /// <summary>
    /// Closed and ClosedDay are distinct codes with different text.
    /// </summary>
    public const string ClosedDay = "CLOSED_DAY";
}

public static class PayrollClockSources
{
    public const string Manual = "MANUAL";
    /// <summary>
    /// AutoClose has the same AUTO_CLOSE text as ShiftCloseKinds.AutoClose.
    /// </summary>
    public const string AutoClose = "AUTO_CLOSE";
    public const string TimeClock = "TIME_CLOCK";
}
