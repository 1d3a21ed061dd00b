/*
 * Appointment scheduling math: summing service durations, formatting minutes, turning appointments
 * into busy blocks, counting overlaps, and building slots, placements and next open times for a
 * day from busy blocks, technicians, opening hours, party size and assignment options.
 */
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

public interface IAppointmentScheduleService
{
    int SumDuration(IEnumerable<Service> services);
    string FormatDuration(int minutes);
    IReadOnlyList<AppointmentBusyBlock> ToBlocks(IEnumerable<Appointment> appointments, int? ignoreAppointmentId = null);
    /// <summary>
    /// Counts overlaps of a start and duration against busy blocks; employeeId is nullable but has
    /// no default, so every caller must pass it explicitly, even as null.
    /// </summary>
    int CountOverlaps(DateTime start, int durationMinutes, IReadOnlyList<AppointmentBusyBlock> busy, int? employeeId);

    /// <summary>
    /// Grid cells for the selected day between the given open and close hours.
    /// </summary>
    IReadOnlyList<AppointmentSlotOffer> BuildSlots(
        DateTime day, int durationMinutes,
        IReadOnlyList<AppointmentBusyBlock> busy,
        IReadOnlyList<Employee> technicians,
        int? preferredEmployeeId,
        TimeSpan? open = null, TimeSpan? close = null,
        bool dayClosed = false,
        IReadOnlySet<int>? preferEmployeeIds = null,
        int partySize = 1,
        bool assignLater = false);

    /// <summary>
    /// Place takes the same inputs as BuildSlots except dayClosed, adds autoAssign (no default) and
    /// allowLargeParty (default false), and returns a single AppointmentPlaceResult.
    /// </summary>
    AppointmentPlaceResult Place(
        DateTime start, int durationMinutes,
        IReadOnlyList<AppointmentBusyBlock> busy,
        IReadOnlyList<Employee> technicians,
        int? preferredEmployeeId,
        bool autoAssign,
        TimeSpan? open = null, TimeSpan? close = null,
        IReadOnlySet<int>? preferEmployeeIds = null,
        int partySize = 1,
        bool assignLater = false,
        bool allowLargeParty = false);

    /// <summary>First free grid time on the chosen day, or null.</summary>
    DateTime? NextOpenTime(
        DateTime day, int durationMinutes,
        IReadOnlyList<AppointmentBusyBlock> busy,
        IReadOnlyList<Employee> technicians,
        int? preferredEmployeeId,
        TimeSpan? open = null, TimeSpan? close = null,
        bool dayClosed = false,
        IReadOnlySet<int>? preferEmployeeIds = null,
        int partySize = 1,
        bool assignLater = false);
}
