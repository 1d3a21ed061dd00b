/*
 * Pulls pending mobile punches from the cloud API, matches each to an active employee by phone
 * digits and then by name, and applies it to the time clock inside the DB gate. Each handled row
 * is acked with a status carrying the punch result and any location details, then audited. A row
 * that throws is audited and left unacked, and it blocks that employee's later rows for the rest
 * of the run so their punches keep their order. Once every row is done, each employee with an
 * imported punch is queued once for technician-day publishing.
 */
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Imports mobile-submitted punches from the cloud. Each punch is matched by phone or name
/// to a desk employee and applied through <see cref="ITimeClockService.ApplyRemotePunchAsync"/>.
/// Every handled row is acked; a punch with no matching employee is acked
/// with "No matching desk employee".
/// </summary>
public sealed class MobileTimeClockImportService : IMobileTimeClockImportService
{
    private readonly ISalonCheckinApiClient _api;
    private readonly SalonDbGate _dbGate;
    private readonly IEmployeeRepository _employees;
    private readonly ITimeClockService _clock;
    private readonly ITechnicianDaySyncService _techDay;
    private readonly IAuditService _audit;

    public MobileTimeClockImportService(
        ISalonCheckinApiClient api,
        SalonDbGate dbGate,
        IEmployeeRepository employees,
        ITimeClockService clock,
        ITechnicianDaySyncService techDay,
        IAuditService audit)
    {
        _api = api;
        _dbGate = dbGate;
        _employees = employees;
        _clock = clock;
        _techDay = techDay;
        _audit = audit;
    }

