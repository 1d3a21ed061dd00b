/*
 * Turns a day's technician lanes and their appointments into plain numbers, strings and colors for
 * the appointment board, using only the Color type from WPF. Every position is a time of day
 * measured from an opening time in StepMinutes steps: Ticks builds the axis, and the sizing and
 * paging helpers turn it into pixels and pages. The snapshot methods and Visualize all read the
 * same lanes through one set of private predicates (Live, IsStaffed, IsOnShiftAt, IsBusyAt,
 * Covers), so a booking counts the same way on every panel. The class holds no state; results are
 * rebuilt from the arguments, the clock passed in and DateTime.Today.
 */
using System.Linq;
using SalonManagement.Models;
using SalonManagement.Services;
using SalonManagement.ViewModels;
using Color = System.Windows.Media.Color;

namespace SalonManagement.Views.Appointments;

using SalonManagement.Models;
using SalonManagement.ViewModels;

/// <summary>
/// Pure data shaping for the timeline board, kept separate from the WPF visual tree.
/// </summary>
public static class AppointmentTimelinePresenter
{
    /// <summary>
    /// Length of one time slot; ticks, offsets, heights and slot lookups all step or divide by this
    /// value, so changing it reshapes the whole axis.
    /// </summary>
    public const int StepMinutes = 30;

    /// <summary>
    /// Pixel height of one slot in the vertical layout; a 90-minute span is 90 / 30 × 52 = 156
    /// pixels before FreeBlock subtracts 4.
    /// </summary>
    public const double SlotHeight = 52;

    public const double LaneWidth = 236;

    public const double TimeGutter = 84;

    /// <summary>Width of the pinned technician rail to the left of the time slots.</summary>
    public const double NameGutter = 196;

    /// <summary>Height of one technician row.</summary>
    public const double RowHeight = 96;

    /// <summary>Height of the time header strip above the technician rows.</summary>
    public const double TimeHeaderHeight = 50;

    /// <summary>Narrowest a time slot column is allowed to get.</summary>
    public const double MinSlotWidth = 56;

    public const double MinLaneWidth = 210;

    /// <summary>Most technician rows shown on one page.</summary>
    public const int MaxTechsPerPage = 14;

    /// <summary>
    /// Emits one tick per step from open up to but not including close, and a partial last step
    /// still gets a tick: 9:00 to 17:15 gives 17 ticks, the last at 17:00.
    /// </summary>
    public static IReadOnlyList<BoardTimeTick> Ticks(TimeSpan open, TimeSpan close)
    {
        var ticks = new List<BoardTimeTick>();
        // An empty or inverted day yields no ticks; BoardWidth and SlotWidthFor then fall back to
        // one slot, and HourRoster returns nothing.
        if (close <= open)
        {
            return ticks;
        }

        // The int cast drops any seconds in open, while close is compared with its full fractional
        // minutes.
        for (var m = (int)open.TotalMinutes; m < close.TotalMinutes; m += StepMinutes)
        {
            var time = TimeSpan.FromMinutes(m);
            // DateTime.Today only carries the time so it can be formatted with the culture's
            // short-time pattern.
            ticks.Add(new BoardTimeTick(time, DateTime.Today.Add(time).ToString("t")));
        }

        return ticks;
    }

    /// <summary>
    /// Example: 9:00 to 17:00 is 480 / 30 × 52 = 832 pixels; an empty or inverted span still gets
    /// one slot's height because Minutes floors at zero.
    /// </summary>
    public static double BoardHeight(TimeSpan open, TimeSpan close) =>
        Math.Max(SlotHeight, Minutes(close, open) / (double)StepMinutes * SlotHeight);

    /// <summary>Vertical offset of 'time' down from the open gutter.</summary>
    public static double Offset(TimeSpan time, TimeSpan open) => HorzOffset(time, open, SlotHeight);

    /// <summary>Horizontal (left-to-right) placement of a time, the same rule as <see cref="Offset"/>.</summary>
    public static double HorzOffset(TimeSpan time, TimeSpan open, double slotWidth) =>
        Math.Max(0, (time.TotalMinutes - open.TotalMinutes) / StepMinutes * slotWidth);

    /// <summary>Width of the whole time axis, so the technician columns stay aligned.</summary>
    public static double BoardWidth(TimeSpan open, TimeSpan close, double slotWidth) =>
        Math.Max(slotWidth, Ticks(open, close).Count * slotWidth);

