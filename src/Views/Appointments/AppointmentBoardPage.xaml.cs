/*
 * Declares plain data shapes for an appointment board: technician lanes with positioned time
 * blocks, a three-stage client flow, per-hour technician rows, filter state, KPI cards and filter
 * chips. None of these types has behaviour. Rows, flow items and blocks keep the Appointment they
 * were built from next to display-ready strings, so a view can show text and still reach the
 * underlying record.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using SalonManagement.Models;
using SalonManagement.Services;
using SalonManagement.ViewModels;
namespace SalonManagement.Views.Appointments;
public sealed record BoardHourTechRow(Appointment Source, string TechnicianName, string CustomerName, string Detail);
/// <summary>
/// Splits flow items into waiting, in-service and next lists, each exposed as read-only.
/// </summary>
public sealed record BoardClientFlow(
    IReadOnlyList<BoardFlowItem> Waiting,
    IReadOnlyList<BoardFlowItem> InService,
    IReadOnlyList<BoardFlowItem> Next);
public sealed record BoardFlowItem(Appointment Source, string Title, string Detail, string Technician);

public sealed class BoardFilter
{
    public string Customer { get; set; } = string.Empty;
    public string Tech { get; set; } = string.Empty;
    /// <summary>
    /// Service and Status start at the literal "All", while Customer and Tech start empty.
    /// </summary>
    public string Service { get; set; } = "All";
    public string Status { get; set; } = "All";
    public bool AvailableOnly { get; set; }
}

public sealed class BoardKpiCard
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}

public sealed class BoardFilterChip
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public bool IsOn { get; init; }
}

public sealed class BoardLaneVisual
{
    public AppointmentDayLane Source { get; init; } = new();
    public string TechnicianName { get; init; } = string.Empty;
    /// <summary>
    /// Unset lanes show "?" as initials and "Technician" as position.
    /// </summary>
    public string Initials { get; init; } = "?";
    public string? AvatarPath { get; init; }
    public string Position { get; init; } = "Technician";
    public string CountText { get; init; } = "0";
    public string UtilizationText { get; init; } = "0%";
    /// <summary>
    /// Keeps the numeric utilization beside its formatted text, so a binding can use the number
    /// without parsing the string.
    /// </summary>
    public int Utilization { get; init; }
    public string CurrentClientText { get; init; } = string.Empty;
    public string BusyUntilText { get; init; } = string.Empty;
    public string NextAvailableText { get; init; } = string.Empty;
    public bool HasAvailability { get; init; }
    public bool HasAgenda { get; init; }
    public IReadOnlyList<Appointment> AgendaItems { get; init; } = Array.Empty<Appointment>();
    public IReadOnlyList<BoardBlock> Blocks { get; init; } = Array.Empty<BoardBlock>();
}

public sealed class BoardBlock
{
    /// <summary>
    /// Appointment is nullable, so a free block can exist without one; Top and Height are layout
    /// values, and SpanMinutes holds the minutes the block covers.
    /// </summary>
    public bool IsFree { get; init; }
    public TimeSpan Start { get; init; }
    public Appointment? Appointment { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string TimeText { get; init; } = string.Empty;
    public string StatusLabel { get; init; } = string.Empty;
    public string DurationLabel { get; init; } = string.Empty;
    public string GapLabel { get; init; } = string.Empty;
    public double Top { get; init; }
    public double Height { get; init; }
    public Color Accent { get; init; }
    public int SpanMinutes { get; init; }
}
