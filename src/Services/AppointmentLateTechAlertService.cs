/*
 * Polls today's appointments in the background and texts, and e-mails when an address is found in
 * the notes, each scheduled guest whose assigned technician is not clocked in as the appointment
 * nears. Start launches RunLoopAsync, which calls EvaluateAsync every 20 seconds (45 after an
 * unexpected failure) until Stop cancels the shared token. EvaluateAsync holds a one-slot gate,
 * reads settings, filters appointments through ShouldAlert and the technician's daily status, and
 * builds localized messages with FormatCallLine and FirstName. It stamps LateTechAlertSentAt once
 * either message is accepted, so the appointment is not alerted again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Sends SMS (and e-mail when one is found in the notes) to walk-ins / bookings when their booked
/// technician has not clocked in yet. Runs on the desk so the text goes out automatically.
/// </summary>
public sealed class AppointmentLateTechAlertService : IAppointmentLateTechAlertService, IDisposable
{
    /// <summary>
    /// Fallback lead time used when the configured alert minutes fall below 5.
    /// </summary>
    public const int DefaultMinutes = 15;

    private readonly ISalonSettingsRepository _settings;
    private readonly IAppointmentRepository _appointments;
    private readonly IEmployeeRepository _employees;
    private readonly ISalonCheckinApiClient _api;
    private readonly ILanguageService _loc;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Single-slot gate so only one evaluation pass runs at a time; released in EvaluateAsync's
    /// finally.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AppointmentLateTechAlertService(
        ISalonSettingsRepository settings,
        IAppointmentRepository appointments,
        IEmployeeRepository employees,
        ISalonCheckinApiClient api,
        ILanguageService loc)
    {
        _settings = settings;
        _appointments = appointments;
        _employees = employees;
        _api = api;
        _loc = loc;
    }

    public void Start()
    {
        // A second Start while a loop exists does nothing; Stop clears _loop so a later Start
        // creates a fresh token and loop.
        if (_loop is not null)
            return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Clearing the field does not wait for the loop; it exits at its next cancellation check
        // or delay.
        _loop = null;
    }

    public void Dispose()
    {
        Stop();
        _gate.Dispose();
        _cts?.Dispose();
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await EvaluateAsync(token);
                await Task.Delay(TimeSpan.FromSeconds(20), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Any non-cancellation exception backs off 45 seconds before retrying, and
                // cancellation during that wait also ends the loop.
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(45), token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private async Task EvaluateAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var settings = await _settings.GetAsync();
            if (!settings.LateTechClientAlertEnabled)
                return;

            // Clamped to 5–60 minutes: a setting of 3 becomes 15, 90 becomes 60, and 30 stays 30.
            var lateAfterMinutes = settings.LateTechClientAlertMinutes;
            if (lateAfterMinutes < 5)
                lateAfterMinutes = DefaultMinutes;
            if (lateAfterMinutes > 60)
                lateAfterMinutes = 60;

            var now = DateTime.Now;
            // Window opens 5 minutes in the past so an appointment just past its start is still
            // caught; with 15 minutes at 10:00 it spans 9:55 to 10:15.
            var from = now.AddMinutes(-5);
            var until = now.AddMinutes(lateAfterMinutes);

            var todays = await _appointments.GetByDateAsync(now);
            var salon = string.IsNullOrWhiteSpace(settings.SalonName) ? "the salon" : settings.SalonName.Trim();
            var call = FormatCallLine(settings.Phone);

            foreach (var apt in todays)
            {
                token.ThrowIfCancellationRequested();
                if (!ShouldAlert(apt, from, until))
                    continue;

                var scheduled = AppointmentScheduleService.WallClock(apt.AppointmentTime);
                // ShouldAlert already rejects a null EmployeeId; this pattern only extracts the
                // int for the status lookup.
                if (apt.EmployeeId is not int techId)
                    continue;

                // A clocked-in technician suppresses the alert for this pass only; the appointment
                // is checked again on later polls while it stays in the window.
                var techIn = await TechIsOnClockAsync(techId, now.Date);
                if (techIn)
                    continue;

                var time = scheduled.ToString("t");
                var first = FirstName(apt.CustomerName);
                var sms = _loc.T("GuestSmsLateTech", first, time, salon, call);
                var subject = _loc.T("GuestEmailLateTechSubject", salon);
                var emailBody = _loc.T("GuestEmailLateTechBody", first, time, salon, call);
                var smsOk = await _api.SendSmsAsync(apt.CustomerPhone!, sms, token);

                var emailOk = false;
                var addr = EmailFromNotes(apt.Notes);
                if (!string.IsNullOrWhiteSpace(addr))
                    emailOk = await _api.SendEmailAsync(addr, subject, emailBody, token);

                // With neither message accepted nothing is stamped, so the next poll tries again.
                if (!smsOk && !emailOk)
                    continue;

                // Re-read so we do not overwrite a row finished while we were sending.
                var fresh = await _appointments.GetByIdAsync(apt.Id);
                // Skips when the row is gone or another pass already stamped it.
                if (fresh is null || fresh.LateTechAlertSentAt.HasValue)
                    continue;
                fresh.LateTechAlertSentAt = DateTime.Now;
                await _appointments.UpdateAsync(fresh);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so RunLoopAsync can stop; every other error is swallowed.
            throw;
        }
        catch
        {
            // Next poll retries.
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Eligible only when not yet alerted, assigned to a technician, still Scheduled, reachable by
    /// phone or a notes e-mail, and starting between from and until inclusive.
    /// </summary>
    private static bool ShouldAlert(Models.Appointment apt, DateTime from, DateTime until)
    {
        if (apt.LateTechAlertSentAt.HasValue)
            return false;
        if (apt.EmployeeId is null)
            return false;
        if (apt.Status != AppointmentStatus.Scheduled)
            return false;
        if (string.IsNullOrWhiteSpace(apt.CustomerPhone)
            && string.IsNullOrWhiteSpace(EmailFromNotes(apt.Notes)))
        {
            return false;
        }

        var scheduled = AppointmentScheduleService.WallClock(apt.AppointmentTime);
        return scheduled >= from && scheduled <= until;
    }

    private async Task<bool> TechIsOnClockAsync(int employeeId, DateTime day)
    {
        var status = await _employees.GetDailyStatusAsync(employeeId, day);
        // On the clock means a daily status exists with a login and no logout; a missing status or
        // a logged-out technician counts as absent.
        return status?.LoginTime is not null && status.LogoutTime is null;
    }

    /// <summary>
    /// Keeps digits and drops a leading 1 from numbers of 11 or more digits: "+1 555-123-4567"
    /// gives 5551234567, formatted as (555) 123-4567. Any other length returns the trimmed input,
    /// and a blank phone returns a generic phrase.
    /// </summary>
    private static string FormatCallLine(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return "the salon";

        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length >= 11 && digits.StartsWith("1", StringComparison.Ordinal))
            digits = digits[1..];
        if (digits.Length == 10)
            return $"({digits[..3]}) {digits[3..6]}-{digits[6..]}";
        return phone.Trim();
    }

    private static string FirstName(string? full)
    {
        // Text before the first space is used, so "Ana Ruiz" gives "Ana"; null or blank gives a
        // generic greeting word.
        var t = (full ?? string.Empty).Trim();
        if (t.Length == 0)
            return "there";
        var sp = t.IndexOf(' ');
        return sp > 0 ? t[..sp] : t;
    }

    private static string? EmailFromNotes(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return null;

        foreach (var piece in notes.Split(new[] { ' ', ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = piece.Trim().Trim('<', '>', '(', ')');
            if (t.Contains('@', StringComparison.Ordinal)
                && t.Contains('.', StringComparison.Ordinal)
                && t.Length >= 6)
            {
                return t;
            }
        }

        return null;
    }
}