    /// <summary>How wide each time slot column is at a given viewport width.</summary>
    public static double SlotWidthFor(double availableWidth, TimeSpan open, TimeSpan close)
    {
        // At least one slot, so the division below stays defined on an empty day.
        var slots = Math.Max(1, Ticks(open, close).Count);
        // The technician rail is taken off the viewport first; a viewport narrower than the rail
        // still leaves MinSlotWidth for the axis.
        var axisWidth = Math.Max(MinSlotWidth, availableWidth - NameGutter);
        // Example: 1200 px across 16 slots gives (1200 − 196) / 16 = 62.75 px; 800 px gives 37.75,
        // which is raised to 56.
        return Math.Max(MinSlotWidth, axisWidth / slots);
    }

    /// <summary>
    /// How many technician rows fit the viewport at once, capped at
    /// <see cref="MaxTechsPerPage"/> — anything past that is handed to the paging control.
    /// </summary>
    public static int TechsPerPage(double availableHeight) =>
        Math.Clamp(
            (int)Math.Floor(
                Math.Max(RowHeight, availableHeight - TimeHeaderHeight) / RowHeight
            ),
            1,
            MaxTechsPerPage
        );

    /// <summary>Slices one page of lanes out of the full, frozen set.</summary>
    public static IReadOnlyList<T> PageOf<T>(
        IReadOnlyList<T> items,
        int page,
        int pageSize,
        out int pageIndex,
        out int pageCount
    )
    {
        // A zero or negative page size is treated as one so the page count stays defined.
        pageSize = Math.Max(1, pageSize);
        // An empty list still reports one page; 30 items in pages of 14 gives ceiling(30 / 14) = 3
        // pages.
        pageCount = Math.Max(1, (int)Math.Ceiling((double)Math.Max(items.Count, 1) / pageSize));

        if (items.Count == 0)
        {
            pageIndex = 0;
            return Array.Empty<T>();
        }

        // An out-of-range request snaps to the nearest real page, so page 5 of 3 returns index 2
        // with its last 2 items.
        pageIndex = Math.Clamp(page, 0, pageCount - 1);
        return items.Skip(pageIndex * pageSize).Take(pageSize).ToList();
    }

    /// <summary>
    /// The manager-dashboard read, using the same membership rules the grid uses: a lane counts
    /// toward the day only while it is on shift, and never while the salon is shut.
    /// </summary>
    public static BoardOpsSnapshot Operations(
        IEnumerable<AppointmentDayLane> lanes,
        TimeSpan open,
        TimeSpan close,
        bool dayClosed,
        DateTime clock
    )
    {
        // Materialized once because the lane sequence is read several times below.
        var all = lanes.ToList();
        var staffed = all.Where(IsStaffed).ToList();
        // Counts draw on every lane, staffed or not, but only on live bookings, so cancelled,
        // no-show and completed ones are left out.
        var items = all.SelectMany(l => l.Items).Where(Live).ToList();
        // Only the time of day is used; the clock's date is not compared with the lanes' day.
        var now = clock.TimeOfDay;
        var onShift = staffed.Where(l => IsOnShiftAt(l, now)).ToList();

        // Free slots are counted over each staffed lane's own shift, not the salon's hours, then
        // summed; lanes with 8 and 5 free half-hours give 13.
        var openSlots = dayClosed
            ? 0
            : staffed.Sum(l => FreeTickCount(l.Items, l.ShiftOpen, l.ShiftClose));
        var busyNow = onShift.Count(l => IsBusyAt(l.Items, now));
        // Share of on-shift technicians busy right now, rounded: 2 of 3 gives 67. Nobody on shift
        // yields 0 rather than a division by zero.
        var utilization = dayClosed || onShift.Count == 0
            ? 0
            : (int)Math.Round(busyNow * 100d / onShift.Count);

        return new BoardOpsSnapshot(
            items.Count(a => a.Status != AppointmentStatus.Completed),
            items.Count(a => a.Status is AppointmentStatus.Scheduled or AppointmentStatus.CheckedIn),
            items.Count(a => a.Status == AppointmentStatus.InProgress),
            items.Count(a => a.Status == AppointmentStatus.CheckedIn),
            openSlots,
            utilization
        );
    }

