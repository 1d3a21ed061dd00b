/*
 * Carries the finished values Visualize and BuildBlocks compute for one lane and its blocks, as
 * init-only properties; a few lane properties read straight through to the source lane on every
 * access.
 */
namespace SalonManagement.Views.Appointments;

using SalonManagement.Models;
using SalonManagement.ViewModels;

/// <summary>
/// One day of booking, already resolved into what the board draws: who is on, what they have
/// booked, and what is genuinely free.
/// </summary>
public sealed class BoardLaneVisual
{
    /// <summary>
    /// Must be set before PositionName, IsWorking or HasClockedIn are read, since those read
    /// straight through to it.
    /// </summary>
    public AppointmentDayLane Source { get; init; } = null!;
    public string TechnicianName { get; init; } = null!;
    public string PositionName => Source.PositionName;
    public bool IsWorking => Source.IsWorking;
    /// <summary>
    /// A null status and the text "Not clocked in" both count as not clocked in; any other text
    /// counts as clocked in.
    /// </summary>
    public bool HasClockedIn => Source.AttendanceStatus is not (null or "Not clocked in");

    public string? AvatarPath { get; init; }
    public string Position { get; init; } = null!;
    public string Initials { get; init; } = null!;
    public string CountText { get; init; } = null!;
    public string UtilizationText { get; init; } = null!;
    public int Utilization { get; init; }
    public bool HasAvailability { get; init; }
    public bool HasAgenda { get; init; }
    public string CurrentClientText { get; init; } = null!;
    public string BusyUntilText { get; init; } = null!;
    public string NextAvailableText { get; init; } = null!;
    public IReadOnlyList<Appointment> AgendaItems { get; init; } = Array.Empty<Appointment>();
    public IReadOnlyList<BoardBlock> Blocks { get; init; } = Array.Empty<BoardBlock>();
}

/// <summary>
/// Free blocks set only the timing and gap fields; busy blocks add the appointment, titles, status
/// and accent, so string properties left unset stay null.
/// </summary>
public sealed class BoardBlock
{
    public bool IsFree { get; init; }
    public TimeSpan Start { get; init; }
    public Appointment? Appointment { get; init; }
    public double Top { get; init; }
    public double Height { get; init; }
    public string Title { get; init; } = null!;
    public string Subtitle { get; init; } = null!;
    public string TimeText { get; init; } = null!;
    public string DurationLabel { get; init; } = null!;
    /// <summary>
    /// Minutes actually drawn after clamping, which can be fewer than the booking's duration.
    /// </summary>
    public int SpanMinutes { get; init; }
    public string StatusLabel { get; init; } = null!;
    public string GapLabel { get; init; } = null!;
    public System.Windows.Media.Color Accent { get; init; }
    public System.Windows.Media.Color Fill { get; init; }
}

/// <summary>A 30-minute tick on the time axis.</summary>
public sealed record BoardTimeTick(TimeSpan Time, string Label);
