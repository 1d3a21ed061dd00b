/*
 * Texts technicians and guests through the check-in API client, with messages built from localized
 * templates and the technician's first name. Technician messages go out only when the employee
 * exists and has SMS notifications on, and each passes through ShouldSkip first. ShouldSkip keeps
 * the last sent fingerprint and time for each employee, with one record for turn texts and one for
 * appointment texts. Guest messages are sent directly, with no throttling.
 */
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class StaffNotifyService : IStaffNotifyService
{
    /// <summary>
    /// Any second turn text to the same employee within 25 seconds of the last one sent is dropped,
    /// whatever its content. For example, with a send at 10:00:00, another turn text at 10:00:20 is
    /// skipped even if it names a different customer.
    /// </summary>
    private static readonly TimeSpan BurstWindow = TimeSpan.FromSeconds(25);
    /// <summary>
    /// An identical fingerprint is suppressed for 5 minutes. For example, the same position and
    /// customer again at 10:03:00 is skipped, while a different pair at that time is sent.
    /// </summary>
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromMinutes(5);

    private readonly IEmployeeRepository _employees;
    private readonly ISalonCheckinApiClient _api;
    private readonly ILanguageService _loc;
    /// <summary>
    /// There is one last-sent record per employee. Turn and appointment texts use separate maps, so
    /// a turn text never blocks an appointment text, or the reverse.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, (string Fingerprint, DateTime SentUtc)> _lastTurnSms = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, (string Fingerprint, DateTime SentUtc)> _lastApptSms = new();
    /// <summary>
    /// One lock serves both maps, so the read-compare-write in ShouldSkip cannot interleave between
    /// two concurrent notifications for the same employee.
    /// </summary>
    private readonly object _gate = new();

    public StaffNotifyService(
        IEmployeeRepository employees,
        ISalonCheckinApiClient api,
        ILanguageService loc)
    {
        _employees = employees;
        _api = api;
        _loc = loc;
    }

    public async Task NotifyTechnicianTurnAsync(int employeeId, int queuePosition, string customerName)
    {
        // Positions of zero or below produce no text.
        if (queuePosition <= 0)
            return;

        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee is null || !employee.SmsNotifyEnabled)
            return;

        var name = FirstName(employee.FullName);
        var body = _loc.T("TechSmsTurn", name, queuePosition, customerName);
        // The turn fingerprint is position plus customer. ShouldSkip compares it
        // case-insensitively, so "Ana" and "ana" at the same position count as duplicates.
        var fingerprint = $"{queuePosition}|{customerName}";
        if (ShouldSkip(employeeId, fingerprint, _lastTurnSms, BurstWindow))
            return;

        await _api.SendSmsAsync(employee.Phone, body).ConfigureAwait(false);
    }

    public async Task NotifyTechnicianAppointmentAsync(
        int employeeId,
        string customerName,
        DateTime when,
        string serviceName)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee is null || !employee.SmsNotifyEnabled)
            return;

        var name = FirstName(employee.FullName);
        var body = _loc.T("TechSmsAppt", name, customerName, when.ToString("t"), serviceName);
        var fingerprint = $"{customerName}|{when:o}|{serviceName}";
        // Passing TimeSpan.Zero turns off the burst rule for appointments, so only the 5-minute
        // identical-fingerprint rule applies.
        if (ShouldSkip(employeeId, fingerprint, _lastApptSms, TimeSpan.Zero))
            return;

        await _api.SendSmsAsync(employee.Phone, body).ConfigureAwait(false);
    }

    public Task NotifyGuestAsync(string phone, string message) =>
        _api.SendSmsAsync(phone, message);

    public Task NotifyGuestMovedAsync(string phone, DateTime when, string techName) =>
        _api.SendSmsAsync(
            phone,
            _loc.T("GuestSmsDeskMoved", when.ToString("t"), techName));

    public Task NotifyGuestCancelledAsync(string phone, DateTime when) =>
        _api.SendSmsAsync(
            phone,
            _loc.T("GuestSmsDeskCancelled", when.ToString("t")));

    /// <summary>
    /// Returns true to suppress a send. The burst window blocks any repeat. The duplicate window
    /// blocks only a matching fingerprint. Both are measured from the last send that was not
    /// skipped.
    /// </summary>
    private bool ShouldSkip(
        int employeeId,
        string fingerprint,
        System.Collections.Concurrent.ConcurrentDictionary<int, (string Fingerprint, DateTime SentUtc)> lastByEmployee,
        TimeSpan burstWindow)
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            if (lastByEmployee.TryGetValue(employeeId, out var prev))
            {
                if (burstWindow > TimeSpan.Zero && now - prev.SentUtc < burstWindow)
                    return true;
                if (string.Equals(prev.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase)
                    && now - prev.SentUtc < DuplicateWindow)
                    return true;
            }

            // A new record is stored only when the message will go out. Skipped attempts leave the
            // earlier timestamp in place, so repeated suppressed calls do not extend the window.
            lastByEmployee[employeeId] = (fingerprint, now);
            return false;
        }
    }

    /// <summary>
    /// Takes the text before the first space after trimming, so "  Ana Maria Lopez " gives "Ana". A
    /// null or blank name gives "Hi", which is then used as the name in the template.
    /// </summary>
    private static string FirstName(string fullName)
    {
        var t = (fullName ?? string.Empty).Trim();
        if (t.Length == 0)
            return "Hi";
        var idx = t.IndexOf(' ');
        return idx < 0 ? t : t[..idx];
    }
}
