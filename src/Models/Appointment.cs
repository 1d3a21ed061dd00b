using System.ComponentModel.DataAnnotations.Schema;

namespace SalonManagement.Models;

public class Appointment
{
    public int Id { get; set; }
    public string CustomerPhone { get; set; } = null!;
    public string CustomerName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string Source { get; set; } = "LOCAL";
    public string ExternalId { get; set; } = string.Empty;

    public int ServiceId { get; set; }
    public int? EmployeeId { get; set; }
    public DateTime AppointmentTime { get; set; }

    /// <summary>Total practitioner time reserved for the whole booking (minutes).</summary>
    public int DurationMinutes { get; set; } = 60;

    /// <summary>Number of guests (1 = single client).</summary>
    public int PartySize { get; set; } = 1;

    public AppointmentStatus Status { get; set; }
    public string? Notes { get; set; }
    public string CheckInQrCode { get; set; } = null!;
    public decimal DepositPaid { get; set; }

    public DateTime? ReminderSpokenAt { get; set; }
    public DateTime? LateTechAlertSentAt { get; set; }

    /// <summary>
    /// Newline-delimited log of policy/status events; the last line is the most recent.
    /// </summary>
    public string? ChangeLog { get; set; }

    public Service Service { get; set; } = null!;
    public Employee? Employee { get; set; }

    /// <summary>Ordered service lines (optional). When empty, <see cref="Service"/> names the booking.</summary>
    public ICollection<AppointmentLine> Lines { get; set; } = new List<AppointmentLine>();

    /// <summary>Treatment names joined for cards and message templates.</summary>
    [NotMapped]
    public string ServiceSummary
    {
        // Lines sort by SortOrder and blank names are dropped; Service.Name is used only when no
        // line yields a name.
        get
        {
            var names = Lines
                .OrderBy(l => l.SortOrder)
                .Select(l => l.Service?.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Cast<string>()
                .ToList();
            // Needs Lines and Service loaded; unloaded navigations give an empty summary.
            if (names.Count == 0 && !string.IsNullOrWhiteSpace(Service?.Name))
            {
                names.Add(Service.Name);
            }

            return string.Join(" · ", names);
        }
    }

    /// <summary>Short time range for the queue board, e.g. "7:25 PM–8:55 PM".</summary>
    [NotMapped]
    public string TimeWindowText
    {
        get
        {
            // Zero or negative durations fall back to 60, e.g. 7:25 PM gives "7:25 PM–8:25 PM".
            var minutes = DurationMinutes > 0 ? DurationMinutes : 60;
            var end = AppointmentTime.AddMinutes(minutes);
            return $"{AppointmentTime:t}–{end:t}";
        }
    }

    /// <summary>How this booking arrived at the desk.</summary>
    [NotMapped]
    public string SourceLabel => Source switch
    {
        "CALLIN" => "Called in",
        "ONLINE" => "Website",
        "CLIENTAPP" => "App",
        "STAFFAPP" => "Staff app",
        _ => "Desk"
    };

    /// <summary>Shown on board/list when late policy applied.</summary>
    [NotMapped]
    public string PolicyBadge
    {
        // No-show wins over the notes; the other badges depend on exact phrases in Notes, so
        // rewording those notes hides the badge.
        get
        {
            if (Status == AppointmentStatus.NoShow) return "No-show";
            var n = Notes ?? string.Empty;
            if (n.Contains("Late hold", StringComparison.OrdinalIgnoreCase)) return "Late hold";
            if (n.Contains("15-minute late window", StringComparison.OrdinalIgnoreCase)) return "Book a new time";
            return string.Empty;
        }
    }

    /// <summary>
    /// Filled in by callers for display only; never stored.
    /// </summary>
    [NotMapped]
    public string? LinkedTicketNumber { get; set; }

    /// <summary>Most recent change line, if any.</summary>
    [NotMapped]
    public string ChangeLogPreview
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ChangeLog)) return string.Empty;
            // Carriage returns are stripped so CRLF and LF logs both yield the last nonblank line.
            var lines = ChangeLog.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            return lines.Length > 0 ? lines[^1] : string.Empty;
        }
    }
}
