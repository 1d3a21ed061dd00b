/*
 * Data contracts for exchanges with a cloud service: appointments, mobile checkouts, time-clock
 * punches, technician day snapshots, marketing settings, the client directory and promo text, plus
 * an in-app snapshot of the technician floor. Most types are plain property bags.
 * CloudAppointmentDto is the exception: it accepts several alternative field names for the same
 * value and exposes Resolved* properties that choose among them. CloudAppointmentWriteResult is
 * built through its three factory methods, which pair each outcome kind with its message.
 */
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Several properties hold the same value under different names, so a payload may fill any one of
/// them; callers should read the Resolved* properties rather than the raw fields.
/// </summary>
public sealed class CloudAppointmentDto
{
    public string? Id { get; set; }
    public string? AppointmentId { get; set; }
    public string? ClientId { get; set; }
    public string? SalonId { get; set; }
    public string? ClientName { get; set; }
    public string? CustomerName { get; set; }
    public string? ClientPhone { get; set; }
    public string? CustomerPhone { get; set; }
    public string? Phone { get; set; }
    public string? ServiceId { get; set; }
    public string? ServiceType { get; set; }
    public string? ServiceName { get; set; }
    public string? TechnicianId { get; set; }
    public string? TechnicianName { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime ScheduledAt { get; set; }
    public DateTime AppointmentTime { get; set; }
    public DateTime EndTime { get; set; }
    public int DurationMinutes { get; set; }
    public string? Status { get; set; }
    public string? Notes { get; set; }
    public string? Source { get; set; }
    public string? LocalId { get; set; }
    public bool AssignLater { get; set; }
    public decimal DepositPaid { get; set; }
    /// <summary>
    /// Starts at 1, so an object whose PartySize is never set counts as a single guest.
    /// </summary>
    public int PartySize { get; set; } = 1;
    /// <summary>
    /// Prefers AppointmentId over Id and returns the trimmed value, or an empty string when both
    /// are blank; for example AppointmentId " " and Id " A7 " yield "A7".
    /// </summary>
    public string ResolvedId => First(AppointmentId, Id);
    public string ResolvedName => First(CustomerName, ClientName);
    /// <summary>
    /// Tries CustomerPhone, then ClientPhone, then Phone, so a customer number wins over the other
    /// two even when all three are set.
    /// </summary>
    public string ResolvedPhone => First(CustomerPhone, ClientPhone, Phone);
    public string ResolvedService => First(ServiceName, ServiceType);

    /// <summary>
    /// Takes the first of StartTime, ScheduledAt and AppointmentTime that is not default(DateTime),
    /// i.e. not DateTime.MinValue, and passes it through AsLocal; when all three are unset it
    /// returns default itself.
    /// </summary>
    public DateTime ResolvedStart
        => StartTime != default ? AsLocal(StartTime)
            : ScheduledAt != default ? AsLocal(ScheduledAt)
                : AppointmentTime != default ? AsLocal(AppointmentTime)
                    : default;

    /// <summary>
    /// Matches case-insensitive substrings in a fixed order, and the first hit wins. "Cancelled"
    /// gives Cancelled, "Checked In" gives CheckedIn, "In Progress" gives InProgress, and "NoShow"
    /// gives NoShow, but only because it contains none of the earlier keywords. Null, empty or
    /// unrecognised text falls through to Scheduled.
    /// </summary>
    public AppointmentStatus ResolvedStatus
    {
        get
        {
            var value = Status ?? string.Empty;
            if (value.Contains("cancel", StringComparison.OrdinalIgnoreCase))
                return AppointmentStatus.Cancelled;
            if (value.Contains("complete", StringComparison.OrdinalIgnoreCase))
                return AppointmentStatus.Completed;
            if (value.Contains("check", StringComparison.OrdinalIgnoreCase))
                return AppointmentStatus.CheckedIn;
            if (value.Contains("progress", StringComparison.OrdinalIgnoreCase))
                return AppointmentStatus.InProgress;
            if (value.Contains("no", StringComparison.OrdinalIgnoreCase) &&
                value.Contains("show", StringComparison.OrdinalIgnoreCase))
                return AppointmentStatus.NoShow;
            return AppointmentStatus.Scheduled;
        }
    }

    /// <summary>
    /// A Utc value is converted with ToLocalTime, which shifts the clock reading: 14:00 Utc on a
    /// machine at UTC-5 becomes 09:00 Local. Local or Unspecified values are only relabelled as
    /// Local, so 14:00 Unspecified stays 14:00.
    /// </summary>
    private static DateTime AsLocal(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : DateTime.SpecifyKind(value, DateTimeKind.Local);

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, trimmed, or an empty
    /// string if there is none; the result is never null.
    /// </summary>
    private static string First(params string?[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        return string.Empty;
    }
}

/// <summary>
/// The collection may arrive under any of three property names; each can be null, so a reader has
/// to check which one is filled.
/// </summary>
public sealed class CloudAppointmentListDto
{
    public List<CloudAppointmentDto>? Appointments { get; set; }
    public List<CloudAppointmentDto>? Items { get; set; }
    public List<CloudAppointmentDto>? Data { get; set; }
}

/// <summary>
/// A batch of changed appointments. ServerTime and Revision are both timestamps, and Items can be
/// null when the payload carries no list.
/// </summary>
public sealed class CloudAppointmentChangedDto
{
    public DateTime ServerTime { get; set; }
    public DateTime Revision { get; set; }
    public List<CloudAppointmentDto>? Items { get; set; }
}

/// <summary>
/// Outcome of a write to the cloud book.
/// </summary>
/// <param name="Kind">Whether the write succeeded, conflicted or found the cloud offline.</param>
/// <param name="CloudId">The id the book now holds for the row.</param>
/// <param name="Message">A message the booking surface can show.</param>
public sealed record CloudAppointmentWriteResult(
    CloudWriteKind Kind, string? CloudId, string Message)
{
    /// <summary>The cloud book now holds the row.</summary>
    public static CloudAppointmentWriteResult Ok(string? cloudId)
        => new(CloudWriteKind.Success, cloudId, "Saved to the public book.");

    /// <summary>The book declined the row.</summary>
    public static CloudAppointmentWriteResult Taken(string message)
        => new(CloudWriteKind.Conflict, null, message);

    /// <summary>The cloud is not answering.</summary>
    public static CloudAppointmentWriteResult Down()
        => new(CloudWriteKind.Offline, null, "Offline — not on the public book yet.");
}

/// <summary>
/// One service on a mobile checkout, with its display name and price.
/// </summary>
public sealed class CloudMobileCheckoutServiceLineDto
{
    public string? Name { get; set; }
    public decimal Price { get; set; }
}

/// <summary>
/// A checkout recorded away from the desk. A new instance starts with Source "EmployeeApp", Status
/// "PendingDeskImport", PaymentMethod "Cash", SplitEvenly true and an empty, non-null Services
/// list.
/// </summary>
public sealed class CloudMobileCheckoutDto
{
    public string Id { get; set; } = string.Empty;
    public string SalonId { get; set; } = string.Empty;
    public string TicketId { get; set; } = string.Empty;
    public string? ClientName { get; set; }
    public string? ClientPhone { get; set; }
    public string? TechnicianName { get; set; }
    public decimal ServiceTotal { get; set; }
    public decimal TipTotal { get; set; }
    public string? GiftCardCode { get; set; }
    public decimal GiftCardAmount { get; set; }
    public string? CardBrand { get; set; }
    public string? CardLast4 { get; set; }
    public string? CardSummary { get; set; }
    public string? PaymentIntentId { get; set; }
    public string? ReceiptDelivery { get; set; }
    public string? ReceiptPhone { get; set; }
    public List<CloudMobileCheckoutServiceLineDto> Services { get; set; } = [];
    public bool SplitEvenly { get; set; } = true;
    public string PaymentMethod { get; set; } = "Cash";
    public string? PartnerTechnicianName { get; set; }
    public DateTime CompletedUtc { get; set; }
    public int DurationMinutes { get; set; }
    public string Source { get; set; } = "EmployeeApp";
    public string Status { get; set; } = "PendingDeskImport";
    public string? IdempotencyKey { get; set; }
    public DateTime CreatedUtc { get; set; }
}

/// <summary>
/// One clock-in or clock-out punch. It carries both a local and a UTC timestamp, and PunchType
/// starts as "ClockIn" unless it is set.
/// </summary>
public sealed class CloudMobileTimeClockDto
{
    public string Id { get; set; } = string.Empty;
    public string SalonId { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? TechnicianName { get; set; }
    public DateTime PunchedAtLocal { get; set; }
    public DateTime PunchedAtUtc { get; set; }
    public string PunchType { get; set; } = "ClockIn";
    public string Source { get; set; } = "EmployeeApp";
    public string Status { get; set; } = "PendingDeskImport";
    public string? IdempotencyKey { get; set; }
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// The location, Wi-Fi and device fields are nullable, so "not reported" stays distinct from a
    /// measured zero or false.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? AccuracyMeters { get; set; }
    public string? WifiSsid { get; set; }
    public string? DeviceId { get; set; }
    public string? Platform { get; set; }
    public bool? IsMockLocation { get; set; }
    public double? DistanceMeters { get; set; }
    public bool? OnSalonWifi { get; set; }
    public string? VerificationStatus { get; set; }
    public string? SecurityNotes { get; set; }
}

/// <summary>
/// One technician's day as published to the cloud: the hours, the money she took
/// and the tickets she worked.
/// </summary>
public sealed class CloudTechnicianDaySnapshotDto
{
    public string SalonId { get; set; } = string.Empty;
    public int DeskEmployeeId { get; set; }
    public string EmployeeName { get; set; } = string.Empty;
    public string? PhoneDigits { get; set; }
    public string Day { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "Off", and Day is plain text, so both keep whatever form the publisher gives them.
    /// </summary>
    public string DutyStatusText { get; set; } = "Off";
    public DateTime? LoginTime { get; set; }
    public DateTime? LogoutTime { get; set; }
    public bool IsOnBreak { get; set; }
    public decimal HoursWorked { get; set; }
    public decimal ServiceHours { get; set; }
    public decimal IdleHours { get; set; }
    public decimal ProductivityScore { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal TotalTips { get; set; }
    public decimal TotalTurns { get; set; }
    public decimal CommissionPercent { get; set; }
    public decimal CommissionEarned { get; set; }
    public int OpenTickets { get; set; }
    public int CompletedTickets { get; set; }
    /// <summary>
    /// Starts as an empty list, never null, so an employee with no tickets can still be enumerated
    /// safely.
    /// </summary>
    public List<CloudTechnicianDayTicketDto> Tickets { get; set; } = [];
    public DateTime PublishedUtc { get; set; }
}

/// <summary>Text-marketing settings the desk owns. The cloud sends texts on its
/// own clock, so it needs to already know <i>which</i> texts to send.</summary>
public sealed class CloudMarketingSettingsDto
{
    public string SalonId { get; set; } = string.Empty;
    public string SalonName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to a Windows time-zone id. ReviewDelayHours below defaults to 3, and both SMS flags
    /// start disabled.
    /// </summary>
    public string TimeZoneId { get; set; } = "Eastern Standard Time";
    public bool ReviewSmsEnabled { get; set; }
    public string GoogleReviewUrl { get; set; } = string.Empty;
    public int ReviewDelayHours { get; set; } = 3;
    public string ReviewTemplate { get; set; } = string.Empty;
    public bool BirthdaySmsEnabled { get; set; }
    public string BirthdayTemplate { get; set; } = string.Empty;
}

/// <summary>The salon's client directory with its top services and technicians,
/// published whole.</summary>
public sealed class CloudClientDirectoryDto
{
    public string SalonId { get; set; } = string.Empty;
    /// <summary>
    /// All three lists start empty rather than null, so a directory with no clients still
    /// serialises as empty collections.
    /// </summary>
    public List<CloudClientRowDto> Clients { get; set; } = [];
    public List<CloudNameCountDto> TopServices { get; set; } = [];
    public List<CloudNameCountDto> TopTechnicians { get; set; } = [];
}

public sealed class CloudClientRowDto
{
    public string Phone { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Opt-in starts true. The birthday is stored as separate nullable month and day, so a row can
    /// hold a birthday without a year, or no birthday at all.
    /// </summary>
    public bool SmsOptIn { get; set; } = true;
    public int? BirthdayMonth { get; set; }
    public int? BirthdayDay { get; set; }
    public int VisitCount { get; set; }
    public DateTime? FirstVisitUtc { get; set; }
    public DateTime? LastVisitUtc { get; set; }
    public string? LastTechnician { get; set; }
    public string? LastServices { get; set; }
    public string? FavoriteService { get; set; }
    public string? FavoriteTechnician { get; set; }
}

public sealed class CloudNameCountDto
{
    public string Name { get; set; } = string.Empty;
    public int Count { get; set; }
}

public sealed class CloudPromoTemplateDto
{
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// FromAi records whether Text came from generation. Error is filled when no usable promo was
    /// produced.
    /// </summary>
    public bool FromAi { get; set; }
    /// <summary>Why writing this promo failed.</summary>
    public string? Error { get; set; }
}

/// <summary>
/// Every property is init-only, so a snapshot is fixed once built. The lists default to empty
/// arrays, NextUpName defaults to an em dash for display, and GeneratedAt takes DateTime.Now, local
/// time, when the object is constructed.
/// </summary>
public sealed class TechnicianFloorSnapshot
{
    public IReadOnlyList<TechnicianFloorCard> Technicians { get; init; } = Array.Empty<TechnicianFloorCard>();
    public IReadOnlyList<TechnicianFloorCard> Ready { get; init; } = Array.Empty<TechnicianFloorCard>();
    public IReadOnlyList<TechnicianFloorCard> Working { get; init; } = Array.Empty<TechnicianFloorCard>();
    public int AvailableCount { get; init; }
    public int WorkingCount { get; init; }
    public int OnBreakCount { get; init; }
    public int OffFloorCount { get; init; }
    public string NextUpName { get; init; } = "—";
    public string SummaryText { get; init; } = string.Empty;
    public string RuleLabel { get; init; } = string.Empty;
    public DateTime GeneratedAt { get; init; } = DateTime.Now;
}
