/*
 * Sends the payroll export for a date window to the salon cloud and records each attempt's outcome
 * in the salon settings. PushNowAsync picks the store id, takes the window from Period, runs the
 * export through the database gate, posts it with the owner credentials and saves a status line.
 * Start runs a loop that asks IsDueAsync once a minute whether a scheduled push is owed, and Stop
 * cancels it. IsDueAsync compares against CloudPayrollLastPushUtc, which only a successful push
 * moves, so a failed scheduled push is tried again on the next tick.
 */
using System.Net.Http.Json;
using SalonManagement.Configuration;
using SalonManagement.Data;
using SalonManagement.Helpers;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Pushes the payroll export for the CloudPayrollPeriodMode window (the week so far, two weeks, or
/// the month so far) to the salon cloud (SalonCheckinApi:BaseUrl) at
/// api/saloncheckin/{store}/payroll-export, with the CloudPayroll* owner credentials. Start runs a
/// one-minute check that pushes once a day when the CloudPayrollPushSchedule is due: Nightly after
/// CloudPayrollNightlyTime, DayClose after the day's closing time; Manual pushes only on PushNowAsync.
/// </summary>
public sealed class CloudPayrollSyncService : ICloudPayrollSyncService
{
    private readonly IPayrollApiService _api;
    private readonly ISalonSettingsRepository _settings;
    private readonly SalonCheckinApiOptions _options;
    private readonly SalonDbGate _gate;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private CancellationTokenSource? _cts;

    public CloudPayrollSyncService(IPayrollApiService api, ISalonSettingsRepository settings,
        SalonCheckinApiOptions options, SalonDbGate gate)
    {
        _api = api;
        _settings = settings;
        _options = options;
        _gate = gate;
    }

    public void Start()
    {
        // A second Start while the loop runs is ignored; the loop task is not awaited.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        _ = LoopAsync(_cts.Token);
    }

    public void Stop()
    {
        // Cancelling ends the timer wait in LoopAsync, and clearing the source lets a later Start
        // begin a new loop.
        _cts?.Cancel();
        _cts = null;
    }

    public async Task<(bool ok, string message)> PushNowAsync(CancellationToken cancellationToken = default)
    {
        var s = await _settings.GetAsync();
        // The first non-blank of the payroll store id, the cloud salon id and the configured salon
        // id is used, trimmed.
        var store = new[] { s.CloudPayrollStoreId, s.CloudSalonId, _options.SalonId }
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim();
        if (string.IsNullOrWhiteSpace(_options.BaseUrl) || store == null)
            return (false, "Cloud payroll is not configured.");

        var (from, to) = Period(s);
        (bool ok, string message) result;
        try
        {
            // The export runs through the database gate and honours the caller's cancellation.
            var payload = await _gate.RunAsync(() => _api.ExportAsync(from, to), cancellationToken);
            var url = $"{_options.BaseUrl.TrimEnd('/')}/api/saloncheckin/{Uri.EscapeDataString(store)}/payroll-export";
            using var response = await _http.PostAsJsonAsync(url, new
            {
                storeId = store,
                username = s.CloudPayrollUsername,
                phone = s.CloudPayrollPhone,
                passcode = s.CloudPayrollPasscode,
                payload
            }, cancellationToken);
            result = response.IsSuccessStatusCode
                ? (true, $"{from:d} – {to:d}, {payload.Technicians.Count} staff")
                : (false, $"HTTP {(int)response.StatusCode}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any error, including an HTTP timeout, becomes a failed result; only a cancellation
            // the caller asked for propagates.
            result = (false, ex.Message);
        }

        // The status line is written on success and failure alike, but only success moves the
        // last-push time.
        if (result.ok) s.CloudPayrollLastPushUtc = DateTime.UtcNow;
        s.CloudPayrollLastPushStatus = $"{DateTime.Now:g} {(result.ok ? "OK" : "Failed")}: {result.message}";
        await _settings.UpdateAsync(s);
        return result;
    }

    private static (DateTime from, DateTime to) Period(SalonSettings s)
    {
        // Biweekly reaches back one extra week, so with weeks starting Monday and today a Thursday
        // it covers the previous Monday through today; Monthly starts on the 1st; any other mode
        // covers the current week so far.
        var (weekStart, today) = WeekCalendar.CurrentWeekThroughToday(s.WeekStartsOn);
        return CloudPayrollPeriodModes.Normalize(s.CloudPayrollPeriodMode) switch
        {
            CloudPayrollPeriodModes.Biweekly => (weekStart.AddDays(-7), today),
            CloudPayrollPeriodModes.Monthly => (new DateTime(today.Year, today.Month, 1), today),
            _ => (weekStart, today)
        };
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // The do-while checks once right away, then once per one-minute tick.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            do
            {
                try
                {
                    if (await IsDueAsync()) await PushNowAsync(ct);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // A failed check is tried again on the next tick.
                }
            } while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Due once the day's push time has passed and no push has succeeded since then.</summary>
    private async Task<bool> IsDueAsync()
    {
        var s = await _settings.GetAsync();
        if (!s.CloudPayrollSyncEnabled) return false;
        DateTime dueAt;
        switch (CloudPayrollPushSchedules.Normalize(s.CloudPayrollPushSchedule))
        {
            case CloudPayrollPushSchedules.Nightly:
                // An unreadable nightly time falls back to 21:30.
                dueAt = DateTime.Today.Add(BusinessHoursSchedule.TryParseTime(s.CloudPayrollNightlyTime, out var nightly)
                    ? nightly : new TimeSpan(21, 30, 0));
                break;
            case CloudPayrollPushSchedules.DayClose:
                var day = BusinessHoursSchedule.FromSettings(s).Resolve(DateTime.Today, s.OpenTime, s.CloseTime);
                // A closed day is never due under the day-close schedule.
                if (day.IsClosed) return false;
                // A close not after the open lands on the next day, so hours of 10:00–01:00 are
                // due at 01:00 tomorrow.
                dueAt = BusinessHoursSchedule.CloseInstant(DateTime.Today, day.Open, day.Close);
                break;
            default:
                return false;
        }
        // Due once now has reached dueAt and there is no successful push, or the last one (stored
        // in UTC, compared in local time) came before dueAt; a push at 21:31 after a 21:30 due
        // time stops further pushes that day.
        return DateTime.Now >= dueAt && (s.CloudPayrollLastPushUtc is not { } last || last.ToLocalTime() < dueAt);
    }
}
