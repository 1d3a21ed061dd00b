/*
 * Keeps a local copy of the salon's client directory. It fetches the directory from a cloud API
 * and from a kiosk on the LAN at the same time, merges the rows by phone number, and replaces the
 * stored profiles and habit tallies only when the merged content has changed. Both pulls and list
 * queries hand their database work to _gate.RunAsync. Between pulls the instance remembers when a
 * background pull may next call the cloud and the fingerprint of the last set it wrote. Pulled
 * subscribers receive every result that PullAsync returns.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Configuration;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class ClientDirectoryService : IClientDirectoryService
{
    /// <summary>
    /// Static, so every instance shares one client; the 8-second timeout caps each kiosk request.
    /// </summary>
    private static readonly HttpClient LanHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Case-insensitive matching lets kiosk JSON bind to the DTO whatever the casing of its
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions LanJson = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly SalonDbContext _db;
    private readonly ISalonCheckinApiClient _api;
    private readonly ISalonSettingsRepository _settings;
    private readonly SalonCheckinApiOptions _apiOptions;
    private readonly SalonDbGate _gate;

    /// <summary>
    /// Starts at MinValue, so the first background pull always calls the cloud.
    /// </summary>
    private DateTime _nextCloudUtc = DateTime.MinValue;

    /// <summary>
    /// Held per instance and never read from the database. A non-empty merge always yields a
    /// non-empty fingerprint, so the first non-empty pull after construction always writes.
    /// </summary>
    private string _lastFingerprint = string.Empty;

    /// <summary>
    /// Raised for every pull that returns, including empty and unchanged results, but not when
    /// PullCoreAsync throws.
    /// </summary>
    public event EventHandler<ClientPullResult>? Pulled;

    public ClientDirectoryService(
        SalonDbContext db,
        ISalonCheckinApiClient api,
        ISalonSettingsRepository settings,
        SalonCheckinApiOptions apiOptions,
        SalonDbGate gate)
    {
        _db = db;
        _api = api;
        _settings = settings;
        _apiOptions = apiOptions;
        _gate = gate;
    }

    /// <summary>
    /// Lists most recent visit first, with ties broken by name. AsNoTracking keeps these rows out
    /// of the shared context that the pull later clears.
    /// </summary>
    public Task<IReadOnlyList<SalonClientProfile>> ListLocalAsync()
        => WithDbAsync<IReadOnlyList<SalonClientProfile>>(async () =>
            await _db.SalonClientProfiles.AsNoTracking()
                .OrderByDescending(c => c.LastVisitUtc)
                .ThenBy(c => c.Name)
                .ToListAsync()
                .ConfigureAwait(false));

    /// <summary>
    /// Groups habits by Kind, with the highest counts first inside each kind.
    /// </summary>
    public Task<IReadOnlyList<SalonClientHabit>> ListHabitsAsync()
        => WithDbAsync<IReadOnlyList<SalonClientHabit>>(async () =>
            await _db.SalonClientHabits.AsNoTracking()
                .OrderBy(h => h.Kind)
                .ThenByDescending(h => h.Count)
                .ToListAsync()
                .ConfigureAwait(false));

    /// <summary>
    /// background=true throttles cloud calls and gives them a 4-second limit. The event fires only
    /// after RunAsync has returned its result.
    /// </summary>
    public async Task<ClientPullResult> PullAsync(CancellationToken cancellationToken = default, bool background = false)
    {
        var result = await _gate.RunAsync(() => PullCoreAsync(background, cancellationToken), cancellationToken)
            .ConfigureAwait(false);

        Pulled?.Invoke(this, result);
        return result;
    }

    /// <summary>
    /// The list methods call this without a token, so their gated work cannot be cancelled.
    /// </summary>
    private Task<T> WithDbAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken = default)
        => _gate.RunAsync(work, cancellationToken);

    private async Task<ClientPullResult> PullCoreAsync(bool background, CancellationToken cancellationToken)
    {
        CloudClientDirectoryDto? cloud = null;
        CloudClientDirectoryDto? lan = null;
        string? error = null;

        // Foreground pulls always call the cloud, while background pulls wait for _nextCloudUtc.
        // For example, a background pull that gets 50 cloud clients sets the next cloud call 3
        // minutes out. A background pull 2 minutes later then uses only the LAN.
        var wantCloud = !background || DateTime.UtcNow >= _nextCloudUtc;
        // A null timeout means only the caller's token limits the cloud call.
        var cloudTask = wantCloud
            ? SafeCloudAsync(cancellationToken, timeout: background ? TimeSpan.FromSeconds(4) : null)
            : Task.FromResult<(CloudClientDirectoryDto? Dto, string? Error)>((null, null));

        // The cloud task is already started, so both fetches are in flight before either is
        // awaited.
        var lanTask = TryLanAsync(cancellationToken);

        try
        {
            // Cancellation propagates, and any other failure becomes the reported error.
            lan = await lanTask.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            error = ex.Message;
        }

        try
        {
            var cloudResult = await cloudTask.ConfigureAwait(false);
            cloud = cloudResult.Dto;
            // ??= keeps a LAN error ahead of a cloud error.
            error ??= cloudResult.Error;
            if (wantCloud)
            {
                // The next cloud call waits 3 minutes after a pull that returned clients, and 1
                // minute after an empty result or a timeout.
                _nextCloudUtc = DateTime.UtcNow.AddMinutes(cloud?.Clients?.Count > 0 ? 3 : 1);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            error ??= ex.Message;
            if (wantCloud)
            {
                _nextCloudUtc = DateTime.UtcNow.AddMinutes(1);
            }
        }

        var fromLan = lan?.Clients?.Count > 0;
        var fromCloud = cloud?.Clients?.Count > 0;
        // LAN data is preferred as the source of precomputed habit tallies whenever it has
        // clients.
        var remote = fromLan ? lan : cloud;
        // Cloud is merged before LAN, so cloud rows create the entries and LAN rows fill blanks or
        // extend them.
        var merged = Merge([], cloud, lan);

        // Stored rows stay untouched. "cloud-miss" means neither source returned a document.
        // "empty" means a document arrived but no row survived Merge, for example because every
        // phone key was shorter than 7 characters.
        if (merged.Count == 0)
        {
            return new ClientPullResult
            {
                Count = 0,
                FromCloud = fromCloud,
                FromLan = fromLan,
                FromKiosk = false,
                Changed = false,
                Error = error ?? (cloud is null && lan is null ? "cloud-miss" : "empty")
            };
        }

        var fingerprint = Fingerprint(merged);
        // Identical content skips the delete-and-insert cycle and reports Changed = false.
        if (string.Equals(fingerprint, _lastFingerprint, StringComparison.Ordinal))
        {
            return new ClientPullResult
            {
                Count = merged.Count,
                FromCloud = fromCloud,
                FromLan = fromLan,
                FromKiosk = false,
                Changed = false,
                Error = error
            };
        }

        var now = DateTime.UtcNow;
        // Deletes and inserts share one transaction, so a failure part-way through leaves the
        // previously stored directory in place.
        await using var tx = await _db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _db.SalonClientProfiles.RemoveRange(await _db.SalonClientProfiles.ToListAsync(cancellationToken).ConfigureAwait(false));
            _db.SalonClientHabits.RemoveRange(await _db.SalonClientHabits.ToListAsync(cancellationToken).ConfigureAwait(false));
            // The deletions are saved before any new rows are added to the context.
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            foreach (var client in merged)
            {
                // Every row written in one pull gets the same PulledUtc.
                client.PulledUtc = now;
                _db.SalonClientProfiles.Add(client);
            }

            // Tallies sent by the remote win. Otherwise the top favorites are counted from the
            // merged profiles.
            var habits = remote?.TopServices is { Count: > 0 }
                ? remote.TopServices.Select(h => new SalonClientHabit { Kind = "service", Name = h.Name, Count = h.Count })
                : BuildHabits(merged, "service", r => r.FavoriteService);
            var techHabits = remote?.TopTechnicians is { Count: > 0 }
                ? remote.TopTechnicians.Select(h => new SalonClientHabit { Kind = "tech", Name = h.Name, Count = h.Count })
                : BuildHabits(merged, "tech", r => r.FavoriteTechnician);

            foreach (var h in habits)
            {
                _db.SalonClientHabits.Add(h);
            }

            foreach (var h in techHabits)
            {
                _db.SalonClientHabits.Add(h);
            }

            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The context is shared, so only the directory's own rows are let go: the next pull
            // starts from what is stored.
            foreach (var entry in _db.ChangeTracker.Entries()
                         .Where(e => e.Entity is SalonClientProfile or SalonClientHabit).ToList())
            {
                entry.State = EntityState.Detached;
            }
            // The rethrow skips the fingerprint update below, so the next pull attempts the write
            // again.
            throw;
        }

        // Recorded only after the commit, so an unchanged fingerprint always means this content is
        // stored.
        _lastFingerprint = fingerprint;

        return new ClientPullResult
        {
            Count = merged.Count,
            FromCloud = fromCloud,
            FromLan = fromLan,
            FromKiosk = false,
            Changed = true,
            Error = error
        };
    }

    /// <summary>
    /// Reports failures as a tuple instead of throwing, except when the caller's own token is
    /// cancelled.
    /// </summary>
    private async Task<(CloudClientDirectoryDto? Dto, string? Error)> SafeCloudAsync(
        CancellationToken cancellationToken,
        TimeSpan? timeout)
    {
        // A linked source exists only when a timeout is given, so the caller can still cancel
        // while the timeout runs alongside.
        using var linked = timeout.HasValue
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : null;
        if (linked is not null)
        {
            linked.CancelAfter(timeout!.Value);
        }

        var token = linked?.Token ?? cancellationToken;
        try
        {
            var dto = await _api.GetSalonClientsAsync(token).ConfigureAwait(false);
            return (dto, null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (null, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure is reduced to its message.
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Every failure returns null with no message, including missing settings, a non-success
    /// status, bad JSON and cancellation.
    /// </summary>
    private async Task<CloudClientDirectoryDto?> TryLanAsync(CancellationToken cancellationToken)
    {
        try
        {
            var settings = await _settings.GetAsync().ConfigureAwait(false);
            var lanUrl = (settings.KioskLanUrl ?? string.Empty).Trim();
            var pin = (settings.KioskLanPin ?? string.Empty).Trim();
            var baseUrl = NormalizeLanUrl(lanUrl);
            // Both a usable URL and a PIN are required, otherwise the LAN is simply skipped.
            if (baseUrl.Length == 0 || pin.Length == 0)
            {
                return null;
            }

            // When no salon id is stored, the query carries an empty salonId.
            var salonId = Uri.EscapeDataString(SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions) ?? string.Empty);
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"{baseUrl}/local/clients?salonId={salonId}&pin={Uri.EscapeDataString(pin)}");
            // The PIN is sent both in the query string and in this header.
            request.Headers.TryAddWithoutValidation("X-Lan-Pin", pin);
            using var response = await LanHttp.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadFromJsonAsync<CloudClientDirectoryDto>(LanJson, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    internal static string NormalizeLanUrl(string? raw)
    {
        var trimmed = (raw ?? string.Empty).Trim().TrimEnd('/');
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = "http://" + trimmed;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
        {
            return string.Empty;
        }

        var port = uri.IsDefaultPort ? 5283 : uri.Port;
        return $"{uri.Scheme}://{uri.Host}:{port}";
    }

    /// <summary>
    /// Keys entries by phone, ignoring case. Kiosk rows are cloned so the caller's objects are
    /// never changed. Remotes are applied in order: the first source to list a phone creates its
    /// entry, and later sources only fill blanks, raise the visit count or widen the visit range.
    /// </summary>
    private static List<SalonClientProfile> Merge(
        IReadOnlyList<SalonClientProfile> kiosk,
        params CloudClientDirectoryDto?[] remotes)
    {
        var byPhone = new Dictionary<string, SalonClientProfile>(StringComparer.OrdinalIgnoreCase);

        foreach (var client in kiosk)
        {
            // Kiosk rows keep their stored Phone as the key without going through PhoneKey.
            byPhone[client.Phone] = Clone(client);
        }

        foreach (var remote in remotes)
        {
            if (remote?.Clients is null)
            {
                continue;
            }

            foreach (var row in remote.Clients)
            {
                // Remote rows whose normalized key is shorter than 7 characters are dropped.
                var phone = SalonCheckinLocalClientReader.PhoneKey(row.Phone);
                if (phone.Length < 7)
                {
                    continue;
                }

                if (!byPhone.TryGetValue(phone, out var existing))
                {
                    byPhone[phone] = FromCloud(row, phone);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(existing.Name) && !string.IsNullOrWhiteSpace(row.Name))
                {
                    existing.Name = row.Name.Trim();
                }

                // Month and day are filled independently, so a birthday can be assembled from two
                // sources.
                existing.BirthdayMonth ??= row.BirthdayMonth;
                existing.BirthdayDay ??= row.BirthdayDay;
                // Takes the larger count rather than the sum.
                if (row.VisitCount > existing.VisitCount)
                {
                    existing.VisitCount = row.VisitCount;
                }

                if (row.FirstVisitUtc is { } f && (existing.FirstVisitUtc is null || f < existing.FirstVisitUtc))
                {
                    existing.FirstVisitUtc = f;
                }

                // The last services and technician follow the newer visit. A LAN row with a later
                // LastVisitUtc replaces the cloud's values, unless its own are blank.
                if (row.LastVisitUtc is { } l && (existing.LastVisitUtc is null || l > existing.LastVisitUtc))
                {
                    existing.LastVisitUtc = l;
                    if (!string.IsNullOrWhiteSpace(row.LastServices))
                    {
                        existing.LastServices = row.LastServices;
                    }

                    if (!string.IsNullOrWhiteSpace(row.LastTechnician))
                    {
                        existing.LastTechnician = row.LastTechnician;
                    }
                }

                if (string.IsNullOrWhiteSpace(existing.FavoriteService) && !string.IsNullOrWhiteSpace(row.FavoriteService))
                {
                    existing.FavoriteService = row.FavoriteService;
                }

                if (string.IsNullOrWhiteSpace(existing.FavoriteTechnician) && !string.IsNullOrWhiteSpace(row.FavoriteTechnician))
                {
                    existing.FavoriteTechnician = row.FavoriteTechnician;
                }
            }
        }

        // Clients with no visit sort last because null maps to MinValue.
        return byPhone.Values
            .OrderByDescending(c => c.LastVisitUtc ?? DateTime.MinValue)
            .ThenBy(c => c.Name)
            .ToList();
    }

    /// <summary>
    /// Covers only phone, name, visit count, last visit and birthday. A change only to services,
    /// technicians, favorites or SMS opt-in does not trigger a rewrite.
    /// </summary>
    private static string Fingerprint(IReadOnlyList<SalonClientProfile> rows)
        => string.Join(
            "|",
            rows.Select(r => $"{r.Phone}:{r.Name}:{r.VisitCount}:{r.LastVisitUtc:o}:{r.BirthdayMonth}-{r.BirthdayDay}"));

    /// <summary>
    /// Null strings become empty, and Phone is the normalized key, not the raw value.
    /// </summary>
    private static SalonClientProfile FromCloud(CloudClientRowDto row, string phone)
        => new()
        {
            Phone = phone,
            Name = row.Name ?? string.Empty,
            BirthdayMonth = row.BirthdayMonth,
            BirthdayDay = row.BirthdayDay,
            VisitCount = row.VisitCount,
            FirstVisitUtc = row.FirstVisitUtc,
            LastVisitUtc = row.LastVisitUtc,
            LastTechnician = row.LastTechnician ?? string.Empty,
            LastServices = row.LastServices ?? string.Empty,
            FavoriteService = row.FavoriteService ?? string.Empty,
            FavoriteTechnician = row.FavoriteTechnician ?? string.Empty,
            SmsOptIn = row.SmsOptIn
        };

    /// <summary>
    /// PulledUtc is not copied, and PullCoreAsync sets it before saving.
    /// </summary>
    private static SalonClientProfile Clone(SalonClientProfile row)
        => new()
        {
            Phone = row.Phone,
            Name = row.Name,
            BirthdayMonth = row.BirthdayMonth,
            BirthdayDay = row.BirthdayDay,
            VisitCount = row.VisitCount,
            FirstVisitUtc = row.FirstVisitUtc,
            LastVisitUtc = row.LastVisitUtc,
            LastTechnician = row.LastTechnician,
            LastServices = row.LastServices,
            FavoriteService = row.FavoriteService,
            FavoriteTechnician = row.FavoriteTechnician,
            SmsOptIn = row.SmsOptIn
        };

    /// <summary>
    /// Counts trimmed names case-insensitively and keeps the top 8. Each group is named by the
    /// first spelling seen. For example, "Gel", "gel " and "Pedicure" give Gel 2 and Pedicure 1.
    /// </summary>
    private static IEnumerable<SalonClientHabit> BuildHabits(
        IEnumerable<SalonClientProfile> rows,
        string kind,
        Func<SalonClientProfile, string> pick)
    {
        return rows
            .Select(pick)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .GroupBy(name => name.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Take(8)
            .Select(g => new SalonClientHabit
            {
                Kind = kind,
                Name = g.Key,
                Count = g.Count()
            });
    }
}
