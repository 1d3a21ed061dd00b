/*
 * Computes salon appointment availability by turning existing appointments into busy blocks and
 * checking whether a start time fits the opening window and the free technician capacity.
 * BuildSlots calls Place once per half-hour step, and NextOpenTime takes the first open slot from
 * BuildSlots. Place may call PickFreeTechnician to choose a technician. Times are compared as
 * unspecified-kind wall-clock values from WallClock, and each overlap test pads both intervals
 * with BufferMinutes.
 */
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class AppointmentScheduleService : IAppointmentScheduleService
{
    /// <summary>
    /// Default window in minutes from midnight: 9 * 60 = 540 and 19 * 60 + 30 = 1170. ResolveWindow
    /// uses these only when no explicit open or close time is passed.
    /// </summary>
    public const int OpenMinutes = 9 * 60;
    public const int CloseMinutes = 19 * 60 + 30;
    public const int StepMinutes = 30;
    public const int BufferMinutes = 10;
    public const int DefaultServiceMinutes = 30;

    /// <summary>How many people a party may exceed the free capacity by and still be offered online.</summary>
    public const int SoftOverbookAllowance = 2;

    /// <summary>
    /// Supplies every user-facing message through T(key, args), including rejection reasons and
    /// formatted durations.
    /// </summary>
    private readonly ILanguageService _loc;

    public AppointmentScheduleService(ILanguageService loc)
    {
        _loc = loc;
    }

    /// <summary>
    /// Converts UTC values to local time and returns the same clock reading with Kind set to
    /// Unspecified. Slot times and stored appointment times then compare directly regardless of
    /// their original kind.
    /// </summary>
    public static DateTime WallClock(DateTime value)
    {
        var local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        return DateTime.SpecifyKind(local.Date.Add(local.TimeOfDay), DateTimeKind.Unspecified);
    }

    public static DateTime WallDate(DateTime value) => WallClock(value).Date;

    /// <summary>
    /// Services with a non-positive duration count as DefaultServiceMinutes, and the total is at
    /// least 15. Example: 45 plus 0 gives 45 + 30 = 75.
    /// </summary>
    public int SumDuration(IEnumerable<Service> services)
    {
        var sum = services.Sum(s => s.DurationMinutes > 0 ? s.DurationMinutes : DefaultServiceMinutes);
        return Math.Max(15, sum);
    }

    /// <summary>
    /// Picks one of three message forms. 45 gives the minutes form, 120 gives h = 2 with m = 0 and
    /// the hours-only form, and 90 gives h = 1, m = 30 and the hours-and-minutes form.
    /// </summary>
    public string FormatDuration(int minutes)
    {
        if (minutes < 60) return _loc.T("ApptDurationMin", minutes);
        var h = minutes / 60;
        var m = minutes % 60;
        return m == 0
            ? _loc.T("ApptDurationHours", h)
            : _loc.T("ApptDurationHourMin", h, m);
    }

    /// <summary>
    /// Each block's start goes through WallClock and its duration through ClampDuration, and its
    /// party size is raised to at least 1, so later overlap and seat counts never see zero or
    /// negative values.
    /// </summary>
    public IReadOnlyList<AppointmentBusyBlock> ToBlocks(
        IEnumerable<Appointment> appointments, int? ignoreAppointmentId = null)
    {
        // Scheduled, checked-in, in-progress and completed appointments block time. When
        // ignoreAppointmentId is given, that appointment is left out.
        return appointments
            .Where(a => a.Status is AppointmentStatus.Scheduled or AppointmentStatus.CheckedIn or AppointmentStatus.InProgress or AppointmentStatus.Completed)
            .Where(a => !ignoreAppointmentId.HasValue || a.Id != ignoreAppointmentId.Value)
            .Select(a => new AppointmentBusyBlock(
                a.Id,
                WallClock(a.AppointmentTime),
                ClampDuration(a.DurationMinutes),
                a.EmployeeId,
                Math.Max(1, a.PartySize)))
            .ToList();
    }

    /// <summary>
    /// Counts busy blocks that overlap the padded interval, optionally only those of one employee.
    /// Durations under 15 minutes are raised to 15.
    /// </summary>
    public int CountOverlaps(DateTime start, int durationMinutes, IReadOnlyList<AppointmentBusyBlock> busy, int? employeeId)
    {
        var duration = Math.Max(15, durationMinutes);
        return busy.Count(b => Overlaps(start, duration, b.Start, b.DurationMinutes) &&
                               (!employeeId.HasValue || b.EmployeeId == employeeId.Value));
    }

    public IReadOnlyList<AppointmentSlotOffer> BuildSlots(
        DateTime day,
        int durationMinutes,
        IReadOnlyList<AppointmentBusyBlock> busy,
        IReadOnlyList<Employee> technicians,
        int? preferredEmployeeId,
        TimeSpan? open = null,
        TimeSpan? close = null,
        bool dayClosed = false,
        IReadOnlySet<int>? preferEmployeeIds = null,
        int partySize = 1,
        bool assignLater = false)
    {
        // The same 15-minute floor is applied again in Place.
        var duration = Math.Max(15, durationMinutes);
        var date = day.Date;
        var now = DateTime.Now;

        var (dayOpen, dayClose) = ResolveWindow(open, close);
        var list = new List<AppointmentSlotOffer>();

        if (dayClosed || dayClose <= dayOpen)
        {
            return list;
        }

        // Steps every 30 minutes while the whole service still ends by closing. With the default
        // 540–1170 window and a 60-minute service, the last start is 1110 (18:30), since 1110 + 60
        // = 1170.
        for (var minutes = dayOpen; minutes + duration <= dayClose; minutes += StepMinutes)
        {
            var stepLocal = WallClock(date.AddMinutes(minutes));
            // A slot on today's date still counts as current until five minutes after it starts,
            // so a 14:00 slot is offered until 14:05.
            var isPast = date == now.Date && stepLocal < now.AddMinutes(-5);
            // With assignLater no technician is probed and autoAssign is false, so Place stops
            // after the capacity checks without choosing anyone.
            var probeTech = assignLater ? null : preferredEmployeeId;
            var place = Place(stepLocal, duration, busy, technicians, probeTech,
                autoAssign: !assignLater && !preferredEmployeeId.HasValue,
                open, close, preferEmployeeIds, partySize, assignLater);
            var free = Math.Max(0, place.FreeCapacity);

            // The last flag is true only for a bookable slot where no particular technician was
            // requested or assignment is deferred.
            list.Add(new AppointmentSlotOffer(
                TimeSpan.FromMinutes(minutes),
                stepLocal.ToString("t"),
                !isPast && place.CanBook,
                free,
                place.MaxOnlinePartySize,
                place.CanBook && (assignLater || !preferredEmployeeId.HasValue)));
        }

        return list;
    }

    public DateTime? NextOpenTime(
        DateTime day,
        int durationMinutes,
        IReadOnlyList<AppointmentBusyBlock> busy,
        IReadOnlyList<Employee> technicians,
        int? preferredEmployeeId,
        TimeSpan? open = null,
        TimeSpan? close = null,
        bool dayClosed = false,
        IReadOnlySet<int>? preferEmployeeIds = null,
        int partySize = 1,
        bool assignLater = false)
    {
        var slot = BuildSlots(day, durationMinutes, busy, technicians, preferredEmployeeId, open, close, dayClosed,
                preferEmployeeIds, partySize, assignLater)
            .FirstOrDefault(s => s.IsOpen);
        // The offer's start is an offset from midnight, so adding it to the date rebuilds the
        // wall-clock start time.
        return slot is null ? null : WallClock(day.Date.Add(slot.Start));
    }

    /// <summary>
    /// Checks run in order: the window, then capacity, then party size, then technician assignment.
    /// The first failure returns its localized reason, with free capacity and the online party
    /// limit still reported.
    /// </summary>
    public AppointmentPlaceResult Place(
        DateTime start,
        int durationMinutes,
        IReadOnlyList<AppointmentBusyBlock> busy,
        IReadOnlyList<Employee> technicians,
        int? preferredEmployeeId,
        bool autoAssign,
        TimeSpan? open = null,
        TimeSpan? close = null,
        IReadOnlySet<int>? preferEmployeeIds = null,
        int partySize = 1,
        bool assignLater = false,
        bool allowLargeParty = false)
    {
        var duration = Math.Max(15, durationMinutes);
        var party = Math.Max(1, partySize);
        var (dayOpen, dayClose) = ResolveWindow(open, close);

        var end = start.AddMinutes(duration);
        // If dayClose is 1440, this is midnight at the start of the next day, so a service may end
        // exactly at midnight.
        var dayClosed = start.Date.AddMinutes(dayClose);
        if (start.TimeOfDay.TotalMinutes < dayOpen || end > dayClosed)
        {
            return new AppointmentPlaceResult(false, null, _loc.T("ApptSlotPastClose"), 0, 0);
        }

        var duringSlot = busy.Where(b => Overlaps(start, duration, b.Start, b.DurationMinutes)).ToList();
        var busyTechIds = duringSlot.Where(b => b.EmployeeId.HasValue).Select(b => b.EmployeeId!.Value).ToHashSet();
        // Overlapping blocks without a technician reserve seats. Their party sizes are subtracted
        // from the free technician count.
        var reservedFreeSeats = duringSlot.Where(b => !b.EmployeeId.HasValue).Sum(b => Math.Max(1, b.PartySize));

        var freeTechs = technicians.Where(t => !busyTechIds.Contains(t.Id)).ToList();
        if (preferEmployeeIds is { Count: > 0 })
        {
            freeTechs = freeTechs.Where(t => preferEmployeeIds.Contains(t.Id)).ToList();
        }

        // Example: four technicians, one busy, and two unassigned one-person blocks give 3 − 2 = 1
        // free seat and an online limit of 1 + 2 = 3. A party of 4 must call.
        var freeCapacity = freeTechs.Count - reservedFreeSeats;
        var maxOnlineParty = freeCapacity <= 0 ? 0 : freeCapacity + SoftOverbookAllowance;

        if (freeCapacity <= 0)
        {
            return new AppointmentPlaceResult(false, null, _loc.T("ApptSlotFull"), freeCapacity, maxOnlineParty);
        }

        if (!allowLargeParty && party > maxOnlineParty)
        {
            return new AppointmentPlaceResult(false, null,
                _loc.T("ApptPartyCallSalon", party, freeCapacity, maxOnlineParty),
                freeCapacity, maxOnlineParty, RequiresCall: true);
        }

        // Beyond the soft allowance → hard refuse.
        if (party > freeCapacity + SoftOverbookAllowance)
        {
            return new AppointmentPlaceResult(false, null,
                _loc.T("ApptPartyCallSalon", party, freeCapacity, maxOnlineParty),
                freeCapacity, maxOnlineParty, RequiresCall: true);
        }

        // With no preferred technician and no auto-assignment, the slot is accepted unassigned.
        if (assignLater || (!autoAssign && !preferredEmployeeId.HasValue))
        {
            return new AppointmentPlaceResult(true, null, string.Empty, freeCapacity, maxOnlineParty);
        }

        if (!autoAssign)
        {
            if (!preferredEmployeeId.HasValue)
            {
                return new AppointmentPlaceResult(true, null, string.Empty, freeCapacity, maxOnlineParty);
            }
            var techId = preferredEmployeeId.Value;
            var name = technicians.FirstOrDefault(t => t.Id == techId)?.FullName ?? techId.ToString();
            // A requested technician who is already in an overlapping block is refused by name,
            // even when other seats are free.
            if (busyTechIds.Contains(techId))
            {
                return new AppointmentPlaceResult(false, null, _loc.T("ApptTechBusy", name), freeCapacity, maxOnlineParty);
            }
            if (party > freeCapacity && !allowLargeParty)
            {
                return new AppointmentPlaceResult(false, null, _loc.T("ApptSlotFull"), freeCapacity, maxOnlineParty);
            }
            return new AppointmentPlaceResult(true, techId, string.Empty, freeCapacity, maxOnlineParty);
        }

        if (technicians.Count == 0)
        {
            return new AppointmentPlaceResult(true, null, string.Empty, freeCapacity, maxOnlineParty);
        }
        var pick = PickFreeTechnician(start, busy, freeTechs);
        return pick is null
            ? new AppointmentPlaceResult(false, null, _loc.T("ApptNoTechFree"), freeCapacity, maxOnlineParty)
            : new AppointmentPlaceResult(true, pick.Id, _loc.T("ApptAssigned", pick.FullName), freeCapacity, maxOnlineParty);
    }

    /// <summary>
    /// Scores each free technician against all of their busy blocks on the start's date, not only
    /// overlapping ones. Candidates are ordered by fewest appointments that day, then by the
    /// largest distance in minutes to their nearest appointment, then by lowest Id. A technician
    /// with no appointments that day gets a gap of 720 minutes.
    /// </summary>
    private static Employee? PickFreeTechnician(
        DateTime start,
        IReadOnlyList<AppointmentBusyBlock> busy,
        IReadOnlyList<Employee> freeTechs)
    {
        if (freeTechs.Count == 0) return null;
        var day = start.Date;
        return freeTechs
            .Select(tech =>
            {
                var todays = busy.Where(b => b.EmployeeId == tech.Id && WallDate(b.Start) == day).ToList();
                var load = todays.Count;
                var gap = todays.Select(b => Math.Abs((start - b.Start).TotalMinutes)).DefaultIfEmpty(12 * 60).Min();
                return (tech, load, gap);
            })
            .OrderBy(x => x.load)
            .ThenByDescending(x => x.gap)
            .ThenBy(x => x.tech.Id)
            .Select(x => x.tech)
            .FirstOrDefault();
    }

    /// <summary>
    /// Both intervals are extended by BufferMinutes, and touching counts as overlap. A 10:00 block
    /// of 30 minutes ends at 10:40, so a 10:40 start overlaps it and a 10:45 start does not.
    /// </summary>
    private static bool Overlaps(DateTime aStart, int aDuration, DateTime bStart, int bDuration)
    {
        var aEnd = aStart.AddMinutes(aDuration + BufferMinutes);
        var bEnd = bStart.AddMinutes(bDuration + BufferMinutes);
        return aStart < bEnd && bStart <= aEnd;
    }

    /// <summary>
    /// Non-positive durations become 60 minutes, and the result is kept between 15 and 480.
    /// </summary>
    private static int ClampDuration(int minutes) => Math.Clamp(minutes > 0 ? minutes : 60, 15, 8 * 60);

    /// <summary>
    /// Rounds both times to whole minutes and raises a negative open time to 0. A close time not
    /// after opening becomes opening plus eight hours, and the close time is capped at midnight
    /// (1440).
    /// </summary>
    private static (int dayOpen, int dayClose) ResolveWindow(TimeSpan? open, TimeSpan? close)
    {
        var dayOpen = open.HasValue ? (int)Math.Round(open.Value.TotalMinutes) : OpenMinutes;
        var dayClose = close.HasValue ? (int)Math.Round(close.Value.TotalMinutes) : CloseMinutes;
        if (dayOpen < 0) dayOpen = 0;
        if (dayClose <= dayOpen) dayClose = dayOpen + 8 * 60;
        if (dayClose > 1440) dayClose = 1440;
        return (dayOpen, dayClose);
    }
}