    /// <summary>
    /// Returns 0 when the API is disabled or nothing is pending. Otherwise it returns the count of
    /// matched rows that completed, including rows the clock applied with a note (result.Ok false).
    /// </summary>
    public async Task<int> ImportPendingAsync(CancellationToken cancellationToken = default)
    {
        if (!_api.IsEnabled) return 0;

        var pending = await _api.GetPendingMobileTimeClockAsync(cancellationToken).ConfigureAwait(false);
        if (pending.Count == 0) return 0;

        // The active staff list is read once and used for every row in this run.
        var staff = await _employees.GetActiveAsync().ConfigureAwait(false);
        var imported = 0;
        // A set, so an employee with several punches in one run is queued for publishing only
        // once.
        var touched = new HashSet<int>();
        // A punch that failed stays pending, so that person's later punches wait for it to go first.
        var held = new HashSet<int>();

        foreach (var row in pending)
        {
            var employee = MatchStaff(staff, row.Phone, row.TechnicianName);
            // Unmatched rows are never held. A held row is neither acked nor audited in this run,
            // so it stays unacked.
            if (employee is not null && held.Contains(employee.Id))
                continue;
            try
            {
                // Each punch runs inside the DB gate, as a mobile checkout does, so it is serialized
                // with other gated work on the shared context.
                await _dbGate.RunAsync(async () =>
                {
                    if (employee is null)
                    {
                        await _api.AckMobileTimeClockAsync(row.Id, "No matching desk employee", cancellationToken)
                            .ConfigureAwait(false);
                        await _audit.LogAsync("MobileTimeClockSkipped",
                            $"{row.PunchType} · no match for {row.Phone}/{row.TechnicianName}").ConfigureAwait(false);
                        return;
                    }

                    var result = await _clock.ApplyRemotePunchAsync(
                            employee.Id, row.PunchType, row.PunchedAtLocal)
                        .ConfigureAwait(false);

                    var securityNote = FormatSecurityNote(row);
                    // Example: result.Ok with VerificationStatus "verified" and DistanceMeters
                    // 12.4 gives "Imported · <FullName> · verified · 12m".
                    var ackStatus = result.Ok
                        ? "Imported · " + employee.FullName
                        : "Applied with note: " + result.Message;
                    if (!string.IsNullOrWhiteSpace(securityNote))
                        ackStatus += " · " + securityNote;

                    await _api.AckMobileTimeClockAsync(row.Id, ackStatus, cancellationToken)
                        .ConfigureAwait(false);
                    await _audit.LogAsync("MobileTimeClockImported",
                        $"{employee.FullName} · {row.PunchType} · {securityNote ?? row.VerificationStatus ?? "no-geo"}")
                        .ConfigureAwait(false);

                    // Reached only when apply, ack and audit all succeed; if any of them throws,
                    // the employee is not counted or published and is held instead.
                    touched.Add(employee.Id);
                    imported++;
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The exception filter lets cancellation escape, which ends the run before any
                // publish is queued. An unmatched row that throws holds nobody.
                if (employee is not null)
                    held.Add(employee.Id);
                await _audit.LogAsync("MobileTimeClockImportFailed", $"{row.Id}: {ex.Message}")
                    .ConfigureAwait(false);
            }
        }

        // Publishing waits until every row is processed.
        foreach (var id in touched)
            _techDay.QueuePublish(id);

        return imported;
    }

    // ---------- matching ----------

    /// <summary>
    /// Match by phone tail first, then fall back to a name match among active staff
    /// (exact first, then contains).
    /// </summary>
    private static Employee? MatchStaff(IReadOnlyList<Employee> staff, string? phone, string? name)
    {
        // A phone needs at least 7 digits to be tried; shorter or missing numbers go straight to
        // name matching.
        var digits = DigitsOnly(phone);
        if (digits.Length >= 7)
        {
            // Only the last 10 digits are compared. Example: "+1 (555) 123-4567" gives digits
            // 15551234567 and tail 5551234567, which matches a stored "555-123-4567" or
            // "15551234567". A stored phone shorter than the tail cannot match by its ending.
            var tail = digits.Length <= 10 ? digits : digits[^10..];
            var hits = staff.Where(e =>
            {
                var d = DigitsOnly(e.Phone);
                return d.Length > 0 && (d == digits || d.EndsWith(tail, StringComparison.Ordinal));
            }).ToList();
            // Several phone hits are narrowed by name among those hits; if that finds nobody, the
            // name search below runs over all staff.
            if (hits.Count == 1) return hits[0];
            if (hits.Count > 1)
            {
                var byName = MatchByName(hits, name); // disambiguate by name
                if (byName is not null) return byName;
            }
        }

        return MatchByName(staff, name);
    }

    private static Employee? MatchByName(IEnumerable<Employee> staff, string? name)
    {
        // A null or blank name matches nobody.
        var needle = (name ?? string.Empty).Trim();
        if (needle.Length == 0) return null;

        var list = staff.Where(e => e.IsActive).ToList();
        // A case-insensitive exact name wins. Otherwise the first employee in list order whose
        // name contains the text is returned, so a short text such as "an" picks whichever listed
        // name contains it first.
        return list.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.FullName)
                   && e.FullName.Equals(needle, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.FullName)
                   && e.FullName.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the location note from whichever fields are present, in a fixed order. Example:
    /// "verified", 12.4 m, accuracy 8.6 m, on Wi-Fi, coordinates 10.123456/20.5 gives "verified ·
    /// 12m · ±9m · WiFi · 10.12346,20.5". A null OnSalonWifi adds nothing, and the result is null
    /// when no field is present.
    /// </summary>
    private static string? FormatSecurityNote(CloudMobileTimeClockDto row)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(row.VerificationStatus))
            parts.Add(row.VerificationStatus.Trim());
        if (row.DistanceMeters is not null)
            parts.Add($"{row.DistanceMeters:0}m");
        if (row.AccuracyMeters is not null)
            parts.Add($"±{row.AccuracyMeters:0}m");
        if (row.OnSalonWifi == true)
            parts.Add("WiFi");
        else if (row.OnSalonWifi == false)
            parts.Add("no-WiFi");
        if (row.IsMockLocation == true)
            parts.Add("MOCK");
        if (row.Latitude is not null && row.Longitude is not null)
            parts.Add($"{row.Latitude:0.#####},{row.Longitude:0.#####}");

        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    private static string DigitsOnly(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.Where(char.IsDigit).ToArray());
}
