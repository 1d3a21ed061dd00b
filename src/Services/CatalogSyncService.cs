/*
 * Moves the salon catalog both ways between the local database and a cloud API.
 * PublishToCloudAsync reads active categories, services and upsells, floor-staff employees and
 * their skill profiles, and maps them into a CloudSalonCatalogDto. It writes that catalog to
 * CatalogSnapshotStore and, if the API client is enabled, pushes it. SyncFromCloudAsync pulls a
 * catalog, upserts categories and then services (matching by cloud id, then by name), and
 * deactivates cloud-linked rows the pull no longer carries. Both public methods hold the same
 * one-slot semaphore and report failures other than cancellation as false.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
using SalonManagement.Services.Subscription;
using SalonManagement.Repositories.Interfaces;

namespace SalonManagement.Services;

public sealed class CatalogSyncService : ICatalogSyncService
{
    private readonly ISalonCheckinApiClient _api;
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _dbGate;
    private readonly ISalonSettingsRepository _settings;
    private readonly IEmployeeRepository _employees;
    /// <summary>
    /// One-slot semaphore shared by publish and pull: each waits on it before any database or API
    /// work and releases it in finally, so on this instance a publish and a pull never run at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CatalogSyncService(
        ISalonCheckinApiClient api,
        SalonDbContext db,
        SalonDbGate dbGate,
        ISalonSettingsRepository settings,
        IEmployeeRepository employees)
    {
        _api = api;
        _db = db;
        _dbGate = dbGate;
        _settings = settings;
        _employees = employees;
    }

    /// <summary>
    /// Returns true once a snapshot is built and written locally, whether or not the cloud push
    /// runs. Returns false when no snapshot could be built or any exception other than cancellation
    /// is thrown. Cancellation propagates to the caller after the semaphore is released.
    /// </summary>
    public async Task<bool> PublishToCloudAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CloudSalonCatalogDto? catalog = null;
            // RunAsync hands back only a bool, so the built catalog leaves the lambda through the
            // captured variable; the second null test also lets the code below treat catalog as
            // non-null.
            if (!await _dbGate.RunAsync(async () =>
                {
                    catalog = await BuildCatalogSnapshotAsync(cancellationToken).ConfigureAwait(false);
                    return catalog is not null;
                }, cancellationToken).ConfigureAwait(false)
                || catalog is null)
            {
                return false;
            }

            // Write the local snapshot before the cloud call so the catalog is available
            // even when the network is briefly unavailable.
            CatalogSnapshotStore.TryWrite(catalog);

            // With the API disabled, the local snapshot alone counts as a successful publish.
            if (!_api.IsEnabled)
            {
                return true;
            }

            // If the push throws, the catch below returns false even though the local snapshot was
            // already written.
            await _api.PushCatalogAsync(catalog, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns null when no service survives the filters, so a catalog with zero services is never
    /// written or pushed; categories, upsells and technicians alone do not count.
    /// </summary>
    private async Task<CloudSalonCatalogDto?> BuildCatalogSnapshotAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        // A missing cloud salon id becomes an empty string, and the tester-store check and the
        // published SalonId both use this trimmed value.
        var salonId = (settings.CloudSalonId ?? string.Empty).Trim();
        // Demo/sample rows are published ONLY for the Microsoft Store tester store.
        // A real store never syncs demo data to the cloud, even if a sample row is still
        // in the local DB.
        var allowSample = StoreTesterAccounts.IsTesterStore(salonId);

        var categories = await _db.ServiceCategories.AsNoTracking()
            .Where(c => c.IsActive && (allowSample || !c.CloudId.StartsWith(SampleDataService.CloudIdPrefix)))
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Besides inactive and (outside the tester store) sample rows, this drops the one row
        // whose CloudId is exactly "__DESK_WALKIN__".
        var services = await _db.Services.AsNoTracking()
            .Where(s => s.IsActive
                     && (allowSample || !s.CloudId.StartsWith(SampleDataService.CloudIdPrefix))
                     && s.CloudId != "__DESK_WALKIN__")
            .OrderBy(s => s.SortOrder)
            .ThenBy(s => s.Name)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Upsells are filtered only on IsActive; no sample-prefix rule applies to them.
        var upsells = await _db.ServiceUpsells.AsNoTracking()
            .Where(u => u.IsActive)
            .OrderBy(u => u.SortOrder)
            .ThenBy(u => u.Name)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var employees = await _employees.GetAllAsync().ConfigureAwait(false);
        // Inactive floor staff are still published, active ones first, and carry their Active flag
        // so the receiver can tell them apart.
        var techs = employees
            .Where(e => e.IsFloorStaff && (allowSample || !SampleDataService.IsSampleEmployee(e)))
            .OrderByDescending(e => e.IsActive)
            .ThenBy(e => e.FullName)
            .ToList();

        var skillProfiles = await _db.TechnicianServiceProfiles.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        // Maps each EmployeeId to the category names from its skill profile rows; employees
        // without profiles are absent and get null skills below.
        var skillsByEmp = skillProfiles
            .GroupBy(p => p.EmployeeId)
            .ToDictionary(g => g.Key, g => g.Select(p => p.ServiceCategory).ToList());

        // Built before services, upsells and technicians are mapped, because their category ids
        // and skills are resolved against this published list.
        var publishedCategories = BuildPublishedCategories(categories, services);

        // The tester-store label replaces the salon name only when the name is blank and sample
        // data is allowed; otherwise the stored name is sent as is, even if blank.
        var catalog = new CloudSalonCatalogDto
        {
            SalonId = salonId,
            SalonName = string.IsNullOrWhiteSpace(settings.SalonName) && allowSample ? "Microsoft Store Tester" : settings.SalonName,
            SalonPhone = settings.Phone,
            SalonAddress = settings.Address,
            SalonHours = FormatHoursLabel(settings),
            TimeZoneId = SalonDeskClock.PublishTimeZoneId(),
            Categories = publishedCategories,
            Services = services.Select(s => new CloudSalonServiceDto
            {
                Id = PublishId(s.CloudId, s.Id.ToString()),
                CategoryId = ResolvePublishedCategoryId(s.Category, publishedCategories),
                Name = s.Name,
                Description = s.Description,
                Price = s.Price,
                DurationMinutes = s.DurationMinutes,
                Active = s.IsActive,
                SortOrder = s.SortOrder
            }).ToList(),
            Upsells = upsells.Select(u => new CloudSalonUpsellDto
            {
                Id = PublishId(u.CloudId, u.Id.ToString()),
                Name = u.Name,
                Description = u.Description,
                Price = u.Price,
                ExtraMinutes = u.ExtraMinutes,
                Category = string.IsNullOrWhiteSpace(u.Category) ? "General" : u.Category.Trim(),
                ServiceId = ResolvePublishedServiceId(u.ServiceId, services),
                Active = u.IsActive
            }).ToList(),
            Technicians = techs.Select(t =>
            {
                // Compares dates on the local machine clock, so a DayOffOn of yesterday does not
                // mark the technician as off today.
                var offToday = t.DayOffOn.HasValue && t.DayOffOn.Value.Date == DateTime.Today;
                var workDays = TechnicianWorkSchedule.Parse(t.WorkScheduleJson, settings.OpenTime, settings.CloseTime);
                return new CloudSalonTechnicianDto
                {
                    Id = t.Id.ToString(),
                    Name = allowSample
                        ? t.FullName.Replace("Demo · ", "", StringComparison.OrdinalIgnoreCase).Trim()
                        : t.FullName,
                    Phone = string.IsNullOrWhiteSpace(t.Phone) ? null : t.Phone.Trim(),
                    Active = t.IsActive,
                    OffToday = offToday,
                    IsAvailable = !offToday && TechnicianWorkSchedule.IsWorking(t.WorkScheduleJson, DateTime.Today),
                    Skills = BuildPublishedSkills(skillsByEmp.GetValueOrDefault(t.Id), publishedCategories),
                    // Copy the photo into the cloud snapshot under the technician's id; fall back
                    // to the local path when no copy was made.
                    PhotoPath = CatalogSnapshotStore.CopyTechnicianPhoto(t.Id.ToString(), t.AvatarImagePath) ?? t.AvatarImagePath,
                    WorkDays = workDays.Select(d => new CloudTechnicianWorkDayDto
                    {
                        Day = d.Day,
                        Working = d.Working,
                        Open = d.Open,
                        Close = d.Close
                    }).ToList()
                };
            }).ToList()
        };

        if (catalog.Services.Count == 0)
            return null;

        return catalog;
    }

    /// <summary>
    /// Lists both the published category id and the exact assigned name for each skill, without
    /// duplicates. Example: assigned ["Nails", " nails ", ""] with published {Id "cat-1", Name
    /// "Nails"} gives ["cat-1", "Nails"]. The second entry trims to "nails", which is already seen
    /// ignoring case, and the blank is skipped. Returns null instead of an empty list.
    /// </summary>
    private static List<string>? BuildPublishedSkills(
        IReadOnlyList<string>? assigned,
        IReadOnlyList<CloudSalonCategoryDto> published)
    {
        if (assigned is null || assigned.Count == 0)
            return null;

        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in assigned)
        {
            var name = raw.Trim();
            if (name.Length == 0)
                continue;
            var mapped = ResolvePublishedCategoryId(name, published);
            if (!string.IsNullOrWhiteSpace(mapped) && seen.Add(mapped))
                list.Add(mapped);
            // Keep the exact assigned name too.
            if (seen.Add(name))
                list.Add(name);
        }

        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// A non-blank cloud id wins and is trimmed; otherwise the caller's fallback, usually the local
    /// numeric Id, is used unchanged.
    /// </summary>
    private static string FirstId(string? cloudId, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(cloudId))
            return cloudId.Trim();

        return fallback;
    }

    /// <summary>
    /// Strips a leading "__SAMPLE__" (any case) so sample rows publish clean ids. Example:
    /// "__SAMPLE__cat-3" becomes "cat-3". A bare "__SAMPLE__" leaves an empty id, so the fallback
    /// is used.
    /// </summary>
    private static string PublishId(string? cloudId, string fallback)
    {
        var id = FirstId(cloudId, fallback);
        if (id.StartsWith("__SAMPLE__", StringComparison.OrdinalIgnoreCase))
            id = id["__SAMPLE__".Length..];
        return string.IsNullOrWhiteSpace(id) ? fallback : id;
    }

    /// <summary>
    /// Builds categories in two passes. Real category rows come first, deduplicated by trimmed name
    /// ignoring case, with blanks and invented leftovers skipped. Then come categories that exist
    /// only as text on services, which get the raw text as their id.
    /// </summary>
    private static List<CloudSalonCategoryDto> BuildPublishedCategories(
        IReadOnlyList<ServiceCategory> rows,
        IReadOnlyList<Service> services)
    {
        var list = new List<CloudSalonCategoryDto>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var c in rows.Where(c => c.IsActive).OrderBy(c => c.SortOrder).ThenBy(c => c.Name))
        {
            var name = (c.Name ?? string.Empty).Trim();
            if (name.Length == 0 || CatalogCategoryPublishRules.IsInventedLeftover(name))
                continue;
            if (!seenNames.Add(name))
                continue;

            list.Add(new CloudSalonCategoryDto
            {
                Id = PublishId(c.CloudId, c.Id.ToString()),
                Name = name,
                SortOrder = c.SortOrder,
                Active = c.IsActive
            });
        }

        // Second pass: service Category strings that no category row already covers. Distinct
        // ignores case, so "Nails" and "nails" yield one candidate.
        foreach (var raw in services
                     .Select(s => (s.Category ?? string.Empty).Trim())
                     .Where(n => n.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var name = CatalogCategoryPublishRules.DisplayName(raw);
            // Skipped when either the display name or the raw text is an invented leftover, when a
            // published entry already has this name or uses the raw text as its id, or when the
            // name was added earlier.
            if (CatalogCategoryPublishRules.IsInventedLeftover(name)
                || CatalogCategoryPublishRules.IsInventedLeftover(raw)
                || list.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(c.Id, raw, StringComparison.OrdinalIgnoreCase))
                || !seenNames.Add(name))
                continue;

            // Exact assigned name becomes the public id — no rename, no invented bucket.
            list.Add(new CloudSalonCategoryDto
            {
                Id = raw,
                Name = name,
                SortOrder = list.Count + 1,
                Active = true
            });
        }

        return list;
    }

    /// <summary>
    /// Looks only among the services being published, so an upsell tied to an inactive, sample or
    /// excluded service gets an empty ServiceId.
    /// </summary>
    private static string ResolvePublishedServiceId(int serviceId, IReadOnlyList<Service> services)
    {
        var svc = services.FirstOrDefault(s => s.Id == serviceId);
        return svc is null ? "" : PublishId(svc.CloudId, svc.Id.ToString());
    }

    /// <summary>
    /// Maps a local category name to a published category id, in this order: blank input,
    /// name-or-id match, invented placeholder, then the raw name. Returns an empty string, never
    /// null, when nothing applies.
    /// </summary>
    private static string ResolvePublishedCategoryId(string? categoryName, IReadOnlyList<CloudSalonCategoryDto> published)
    {
        var key = (categoryName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            // Blank assigned category is NEVER invented to "General". If there is exactly one
            // real active category, bind only to that category's own (exact) id; otherwise
            // unresolved-empty surfaces under an Other bucket.
            return published.Count == 1 ? published[0].Id ?? "" : "";
        }

        // Match either the published name or the published id.
        var match = published.FirstOrDefault(c =>
            string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.Id, key, StringComparison.OrdinalIgnoreCase));
        if (match is not null) return match.Id ?? "";

        // If the stored assigned name is an invented placeholder, never send that name to the
        // public site — fall back to the single category's id or empty (Other).
        if (CatalogCategoryPublishRules.IsInventedLeftover(key)
            || CatalogCategoryPublishRules.IsInventedLeftover(CatalogCategoryPublishRules.DisplayName(key)))
        {
            return published.Count == 1 ? published[0].Id ?? "" : "";
        }

        // Assigned to a category we did not publish: send the assigned value as-is.
        return key;
    }

    /// <summary>
    /// Produces one "Day open–close" or "Day closed" entry per schedule day, joined with "; ".
    /// Example: days 0 and 1, with 0 CLOSED, give "Sun closed; Mon {Open}–{Close}". A day outside
    /// 0–6 is labelled "Day n".
    /// </summary>
    private static string FormatHoursLabel(SalonManagement.Models.SalonSettings settings)
    {
        var schedule = BusinessHoursSchedule.FromSettings(settings);
        var names = new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        return string.Join("; ", schedule.Days
            .OrderBy(d => d.Day)
            .Select(d => d.Day is >= 0 and < 7 ? names[d.Day] : $"Day {d.Day}")
            .Select((name, i) =>
            {
                // Re-sorts the days and takes position i so each label lines up with the same day
                // used for the name in the previous Select.
                var day = schedule.Days.OrderBy(d => d.Day).ElementAt(i);
                if (string.Equals(day.DayType, "CLOSED", StringComparison.OrdinalIgnoreCase))
                    return $"{name} closed";
                return $"{name} {day.Open}–{day.Close}";
            }));
    }

    /// <summary>
    /// Returns false without waiting on the semaphore when the API is disabled. Otherwise it
    /// returns false for a null catalog, a catalog with no named categories or services, or any
    /// exception other than cancellation. It returns true only after the changes are saved.
    /// </summary>
    public async Task<bool> SyncFromCloudAsync(CancellationToken cancellationToken = default)
    {
        if (!_api.IsEnabled)
            return false;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var catalog = await _api.GetCatalogAsync(cancellationToken).ConfigureAwait(false);
            if (catalog is null)
                return false;

            // Rows with blank names are dropped here, so the upserts below can call Trim on Name
            // without a null check.
            var categories = (catalog.Categories ?? new List<CloudSalonCategoryDto>()).Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList();
            var services = (catalog.Services ?? new List<CloudSalonServiceDto>()).Where(s => !string.IsNullOrWhiteSpace(s.Name)).ToList();
            // An empty cloud catalog leaves the local services untouched.
            if (categories.Count == 0 && services.Count == 0)
                return false;

            // Categories and services are upserted and then saved with a single SaveChangesAsync,
            // so both sets of changes are written together.
            await _dbGate.RunAsync(async () =>
            {
                await UpsertCategoriesAsync(categories, cancellationToken).ConfigureAwait(false);
                await UpsertServicesAsync(categories, services, cancellationToken).ConfigureAwait(false);
                await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Matches each incoming category by cloud id (only when the incoming id is non-blank, ignoring
    /// case), otherwise by name. Each matched or new row then takes the incoming CloudId, name,
    /// order and active flag. A row matched by name with a blank incoming id therefore ends up with
    /// an empty CloudId.
    /// </summary>
    private async Task UpsertCategoriesAsync(
        IReadOnlyList<CloudSalonCategoryDto> incoming,
        CancellationToken cancellationToken)
    {
        var existing = await _db.ServiceCategories.ToListAsync(cancellationToken).ConfigureAwait(false);
        var seen = new HashSet<int>();

        foreach (var row in incoming.OrderBy(c => c.SortOrder).ThenBy(c => c.Name))
        {
            var cloudId = (row.Id ?? string.Empty).Trim();
            var name = row.Name.Trim();
            var match = existing.FirstOrDefault(c =>
                          !string.IsNullOrWhiteSpace(cloudId)
                          && string.Equals(c.CloudId, cloudId, StringComparison.OrdinalIgnoreCase))
                      ?? existing.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

            if (match is null)
            {
                match = new ServiceCategory();
                _db.ServiceCategories.Add(match);
                // New rows join the in-memory list so a later incoming row with the same id or
                // name updates the same entity rather than adding another.
                existing.Add(match);
            }

            match.CloudId = cloudId;
            match.Name = name;
            match.SortOrder = row.SortOrder;
            match.IsActive = row.Active;
            // New rows still have Id 0 here; this is harmless because the stale filter below
            // requires Id > 0.
            seen.Add(match.Id);
        }

        // Never hard-delete rows (would break service FKs) — a category absent from the latest
        // publish is only RETIRED if it was cloud-linked. Pure local rows (no CloudId yet) are
        // preserved.
        foreach (var stale in existing.Where(c => c.Id > 0
                                                  && !seen.Contains(c.Id)
                                                  && !string.IsNullOrWhiteSpace(c.CloudId)))
            stale.IsActive = false;
    }

    /// <summary>
    /// Mirrors UpsertCategoriesAsync for services. Category names are resolved from the incoming
    /// category DTOs rather than the database, and new rows start with skill level 1 and turn
    /// credit 1.0.
    /// </summary>
    private async Task UpsertServicesAsync(
        IReadOnlyList<CloudSalonCategoryDto> categories,
        IReadOnlyList<CloudSalonServiceDto> incoming,
        CancellationToken cancellationToken)
    {
        var existing = await _db.Services.ToListAsync(cancellationToken).ConfigureAwait(false);
        var seen = new HashSet<int>();

        foreach (var row in incoming.OrderBy(s => s.SortOrder).ThenBy(s => s.Name))
        {
            var cloudId = (row.Id ?? string.Empty).Trim();
            var name = row.Name.Trim();
            var match = existing.FirstOrDefault(s =>
                          !string.IsNullOrWhiteSpace(cloudId)
                          && string.Equals(s.CloudId, cloudId, StringComparison.OrdinalIgnoreCase))
                      ?? existing.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

            if (match is null)
            {
                match = new Service
                {
                    RequiredSkillLevel = 1,
                    TurnCredit = 1.0m
                };
                _db.Services.Add(match);
                existing.Add(match);
            }

            var category = ResolveCategoryName(row.CategoryId, categories);
            match.CloudId = cloudId;
            match.Name = name;
            match.Description = string.IsNullOrWhiteSpace(row.Description) ? null : row.Description.Trim();
            match.Category = category;
            match.Price = row.Price;
            // A positive incoming duration wins; otherwise the current value is kept, with a floor
            // of 1. Example: an incoming 0 with a stored 45 keeps 45, and with a stored 0 it
            // becomes 1.
            match.DurationMinutes = row.DurationMinutes > 0 ? row.DurationMinutes : Math.Max(1, match.DurationMinutes);
            match.SortOrder = row.SortOrder;
            match.IsActive = row.Active;

            // Rows added in this pass have no database Id until SaveChangesAsync, so only existing
            // rows are recorded as seen.
            if (match.Id > 0)
                seen.Add(match.Id);
        }

        // Retire ONLY cloud-linked rows that the latest publish no longer carries; pure local
        // rows (no CloudId yet) are never auto-archived.
        foreach (var stale in existing.Where(s => s.Id > 0
                                                  && !seen.Contains(s.Id)
                                                  && !string.IsNullOrWhiteSpace(s.CloudId)))
            stale.IsActive = false;
    }

    /// <summary>
    /// Turns a cloud category id back into the local category name, trying an id match and then a
    /// name match, both trimmed and ignoring case. Example: "cat-1" with {Id "cat-1", Name "Nails"}
    /// gives "Nails". An unknown id is stored as the category text itself.
    /// </summary>
    private static string ResolveCategoryName(string? categoryId, IReadOnlyList<CloudSalonCategoryDto> categories)
    {
        var id = (categoryId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(id))
        {
            // Blank cloud category: use the single real category's name if there is exactly one,
            // otherwise "General".
            return categories.Count == 1 && !string.IsNullOrWhiteSpace(categories[0].Name)
                ? categories[0].Name.Trim()
                : "General";
        }

        var match = categories.FirstOrDefault(c => string.Equals((c.Id ?? string.Empty).Trim(), id, StringComparison.OrdinalIgnoreCase))
                 ?? categories.FirstOrDefault(c => string.Equals((c.Name ?? string.Empty).Trim(), id, StringComparison.OrdinalIgnoreCase));
        return !string.IsNullOrWhiteSpace(match?.Name) ? match.Name.Trim() : id;
    }
}