    /// <summary>
    /// Reads the board like dispatch does: who can take a walk-in now, in 15 and in 30 minutes,
    /// and the three slots of the day with the most technicians free.
    /// </summary>
    public static BoardWalkInSnapshot WalkIn(
        IEnumerable<AppointmentDayLane> lanes,
        TimeSpan open,
        TimeSpan close,
        bool dayClosed,
        DateTime clock
    )
    {
        var all = lanes.ToList();
        // The clock is pinned inside salon hours, so before opening the read is taken at opening
        // and after closing at closing.
        var now = Clamp(clock.TimeOfDay, open, close);
        // Both lookahead points are measured from the pinned time and are not clamped again.
        var soon = now.Add(TimeSpan.FromMinutes(15));
        var next = now.Add(TimeSpan.FromMinutes(30));

        var freeNow = new List<string>();
        var freeSoon = new List<string>();
        var freeLater = new List<string>();

        foreach (var lane in all)
        {
            // On a closed day all three lists stay empty, and unstaffed lanes never appear in
            // them.
            if (dayClosed || !IsStaffed(lane))
            {
                continue;
            }

            // Each technician lands in at most one list, the earliest point at which they are
            // free; someone free now is not repeated in the later lists.
            if (IsFreeAt(lane, now))
            {
                freeNow.Add(lane.TechnicianName);
            }
            else if (IsFreeAt(lane, soon))
            {
                freeSoon.Add(lane.TechnicianName);
            }
            else if (IsFreeAt(lane, next))
            {
                freeLater.Add(lane.TechnicianName);
            }
        }

        var windows = new List<BoardBestWindow>();
        if (!dayClosed)
        {
            foreach (var tick in Ticks(open, close))
            {
                // Past slots are skipped only when the clock is today; for any other date every
                // tick of the day is a candidate.
                if (tick.Time < now && clock.Date == DateTime.Today)
                {
                    continue;
                }

                // Counts across all lanes; IsFreeAt already rejects lanes that are unstaffed or
                // off shift at that tick.
                var free = all.Count(l => IsFreeAt(l, tick.Time));
                if (free > 0)
                {
                    windows.Add(new BoardBestWindow(tick.Label, free));
                }
            }
        }

        // Keeps the three slots with the most free technicians; ties are ordered by label text
        // rather than by time.
        return new BoardWalkInSnapshot(
            freeNow,
            freeSoon,
            freeLater,
            windows.OrderByDescending(w => w.FreeCount).ThenBy(w => w.Label).Take(3).ToList()
        );
    }

    /// <summary>
    /// Busy-vs-free for every slot, across on-shift techs only. On a closed day everyone on
    /// shift counts as booked and nobody as available.
    /// </summary>
    public static IReadOnlyList<BoardHeatCell> HeatMap(
        IEnumerable<AppointmentDayLane> lanes,
        TimeSpan open,
        TimeSpan close,
        bool dayClosed
    )
    {
        // Unstaffed lanes are dropped once; shift hours are then checked tick by tick.
        var staffed = lanes.Where(IsStaffed).ToList();
        var cells = new List<BoardHeatCell>();
        foreach (var tick in Ticks(open, close))
        {
            // Membership changes from slot to slot, so a technician whose shift starts at 11:00 is
            // absent from the 9:00 cell.
            var onShift = staffed.Where(l => IsOnShiftAt(l, tick.Time)).ToList();
            // On a closed day every on-shift technician counts as booked, so any slot with someone
            // scheduled reads 100% and red.
            var booked = dayClosed
                ? onShift.Count
                : onShift.Count(l => IsBusyAt(l.Items, tick.Time));
            // Example: 4 on shift with 3 busy gives 1 available and 75%, which HeatColor shows as
            // yellow.
            var available = dayClosed ? 0 : Math.Max(0, onShift.Count - booked);
            // A slot with nobody on shift reads 0% and green instead of dividing by zero.
            var utilization = onShift.Count == 0
                ? 0
                : (int)Math.Round(booked * 100d / onShift.Count);

            cells.Add(new BoardHeatCell(
                tick.Time,
                tick.Label,
                utilization,
                booked,
                available,
                HeatColor(utilization)
            ));
        }

        return cells;
    }

