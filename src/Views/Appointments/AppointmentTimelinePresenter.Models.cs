namespace SalonManagement.Views.Appointments;

using SalonManagement.Models;
using SalonManagement.ViewModels;

/// <summary>Manager-dashboard counts: bookings, staffing and today's busyness.</summary>
public sealed record BoardOpsSnapshot(
    int Booked,
    int Pending,
    int InService,
    int Waiting,
    int SlotsOpen,
    int UtilizationPercent
);

/// <summary>
/// The client pane: who is at the door, on the floor and next. Up-next holds at most five
/// bookings.
/// </summary>
public sealed record BoardClientFlow(
    IReadOnlyList<BoardFlowItem> Waiting,
    IReadOnlyList<BoardFlowItem> InService,
    IReadOnlyList<BoardFlowItem> Upcoming
);

/// <summary>One time slot's busyness across on-shift technicians, for the heat map tile.</summary>
public sealed record BoardHeatCell(
    TimeSpan Time,
    string Label,
    int UtilizationPercent,
    int Booked,
    int Available,
    System.Windows.Media.Color Brush
);

/// <summary>
/// Walk-in read: who is free now, in 15 and in 30 minutes, plus the best upcoming slots.
/// </summary>
public sealed record BoardWalkInSnapshot(
    IReadOnlyList<string> FreeNow,      // free now
    IReadOnlyList<string> FreeSoon,     // free in 15 min
    IReadOnlyList<string> FreeLater,    // free in 30 min
    IReadOnlyList<BoardBestWindow> Windows
);

/// <summary>One slot of the booked-by grid.</summary>
public sealed record BoardHourRoster(
    TimeSpan Time,
    string Label,
    int Count,
    bool IsNow,
    IReadOnlyList<BoardHourTechRow> Rows
);

/// <summary>One booking inside a slot, already resolved to the technician working it.</summary>
public sealed record BoardHourTechRow(
    Appointment Appointment,
    string TechnicianName,
    string ClientText,
    string DetailText
);

/// <summary>One upcoming slot and how many technicians are free in it.</summary>
public sealed record BoardBestWindow(string Label, int FreeCount);
