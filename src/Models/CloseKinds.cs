/*
 * String codes for how a shift was closed or abandoned. The values mix styles (upper snake case,
 * Pascal case, a spaced phrase), so each one must be used exactly as written.
 */
namespace SalonManagement.Models;

public static class ShiftCloseKinds
{
    public const string AutoClose = "AUTO_CLOSE";

    public const string Manual = "MANUAL";

    public const string Finalized = "FINALIZED";

    public const string ManualClockOut = "MANUAL_CLOCK_OUT";

    /// <summary>
    /// Unlike the other values here, this one is a spaced, title-cased phrase rather than an
    /// upper-case code.
    /// </summary>
    public const string BusinessClosingTime = "Business Closing Time";

    public const string Temporary = "TEMPORARY";

    /// <summary>
    /// AutoShiftClose and AutoClose are separate codes with different text.
    /// </summary>
    public const string AutoShiftClose = "AUTO_SHIFT_CLOSE";

    public const string ActualLogoutOverride = "ACTUAL_LOGOUT_OVERRIDE";
}

public static class ShiftAbandonKinds
{
    /// <summary>
    /// Each outcome has a matching Audit constant below that names its audit factor.
    /// </summary>
    public const string RemindAtClose = "RemindAtClose";
    public const string AbandonedAfterGrace = "AbandonedAfterGrace";

    /// <summary>Audit factor explaining a <see cref="RemindAtClose"/> outcome.</summary>
    public const string AuditRemind = "ShiftLeaveReminder";
    /// <summary>Audit factor explaining an <see cref="AbandonedAfterGrace"/> outcome.</summary>
    public const string AuditAbandoned = "ShiftAbandonedLeave";
}