    /// <summary>
    /// Who is booked at each slot, read across the whole day; each booking lands in the slot
    /// it starts in, and the current slot is flagged when the board shows today.
    /// </summary>
    public static IReadOnlyList<BoardHourRoster> HourRoster(
        IEnumerable<AppointmentDayLane> lanes,
        TimeSpan open,
        TimeSpan close,
        bool dayClosed,
        DateTime clock
    )
    {
        var ticks = Ticks(open, close);
        // A closed day or an empty axis returns no slots at all rather than empty ones.
        if (dayClosed || ticks.Count == 0)
        {
            return Array.Empty<BoardHourRoster>();
        }

        // One bucket per tick, keyed by its start time; the keys are distinct because ticks step
        // by StepMinutes.
        var buckets = ticks.ToDictionary(tick => tick.Time, _ => new List<BoardHourTechRow>());
        // Only today gets a current slot: the clock is clamped to salon hours and rounded down to
        // a slot start, so 10:47 flags 10:30. For other dates MinValue matches no tick.
        var nowTick = clock.Date == DateTime.Today ? SnapDown(clock.TimeOfDay, open, close) : TimeSpan.MinValue;

        foreach (var lane in lanes)
        {
            // Live bookings only, taken in start order within each lane; the final order in each
            // slot is set by technician name below.
            foreach (var appointment in lane.Items.Where(Live).OrderBy(a => a.AppointmentTime))
            {
                var slot = SlotOf(appointment, ticks, close);
                // Bookings that map to no slot, such as one starting at or after close, are left
                // off the roster.
                if (!slot.HasValue || !buckets.TryGetValue(slot.Value, out var bucket))
                {
                    continue;
                }

                // Falls back to the lane's technician when the booking has no employee or the
                // employee's name is blank.
                var technician = string.IsNullOrWhiteSpace(appointment.Employee?.FullName)
                    ? lane.TechnicianName
                    : appointment.Employee.FullName;

                bucket.Add(new BoardHourTechRow(
                    appointment,
                    technician,
                    appointment.CustomerName,
                    HourDetail(appointment)
                ));
            }
        }

        return ticks
            .Select(tick =>
            {
                // Sorted case-insensitively by name; OrderBy is stable, so rows with the same name
                // keep the order they were added in.
                var rows = buckets[tick.Time]
                    .OrderBy(row => row.TechnicianName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The label uses a fixed 12-hour "h:mm tt" pattern, unlike the culture short time
                // used by Ticks.
                return new BoardHourRoster(
                    tick.Time,
                    DateTime.Today.Add(tick.Time).ToString("h:mm tt"),
                    rows.Count,
                    tick.Time == nowTick,
                    rows
                );
            })
            .ToList();
    }

    /// <summary>The slot an appointment belongs to, by the exact minute it is booked for.</summary>
    private static TimeSpan? SlotOf(
        Appointment appointment,
        IReadOnlyList<BoardTimeTick> ticks,
        TimeSpan close
    )
    {
        // Read through WallClock, as Covers and BuildBlocks do, so every panel places a booking by
        // the same time of day.
        var start = AppointmentScheduleService.WallClock(appointment.AppointmentTime).TimeOfDay;
        foreach (var tick in ticks)
        {
            // Each tick covers [tick, tick + 30 min), cut short at close; with close at 17:15 the
            // last tick covers only 17:00 to 17:15.
            var end = tick.Time.Add(TimeSpan.FromMinutes(StepMinutes));
            if (end > close)
            {
                end = close;
            }

            if (start >= tick.Time && start < end)
            {
                return tick.Time;
            }
        }

        // A booking before the first tick still gets a row in the first slot.
        if (ticks.Count == 0)
        {
            return null;
        }

        // Reached only when no tick matched: a start before opening is folded into the first slot,
        // so an 8:45 booking on a 9:00 board goes to 9:00.
        if (start < ticks[0].Time)
        {
            return ticks[0].Time;
        }

        // A start at or after close returns null here, and HourRoster then skips the booking.
        var last = ticks[^1].Time;
        return start >= last && start < close ? last : null;
    }

    /// <summary>Service · time · phone, with any deviation from the default status shown.</summary>
    private static string HourDetail(Appointment appointment)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(appointment.ServiceSummary))
        {
            parts.Add(appointment.ServiceSummary);
        }

        // The time window is always added, so the detail is never empty even when the service and
        // phone are blank.
        parts.Add(appointment.TimeWindowText);
        if (!string.IsNullOrWhiteSpace(appointment.CustomerPhone))
        {
            parts.Add(appointment.CustomerPhone);
        }

