namespace SalonManagement.Models;

/// <summary>One technician's clocked, service and idle hours and takings over a day or range.</summary>
public sealed class TechnicianDailyStats
{
    public int TechnicianId { get; init; }
    public string TechnicianName { get; init; } = string.Empty;
    public DateTime Date { get; init; }
    public DateTime? ClockInTime { get; init; }
    public DateTime? ClockOutTime { get; init; }
    public decimal HoursWorked { get; init; }
    public decimal ServiceHours { get; init; }
    public decimal IdleHours { get; init; }
    public decimal RevenueToday { get; init; }
    /// <summary>Revenue per clocked hour.</summary>
    public decimal ProductivityScore { get; init; }
    public int TicketCount { get; init; }
    public List<CategorySlice> CategoryBreakdown { get; init; } = [];
}

/// <summary>Salon-wide totals of <see cref="TechnicianDailyStats"/>, with the per-technician rows.</summary>
public sealed class SalonHoursSnapshot
{
    public decimal HoursWorked { get; init; }
    public decimal ServiceHours { get; init; }
    public decimal IdleHours { get; init; }
    public decimal ProductivityScore { get; init; }
    public int TicketCount { get; init; }
    public List<CategorySlice> CategoryBreakdown { get; init; } = [];
    public List<TechnicianDailyStats> Technicians { get; init; } = [];
}

/// <summary>Tickets and revenue of one service category.</summary>
public sealed class CategorySlice
{
    public string Category { get; init; } = string.Empty;
    public int Count { get; init; }
    public decimal Revenue { get; init; }
}
