using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces
{
    /// <summary>
    /// Immutable snapshot of one technician's floor card; with-expressions yield a changed copy, so
    /// a refresh builds a new card rather than mutating a bound one.
    /// </summary>
    public sealed record TechnicianFloorCard
    {
        public int EmployeeId { get; init; }
        public string FullName { get; init; } = string.Empty;
        public string Position { get; init; } = string.Empty;
        /// <summary>
        /// "?" is the fallback shown when no initials are set; the card always has something to
        /// render in the avatar circle.
        /// </summary>
        public string Initials { get; init; } = "?";
        public string? AvatarImagePath { get; init; }
        /// <summary>True when a non-empty path is on file (show photo; initials are fallback).</summary>
        public bool HasAvatar { get; init; }
        public TechnicianFloorStatus Status { get; init; }
        public string StatusLabel { get; init; } = string.Empty;
        public string StatusDetail { get; init; } = string.Empty;
        /// <summary>
        /// Turns are decimal rather than int, so fractional turn counts can be held; TotalTurnsText
        /// carries the display form.
        /// </summary>
        public decimal TotalTurns { get; init; }
        /// <summary>
        /// Text fields default to placeholders such as "0", "$0" and "—", so a card built with only
        /// an id still renders without blanks.
        /// </summary>
        public string TotalTurnsText { get; init; } = "0";
        public decimal RevenueToday { get; init; }
        public string RevenueTodayText { get; init; } = "$0";
        public string LastTurnTimeText { get; init; } = "—";
        public string AverageDurationText { get; init; } = "—";
        /// <summary>Canonical on/off duty badge: On, On (working), or Off.</summary>
        public string DutyStatusText { get; init; } = "Off";
        /// <summary>Floor card section heading: next up / task in progress / last service.</summary>
        public string ActivityTitle { get; init; } = "Last service";
        public string LastServiceName { get; init; } = "No services yet";
        public string LastTicketNumber { get; init; } = "—";
        public string LastServiceTime { get; init; } = "—";
        public string LastServicesLine { get; init; } = string.Empty;
        public bool HasLastService { get; init; }
        public bool IsLastMobileCheckout { get; init; }
        /// <summary>Short muted badge on Last service, e.g. checkout / last checkout.</summary>
        public string MobileCheckoutLabel { get; init; } = string.Empty;
        /// <summary>
        /// Zero is the default when no turn is set; pair it with HasCurrentTicket rather than
        /// testing the id alone.
        /// </summary>
        public int CurrentTurnId { get; init; }
        public string CurrentTicketNumber { get; init; } = string.Empty;
        public bool HasCurrentTicket { get; init; }
        /// <summary>Comma-separated catalog names from ticket_services for the active ticket.</summary>
        public string CurrentServiceLine { get; init; } = string.Empty;
        public bool HasCurrentService { get; init; }
        // ── Active ticket + timing (dashboard) ───────────────────────────
        public string TicketStatusText { get; init; } = "—";
        public string TicketCategory { get; init; } = "—";
        public string TicketPriceText { get; init; } = "—";
        public string TicketStartText { get; init; } = "—";
        public string TicketEndText { get; init; } = "—";
        public string TimeInText { get; init; } = "—";
        public string EstimatedDoneText { get; init; } = "—";
        public string RemainingText { get; init; } = "—";
        public bool IsOverdue { get; init; }
        public int ServiceDurationMinutes { get; init; }
        /// <summary>True when the tech has an open ticket.</summary>
        public bool IsWorking { get; init; }
        /// <summary>
        /// True when the tech is physically on the floor: checked in,
        /// no open ticket, and not on break. Strictly "ON" — clocked-out
        /// techs are NOT available and should stay in the Off panel.
        /// </summary>
        public bool IsAvailable { get; init; }
        public bool IsNextUp { get; init; }
        /// <summary>
        /// True when the tech is on a break. These are workers who are
        /// clocked in but temporarily off the floor for a pause. They
        /// belong in the Off panel even though their time clock is open.
        /// </summary>
        public bool IsOnBreak { get; init; }
        /// <summary>
        /// Off-floor, break and availability are separate flags; keep IsAvailable false whenever
        /// IsOnBreak or IsWorking is true, per the rules above.
        /// </summary>
        public bool IsOffFloor { get; init; }
        public bool HasWaitingClient { get; init; }
        /// <summary>1 = next in queue; null when not waiting.</summary>
        public int? TurnRank { get; init; }
        /// <summary>
        /// TurnRankText and HasTurnRank should agree with TurnRank; when TurnRank is null, leave
        /// the text empty and the flag false.
        /// </summary>
        public string TurnRankText { get; init; } = string.Empty;
        public bool HasTurnRank { get; init; }
        public int WaitingCount { get; init; }
        /// <summary>
        /// Null means no remaining time is known, which is distinct from zero minutes left.
        /// </summary>
        public int? MinutesRemaining { get; init; }
        public int IdleMinutes { get; init; }
        public int SkillLevel { get; init; }
        public double FairnessScore { get; init; }
        public bool IsMe { get; init; }
        public bool IsHighlighted { get; init; }
    }
}