        // Scheduled bookings and any status without its own label read "Confirmed" and are left
        // out; a checked-in booking ends with "· Checked In".
        var status = StatusLabel(appointment.Status);
        if (!string.Equals(status, "Confirmed", StringComparison.OrdinalIgnoreCase))
        {
            parts.Add(status);
        }

        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// Clamps to salon hours, then rounds down to a multiple of StepMinutes counted from midnight,
    /// dropping seconds; 10:47 gives 10:30.
    /// </summary>
    private static TimeSpan SnapDown(TimeSpan time, TimeSpan open, TimeSpan close)
    {
        var clamped = (int)Clamp(time, open, close).TotalMinutes;
        return TimeSpan.FromMinutes(clamped - (clamped % StepMinutes));
    }

    /// <summary>
    /// Front door, on-the-floor and up-next — each across every technician's lane and sorted by
    /// booked time so the pipeline reads in service order. Up-next is capped at five.
    /// </summary>
    public static BoardClientFlow ClientFlow(IEnumerable<AppointmentDayLane> lanes, DateTime clock)
    {
        // Pairs each live booking with its lane so the technician's name can be shown beside it.
        var all = lanes
            .SelectMany(l => l.Items.Select(a => (Lane: l, Appointment: a)))
            .Where(x => Live(x.Appointment))
            .ToList();

        // Checked-in clients, earliest booked first, each shown with how long past their booked
        // time they are.
        var waiting = all
            .Where(x => x.Appointment.Status == AppointmentStatus.CheckedIn)
            .OrderBy(x => x.Appointment.AppointmentTime)
            .Select(x => new BoardFlowItem(
                x.Appointment,
                x.Appointment.CustomerName,
                WaitText(x.Appointment, clock),
                x.Lane.TechnicianName
            ))
            .ToList();

        // In-progress bookings; the lane's technician name fills both text fields.
        var active = all
            .Where(x => x.Appointment.Status == AppointmentStatus.InProgress)
            .OrderBy(x => x.Appointment.AppointmentTime)
            .Select(x => new BoardFlowItem(
                x.Appointment,
                x.Appointment.CustomerName,
                x.Lane.TechnicianName,
                x.Lane.TechnicianName
            ))
            .ToList();

        // Compared as full date and time, so a scheduled booking earlier than the clock is left
        // out; only the five earliest are kept.
        var upNext = all
            .Where(x =>
                x.Appointment.Status == AppointmentStatus.Scheduled
                && x.Appointment.AppointmentTime >= clock
            )
            .OrderBy(x => x.Appointment.AppointmentTime)
            .Take(5)
            .Select(x => new BoardFlowItem(
                x.Appointment,
                x.Appointment.CustomerName,
                x.Appointment.AppointmentTime.ToString("t"),
                x.Lane.TechnicianName
            ))
            .ToList();

        return new BoardClientFlow(waiting, active, upNext);
    }

