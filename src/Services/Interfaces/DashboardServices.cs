/*
 * Holds the figures behind the dashboard and reports. DashboardMetrics gathers day totals, ranked
 * lists and the gift-card batch state, and DashboardClockRecord carries one staff clock row as
 * display text. Both are mutable property bags. Every list property starts as an empty collection,
 * so readers can iterate it without a null check.
 */
#nullable enable

#pragma warning disable SA1402 // FileMayOnlyContainASingleType
using SalonManagement.Data;
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

public class DashboardMetrics
{
    public decimal RevenueToday { get; set; }

    public decimal TipsToday { get; set; }

    public int TurnsCompleted { get; set; }

    public int AppointmentsToday { get; set; }

    /// <summary>
    /// ReturnRate is a double, while the money and hour figures are decimal.
    /// </summary>
    public double ReturnRate { get; set; }

    public decimal HoursWorked { get; set; }

    public decimal ServiceHours { get; set; }

    /// <summary>
    /// Nothing here ties HoursWorked, ServiceHours and IdleHours together, so whatever fills them
    /// must keep them consistent.
    /// </summary>
    public decimal IdleHours { get; set; }

    public decimal ProductivityScore { get; set; }

    /// <summary>
    /// Each tuple pairs an hour label with the revenue for that hour.
    /// </summary>
    public List<(string Hour, decimal Revenue)> BusyHours { get; set; } = [];

    public List<(string Name, int Count)> TopTechnicians { get; set; } = [];

    public List<(string Name, int Count, decimal Revenue)> TopServices { get; set; } = [];

    public List<(string Category, int Count, decimal Revenue)> CategoryBreakdown { get; set; } = [];

    public List<DashboardClockRecord> ClockRecords { get; set; } = [];

    public int TicketCount { get; set; }

    public int GiftCardsSold { get; set; }

    public decimal GiftCardsSoldAmount { get; set; }

    public int GiftCardsRedeemed { get; set; }

    public decimal GiftCardsRedeemedAmount { get; set; }

    /// <summary>
    /// GiftCardBatchClosed and GiftCardBatchBy are set independently, and GiftCardBatchBy stays an
    /// empty string until it is assigned.
    /// </summary>
    public bool GiftCardBatchClosed { get; set; }

    public string GiftCardBatchBy { get; set; } = string.Empty;
}

/// <summary>One row of the staff clock-in / clock-out history shown on Reports.</summary>
public sealed class DashboardClockRecord
{
    /// <summary>
    /// This flag is kept apart from ClockOutText, and nothing here keeps the two in agreement.
    /// </summary>
    public bool IsClockedOut { get; set; }

    public string TechnicianName { get; set; } = string.Empty;

    /// <summary>
    /// The dash defaults let a row with no recorded times still show a placeholder.
    /// </summary>
    public string ClockInText { get; set; } = "—";

    public string ClockOutText { get; set; } = "—";

    public string HoursText { get; set; } = "0 h";

    public string StatusText { get; set; } = string.Empty;
}
