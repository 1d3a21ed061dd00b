/*
 * Runs a background loop that speaks a localized announcement for each appointment whose reminder
 * is due. Start launches RunLoopAsync, which calls EvaluateAsync every 5 seconds (30 after an
 * unexpected failure) until Stop cancels the token. EvaluateAsync, also callable directly, holds a
 * one-slot gate, pulls cloud bookings at most every 30 seconds, then speaks each due reminder and
 * marks it spoken so it is not repeated.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Background loop that fires audible reminders at lead time before each appointment.
/// </summary>
public sealed class AppointmentReminderService : IAppointmentReminderService, IDisposable
{
    private readonly IAppointmentService _appointments;
    private readonly ISpeechService _speech;
    private readonly ILanguageService _loc;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// MinValue makes the first evaluation perform a cloud pull.
    /// </summary>
    private DateTime _lastCloudPullUtc = DateTime.MinValue;

    public AppointmentReminderService(
        IAppointmentService appointments,
        ISpeechService speech,
        ILanguageService loc)
    {
        _appointments = appointments;
        _speech = speech;
        _loc = loc;
    }

    public void Start()
    {
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _loop = null;
    }

    public async Task EvaluateAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            try
            {
                // Cloud booking pull every 30 s so a recent phone booking reaches
                // the desk's reminder window in time.
                if (DateTime.UtcNow - _lastCloudPullUtc >= TimeSpan.FromSeconds(30)
                    && !Data.SalonSqlite.HasDeskWrite)
                {
                    // Pulls yesterday through one month ahead; the pull is skipped whenever
                    // Data.SalonSqlite.HasDeskWrite is true.
                    await _appointments.SyncFromCloudAsync(
                        DateTime.Today.AddDays(-1), DateTime.Today.AddMonths(1));
                    // Stamped only after success, so a failed pull is retried on the next 5-second
                    // pass instead of waiting 30 seconds.
                    _lastCloudPullUtc = DateTime.UtcNow;
                }
            }
            catch
            {
                // Sync is best-effort; reminders fire off the local cached row.
            }

            // Asks for reminders falling within 30 minutes of now.
            var due = await _appointments.GetDueRemindersAsync(
                DateTime.Now, minutesAhead: 30);
            foreach (var apt in due)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // If speech is already playing the pass ends early; the remaining reminders stay
                // unmarked and are picked up on a later pass.
                if (_speech.IsSpeaking) return;
                var clientName = apt.CustomerName;
                // Prefers the stored service summary, then the linked service's name, then the
                // localized Appointments label.
                var serviceName = !string.IsNullOrWhiteSpace(apt.ServiceSummary)
                                    ? apt.ServiceSummary!
                                    : apt.Service?.Name ?? _loc.T("Appointments");
                var time = apt.AppointmentTime.ToString("t");
                var techName = apt.Employee?.FullName;
                var message = string.IsNullOrWhiteSpace(techName)
                    ? _loc.T("AppointmentAnnounceNoTech", clientName, serviceName, time)
                    : _loc.T("AppointmentAnnounce", clientName, serviceName, time, techName);
                await _speech.SpeakAsync(message, cancellationToken);
                // Marked only after speaking completes, so a cancellation or failure mid-speech
                // leaves the reminder to be spoken again.
                await _appointments.MarkReminderSpokenAsync(apt.Id);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so the loop can stop; other failures are swallowed.
            throw;
        }
        catch
        {
            // Reminder failures are non-critical; don't spam the UI.
        }
        finally
        {
            _gate.Release();
        }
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
                await Task.Delay(TimeSpan.FromSeconds(5), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Unexpected failures back off 30 seconds, and cancellation during that wait ends
                // the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(30), token); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