    /// <summary>
    /// Builds one lane's agenda, blocks, utilization and status texts. Filters change only what is
    /// drawn; utilization, the current client and openings are all computed from the unfiltered
    /// bookings.
    /// </summary>
    public static BoardLaneVisual Visualize(
        AppointmentDayLane lane,
        Employee? technician,
        TimeSpan open,
        TimeSpan close,
        bool dayClosed,
        BoardFilter filter,
        DateTime clock
    )
    {
        // The agenda takes filtered bookings of any status, including cancelled and completed
        // ones, unlike the live-only figures below.
        var agenda = lane.Items.Where(a => Matches(a, filter)).ToList();

        // Off-shift techs are measured against the salon's hours and show no openings.
        var onShift = IsStaffed(lane);
        // Off-shift lanes borrow the salon's hours so utilization still has a span to divide by.
        var shiftOpen = onShift ? lane.ShiftOpen : open;
        var shiftClose = onShift ? lane.ShiftClose : close;

        // Only still-live work counts; a completed cut should not inflate utilization.
        var liveMinutes = lane.Items.Where(Live).Sum(DurationOf);
        // A one-minute floor keeps the division defined when a shift has no length.
        var shiftMinutes = Math.Max(1, Minutes(shiftClose, shiftOpen));
        // Example: 300 live minutes on a 480-minute shift is 62.5, which decimal rounding to even
        // makes 62; overbooked shifts are capped at 100.
        var utilization = !onShift || dayClosed
            ? 0
            : Math.Clamp((int)Math.Round(liveMinutes * 100m / shiftMinutes), 0, 100);

        // Closed days draw nothing; off-shift lanes lay their bookings over salon hours with the
        // gaps removed, so they show work but no openings; on-shift lanes get free and busy blocks
        // over their own shift.
        var blocks = dayClosed
            ? (IReadOnlyList<BoardBlock>)Array.Empty<BoardBlock>()
            : !onShift
                ? BuildBlocks(lane.Items, open, close, filter)
                    .Where(b => !b.IsFree)
                    .ToList()
                : BuildBlocks(lane.Items, lane.ShiftOpen, lane.ShiftClose, filter);
        // The current point is today's clock held inside salon hours; on any other date it is the
        // opening time.
        var now = clock.Date == DateTime.Today ? Clamp(clock.TimeOfDay, open, close) : open;
        // The first live booking covering that point, in lane order.
        var current = lane.Items.Where(Live).FirstOrDefault(a => Covers(a, now));

        // Prefers the first opening at or after now, else the day's first opening even if it has
        // passed, so an on-shift lane with any gap never reads "No openings".
        var nextFree = !onShift
            ? null
            : blocks.FirstOrDefault(b => b.IsFree && b.Start >= now)
                ?? blocks.FirstOrDefault(b => b.IsFree);

        return new BoardLaneVisual
        {
            Source = lane,
            TechnicianName = lane.TechnicianName,
            Initials = InitialsOf(lane.TechnicianName),
            AvatarPath = technician?.AvatarImagePath,
            Position = string.IsNullOrWhiteSpace(technician?.Position)
                ? "Technician"
                : technician.Position,
            CountText = $"{lane.Items.Count(Live)}",
            UtilizationText = $"{utilization}%",
            Utilization = utilization,
            HasAvailability = blocks.Any(b => b.IsFree),
            HasAgenda = agenda.Count > 0,
            CurrentClientText = current is null ? string.Empty : current.CustomerName,
            BusyUntilText = current is null
                ? string.Empty
                : $"Busy until {current.AppointmentTime.AddMinutes(DurationOf(current)):t}",
            NextAvailableText = nextFree is null
                ? "No openings"
                : $"Next open {DateTime.Today.Add(nextFree.Start):t}",
            AgendaItems = agenda,
            Blocks = filter.AvailableOnly ? blocks.Where(b => b.IsFree).ToList() : blocks,
        };
    }

    /// <summary>
    /// Scheduled and any unlisted status fall through to "Confirmed"; Matches compares the status
    /// filter against these labels, and HourDetail hides the default one.
    /// </summary>
    public static string StatusLabel(AppointmentStatus status) => status switch
    {
        AppointmentStatus.CheckedIn => "Checked In",
        AppointmentStatus.InProgress => "In Service",
        AppointmentStatus.Completed => "Completed",
        AppointmentStatus.NoShow => "No Show",
        AppointmentStatus.Cancelled => "Cancelled",
        _ => "Confirmed",
    };

    public static Color AccentOf(AppointmentStatus status) => status switch
    {
        AppointmentStatus.CheckedIn => Color.FromRgb(22, 163, 74),
        AppointmentStatus.InProgress => Color.FromRgb(124, 58, 237),
        AppointmentStatus.Completed => Color.FromRgb(148, 163, 184),
        AppointmentStatus.NoShow => Color.FromRgb(220, 38, 38),
        AppointmentStatus.Cancelled => Color.FromRgb(203, 213, 225),
        _ => Color.FromRgb(59, 130, 246),
    };

    /// <summary>
    /// A missing or non-positive duration counts as an hour, so coverage, blocks and utilization
    /// never see a zero-length booking.
    /// </summary>
    public static int DurationOf(Appointment appointment) =>
        appointment.DurationMinutes > 0 ? appointment.DurationMinutes : 60;

    /// <summary>Up to two letters standing in for a technician's avatar.</summary>
    public static string InitialsOf(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "?";
        }

