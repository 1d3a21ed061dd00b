namespace SalonManagement.Services.Interfaces;

/// <summary>One service line on a cloud ticket.</summary>
public sealed class CloudTicketServiceDto
{
    public string? Name { get; set; }
    public decimal Price { get; set; }
}

public sealed class CloudSalonCategoryDto
{
    public string? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool Active { get; set; } = true;
}

public sealed class CloudSalonServiceDto
{
    public string? Id { get; set; }
    public string? CategoryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public int DurationMinutes { get; set; }
    public bool Active { get; set; } = true;
    public int SortOrder { get; set; }
}

public sealed class CloudSalonUpsellDto
{
    public string? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public int ExtraMinutes { get; set; }
    public string Category { get; set; } = string.Empty;
    /// <summary>Published id of the service the upsell belongs to; empty when that service is not published.</summary>
    public string ServiceId { get; set; } = string.Empty;
    public bool Active { get; set; } = true;
}

public sealed class CloudSalonTechnicianDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public bool Active { get; set; } = true;
    public bool OffToday { get; set; }
    public bool IsAvailable { get; set; }
    /// <summary>Published category ids the technician works; null when none are assigned.</summary>
    public List<string>? Skills { get; set; }
    public string? PhotoPath { get; set; }
    public List<CloudTechnicianWorkDayDto> WorkDays { get; set; } = new();
}

/// <summary>One ticket on a technician's published day.</summary>
public sealed class CloudTechnicianDayTicketDto
{
    public string TicketNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal TipAmount { get; set; }
    public decimal TurnCredit { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>"Desk" or "Mobile".</summary>
    public string Source { get; set; } = string.Empty;
    public string CheckInText { get; set; } = string.Empty;
    public string CheckOutText { get; set; } = string.Empty;
    public bool IsDual { get; set; }
    public string DualPartnerName { get; set; } = string.Empty;
    public string RoleOnTicket { get; set; } = string.Empty;
}

/// <summary>A client in the cloud marketing directory (upcoming birthdays list).</summary>
public sealed class CloudMarketingClientDto
{
    public string Phone { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int? BirthdayMonth { get; set; }
    public int? BirthdayDay { get; set; }
}

/// <summary>A text the cloud sent (review, birthday or promo) and how it went.</summary>
public sealed class CloudMarketingLogDto
{
    public string Kind { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime SentUtc { get; set; }
}

/// <summary>One weekday of the public booking hours (from DayBusinessHours).</summary>
public sealed class CloudBookingWeekDay
{
    public int Day { get; set; }
    public string Open { get; set; } = string.Empty;
    public string Close { get; set; } = string.Empty;
    public string DayType { get; set; } = string.Empty;
}

/// <summary>A holiday or special day of the public booking hours (from HolidayHoursOverride).</summary>
public sealed class CloudBookingHoliday
{
    public string Date { get; set; } = string.Empty;
    public string DayType { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Open { get; set; }
    public string? Close { get; set; }
}

/// <summary>A message for one staff member's phone app inbox.</summary>
public sealed class StaffInboxPushRequest
{
    public string? Phone { get; set; }
    public string? UserId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? RelatedEntityId { get; set; }
    /// <summary>The same key twice means the same message, so a retry is not shown twice.</summary>
    public string? IdempotencyKey { get; set; }
}
