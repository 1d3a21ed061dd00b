/*
 * Declares immutable records and one init-only class that carry appointment board data: time
 * ticks, operating counts, walk-in availability, heat cells with colour tones, hourly rosters and
 * heat chips.
 */
namespace SalonManagement.Views.Appointments;

public sealed record BoardTimeTick(TimeSpan Time, string Label);

public sealed record BoardOpsSnapshot(int Appointments, int CheckedIn, int InService, int Waiting, int OpenSlots, int CapacityPercent);

public sealed record BoardWalkInSnapshot(
    IReadOnlyList<string> AvailableNow,
    IReadOnlyList<string> AvailableIn15,
    IReadOnlyList<string> AvailableIn30,
    IReadOnlyList<BoardBestWindow> BestWindows);

public sealed record BoardBestWindow(string Label, int FreeCount)
{
    /// <summary>
    /// Joins the label and free count around a spaced middle dot, so "10:00" with 3 free shows
    /// "10:00  ·  3".
    /// </summary>
    public string Display => $"{Label}  ·  {FreeCount}";
}

public sealed record BoardHeatCell(TimeSpan Time, string Label, int Percent, int Booked, int Free, System.Windows.Media.Color Tone);

public sealed record BoardHourRoster(TimeSpan Time, string Label, int Booked, bool IsNow, IReadOnlyList<BoardHourTechRow> Techs)
{
    /// <summary>
    /// Starts empty and can be set only at creation, as an initializer beside the positional
    /// values.
    /// </summary>
    public string CountText { get; init; } = string.Empty;
}

public sealed class BoardHeatChip
{
    public TimeSpan Time { get; init; }
    public string Label { get; init; } = string.Empty;
    public string Tip { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to a transparent brush, so a chip made without a fill draws no colour.
    /// </summary>
    public System.Windows.Media.Brush Fill { get; init; } = System.Windows.Media.Brushes.Transparent;
}