        // Splits only on spaces, dropping empty entries, so repeated spaces do not produce empty
        // words.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A single word gives its first two letters, "x" giving "X"; several words give the first
        // and last initials, "ab cd ef" giving "AE".
        return words.Length == 1
            ? words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant()
            : $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[^1][0])}";
    }

    /// <summary>
    /// Distinct categories across bookings of every status, compared case-insensitively with the
    /// first spelling kept; each value comes from ServiceTypeOf, which Matches also uses, so any
    /// listed value matches at least one booking.
    /// </summary>
    public static IReadOnlyList<string> ServiceTypes(IEnumerable<AppointmentDayLane> lanes) =>
        lanes.SelectMany(l => l.Items)
            .Select(ServiceTypeOf)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList();

    /// <summary>
    /// At 50 or below the result is green, including negative values; 51 to 75 gives yellow, 76 to
    /// 90 orange, and anything above 90 red.
    /// </summary>
    public static Color HeatColor(int percent)
    {
        // Bucketed, not gradated — dispatch reads busyness at a glance and needs the
        // thresholds to mean the same thing in every cell.
        if (percent <= 50)
        {
            return Color.FromRgb(22, 163, 74);
        }

        if (percent <= 75)
        {
            return Color.FromRgb(234, 179, 8);
        }

        if (percent <= 90)
        {
            return Color.FromRgb(249, 115, 22);
        }

        return Color.FromRgb(220, 38, 38);
    }

    /// <summary>
    /// Walks live bookings in start order with a cursor that marks where busy time has reached; a
    /// gap between the cursor and the next start becomes a free block, and whatever remains up to
    /// close becomes the last one.
    /// </summary>
    private static IReadOnlyList<BoardBlock> BuildBlocks(
        IEnumerable<Appointment> items,
        TimeSpan open,
        TimeSpan close,
        BoardFilter filter
    )
    {
        var ordered = items.Where(Live).OrderBy(a => a.AppointmentTime).ToList();
        var blocks = new List<BoardBlock>();
        var cursor = open;

        foreach (var appointment in ordered)
        {
            // Both ends are clamped to the window, so a booking that runs past close is cut at
            // close.
            var start = Clamp(AppointmentScheduleService.WallClock(appointment.AppointmentTime).TimeOfDay, open, close);
            var end = Clamp(start.Add(TimeSpan.FromMinutes(DurationOf(appointment))), open, close);

            // After clamping, a booking wholly before open has end equal to open, and one wholly
            // after close has start equal to close; both are skipped.
            if (end <= open || start >= close)
            {
                continue;
            }

            // An overlapping booking starts before the cursor and adds no free block.
            if (start > cursor)
            {
                blocks.Add(FreeBlock(cursor, start, open));
            }

            // Filters hide a booking's block, but its interval stays closed – hiding a client's
            // name should not make a technician look falsely available.
            if (Matches(appointment, filter) && !filter.AvailableOnly)
            {
                blocks.Add(BusyBlock(appointment, start, end, open));
            }

            // The cursor only moves forward, so a short booking nested in a longer one does not
            // reopen time: 10:00–11:30 then 10:30–11:00 leaves it at 11:30.
            if (end > cursor)
            {
                cursor = end;
            }
        }

        if (cursor < close)
        {
            blocks.Add(FreeBlock(cursor, close, open));
        }

        return blocks;
    }

    private static BoardBlock FreeBlock(TimeSpan start, TimeSpan end, TimeSpan open)
    {
        var minutes = Minutes(end, start);

        // Top is measured from the open passed to BuildBlocks, which is the shift start for
        // on-shift lanes. A 90-minute gap is 156 − 4 = 152 px tall and labelled "1h 30m open"; a
        // 45-minute gap gets "45 min open".
        return new BoardBlock
        {
            IsFree = true,
            Start = start,
            Top = Offset(start, open),
            Height = Math.Max(22, minutes / (double)StepMinutes * SlotHeight - 4),
            TimeText = $"{DateTime.Today.Add(start):t}–{DateTime.Today.Add(end):t}",
            GapLabel = minutes >= 60 ? $"{minutes / 60}h {minutes % 60:00}m open" : $"{minutes} min open",
            DurationLabel = $"{minutes} min",
            SpanMinutes = minutes,
        };
    }

    private static BoardBlock BusyBlock(
        Appointment appointment,
        TimeSpan start,
        TimeSpan end,
        TimeSpan open
    )
    {
        // The drawn span uses the clamped times, while DurationLabel shows the booked duration, so
        // a booking cut at close keeps its full length in the label.
        var minutes = Minutes(end, start);

        return new BoardBlock
        {
            IsFree = false,
            Start = start,
            Appointment = appointment,
            Top = Offset(start, open),
            Height = Math.Max(MinSlotWidth, minutes / (double)StepMinutes * SlotHeight - 4),
            Title = appointment.CustomerName,
            Subtitle = appointment.ServiceSummary,
            TimeText = appointment.TimeWindowText,
            StatusLabel = StatusLabel(appointment.Status),
            Accent = AccentOf(appointment.Status),
            DurationLabel = $"{DurationOf(appointment)} min",
            SpanMinutes = minutes,
        };
    }

    private static bool Matches(Appointment appointment, BoardFilter filter)
    {
        if (!string.IsNullOrWhiteSpace(filter.Customer))
        {
            var term = filter.Customer.Trim();
            // The customer term matches the name or the phone as a case-insensitive substring; a
            // null phone is read as empty.
            if (!appointment.CustomerName.Contains(term, StringComparison.OrdinalIgnoreCase)
                && !((appointment.CustomerPhone ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
        }

        // A blank or "All" value turns the service and status filters off; otherwise each must
        // match exactly, ignoring case.
        if (!string.IsNullOrWhiteSpace(filter.Service)
            && !string.Equals(filter.Service, "All", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(ServiceTypeOf(appointment), filter.Service, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Status is compared by display label, so a "Confirmed" filter selects scheduled bookings.
        if (!string.IsNullOrWhiteSpace(filter.Status)
            && !string.Equals(filter.Status, "All", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(StatusLabel(appointment.Status), filter.Status, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The booking's own service category wins, then the first non-null category among its lines by
    /// sort order, then "General".
    /// </summary>
    private static string ServiceTypeOf(Appointment appointment) =>
        appointment.Service?.Category
        ?? appointment.Lines
            .OrderBy(l => l.SortOrder)
            .Select(l => l.Service?.Category)
            .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))
        ?? "General";

    /// <summary>How many 30-minute slots a lane leaves open across its own shift.</summary>
    private static int FreeTickCount(IEnumerable<Appointment> items, TimeSpan open, TimeSpan close)
    {
        var free = 0;
        // Samples the start of each 30-minute step in the shift; a step is free when no live
        // booking covers that instant, so a 10:10–10:20 booking leaves the 10:00 step free.
        for (var m = (int)open.TotalMinutes; m < close.TotalMinutes; m += StepMinutes)
        {
            if (!IsBusyAt(items, TimeSpan.FromMinutes(m)))
            {
                free++;
            }
        }

        return free;
    }

    /// <summary>Only concrete technicians are ever on the clock.</summary>
    private static bool IsStaffed(AppointmentDayLane lane) =>
        lane.EmployeeId.HasValue && lane.IsWorking;

    /// <summary>
    /// The shift is half-open, so a shift ending at 17:00 is off at exactly 17:00.
    /// </summary>
    private static bool IsOnShiftAt(AppointmentDayLane lane, TimeSpan time) =>
        IsStaffed(lane)
        && time >= lane.ShiftOpen
        && time < lane.ShiftClose;

    private static bool IsFreeAt(AppointmentDayLane lane, TimeSpan time) =>
        IsOnShiftAt(lane, time) && !IsBusyAt(lane.Items, time);

    private static bool IsBusyAt(IEnumerable<Appointment> items, TimeSpan time) =>
        items.Where(Live).Any(a => Covers(a, time));

    /// <summary>
    /// Half-open interval from start to start plus duration: a 45-minute booking at 10:00 covers
    /// 10:44 but not 10:45.
    /// </summary>
    private static bool Covers(Appointment appointment, TimeSpan time)
    {
        var start = AppointmentScheduleService.WallClock(appointment.AppointmentTime).TimeOfDay;
        var end = start.Add(TimeSpan.FromMinutes(DurationOf(appointment)));
        return time >= start && time < end;
    }

    private static string WaitText(Appointment appointment, DateTime clock)
    {
        // Whole minutes since the booked time, truncated; an early arrival or one within the first
        // minute reads "Just arrived".
        var minutes = Math.Max(0, (int)(clock - appointment.AppointmentTime).TotalMinutes);
        return minutes > 0 ? $"{minutes} min" : "Just arrived";
    }

    /// <summary>
    /// Cancelled, no-show and completed bookings drop out of every count, block and list that
    /// filters through this.
    /// </summary>
    private static bool Live(Appointment appointment) =>
        appointment.Status switch
        {
            AppointmentStatus.Cancelled or AppointmentStatus.NoShow or AppointmentStatus.Completed => false,
            _ => true,
        };

    /// <summary>
    /// Whole minutes from start to end, seconds truncated, floored at zero.
    /// </summary>
    private static int Minutes(TimeSpan end, TimeSpan start) =>
        Math.Max(0, (int)(end - start).TotalMinutes);

    /// <summary>
    /// Unlike Math.Clamp this does not throw when close is before open; the open check runs first
    /// and wins.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan value, TimeSpan open, TimeSpan close)
    {
        if (value < open)
        {
            return open;
        }

        if (value > close)
        {
            return close;
        }

        return value;
    }
}
