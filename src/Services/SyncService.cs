/*
 * Runs the background cloud sync as two loops that share one cancellation token. The main loop
 * runs a quiet pass every 15 seconds and publishes the catalog on the first pass and then at most
 * every 2 minutes. The mobile loop imports mobile checkouts and time-clock punches every 3
 * seconds. RunPassAsync pushes local appointments and syncs the gift-card wallet, optionally
 * imports mobile data and publishes the catalog, then pulls appointments. It updates IsOnline,
 * StatusMessage and LastSyncUtc and raises SyncStatusChanged. SyncNowAsync runs the same pass in
 * non-quiet mode, which also writes audit entries and rethrows cancellation.
 */
using SalonManagement.Data;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public class SyncService : ISyncService, IDisposable
{
    /// <summary>
    /// The wait between passes comes after each pass completes, so the real period is this delay
    /// plus the time the pass takes.
    /// </summary>
    public static readonly TimeSpan AppointmentPullInterval = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan MobileCheckoutPullInterval = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan CatalogPublishInterval = TimeSpan.FromMinutes(2);

    private readonly IAuditService _audit;
    private readonly SalonDbGate _dbGate;
    private readonly ICatalogSyncService _catalog;
    private readonly IAppointmentService _appointments;
    private readonly IGiftCardService _giftCards;
    private readonly IMobileCheckoutImportService _mobileCheckouts;
    private readonly IMobileTimeClockImportService _mobileTimeClock;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private Task? _mobileLoop;
    /// <summary>
    /// Holds the last failure status written to the audit log by a quiet pass. A successful pass
    /// clears it, so the next outage is logged again.
    /// </summary>
    private string? _lastAuditedStatus;

    public bool IsOnline { get; private set; } = true;
    public string StatusMessage { get; private set; } = "Ready";
    public DateTime? LastSyncUtc { get; private set; }

    public event EventHandler? SyncStatusChanged;

    public SyncService(
        IAuditService audit,
        ICatalogSyncService catalog,
        IAppointmentService appointments,
        IGiftCardService giftCards,
        IMobileCheckoutImportService mobileCheckouts,
        IMobileTimeClockImportService mobileTimeClock,
        SalonDbGate dbGate)
    {
        _audit = audit;
        _dbGate = dbGate;
        _catalog = catalog;
        _appointments = appointments;
        _giftCards = giftCards;
        _mobileCheckouts = mobileCheckouts;
        _mobileTimeClock = mobileTimeClock;
    }

    public void Start()
    {
        // A second Start while running does nothing. Stop clears _loop, which allows a later Start
        // to create a fresh token and new loops.
        if (_loop is not null)
            return;
        _cts = new CancellationTokenSource();
        // Both loops observe the same token, so one Cancel ends both.
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
        _mobileLoop = Task.Run(() => RunMobileCheckoutLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        // Cancels the loops without waiting for them. A pass already in progress may still finish
        // or throw into its own catch.
        _cts?.Cancel();
        _loop = null;
        _mobileLoop = null;
    }

    /// <summary>
    /// A manual pass always publishes the catalog and includes mobile imports. Being non-quiet, it
    /// raises SyncStatusChanged at the start, audits the result and rethrows
    /// OperationCanceledException to the caller.
    /// </summary>
    public Task SyncNowAsync(CancellationToken cancellationToken = default) =>
        RunPassAsync(
            publishCatalog: true,
            quiet: false,
            includeMobile: true,
            cancellationToken);

    private async Task RunLoopAsync(CancellationToken token)
    {
        // Starting at now makes the first pass publish the catalog.
        var nextCatalogUtc = DateTime.UtcNow;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var publishCatalog = DateTime.UtcNow >= nextCatalogUtc;
                await RunPassAsync(publishCatalog, quiet: true, includeMobile: false, token);
                // The next publish is scheduled from the end of the publishing pass. A pass that
                // finished at 12:00:10 allows the next publish on the first pass at or after
                // 12:02:10.
                if (publishCatalog)
                    nextCatalogUtc = DateTime.UtcNow + CatalogPublishInterval;
                await Task.Delay(AppointmentPullInterval, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task RunMobileCheckoutLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // When HasDeskWrite is set, imports are skipped but the loop keeps polling, so
                // they resume once the flag clears.
                if (!SalonSqlite.HasDeskWrite)
                {
                    await ImportMobileCheckoutsAsync(quiet: true, token).ConfigureAwait(false);
                    await ImportMobileTimeClockAsync(quiet: true, token).ConfigureAwait(false);
                }
                await Task.Delay(MobileCheckoutPullInterval, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task RunPassAsync(
        bool publishCatalog,
        bool quiet,
        bool includeMobile,
        CancellationToken cancellationToken)
    {
        // This returns before the try, so the finally never runs: no SyncStatusChanged is raised
        // and the status stays as it was.
        if (SalonSqlite.HasDeskWrite)
            return;

        try
        {
            StatusMessage = "Syncing...";
            if (!quiet)
                SyncStatusChanged?.Invoke(this, EventArgs.Empty);

            var published = true;
            var wasOffline = !IsOnline;
            // The flag is true after a failed pass or on a manual sync.
            await _appointments.PushPendingLocalAsync(wasOffline || !quiet).ConfigureAwait(false);

            // Gift-card wallet failures are swallowed so they never mark the desk offline or stop
            // the appointment pull.
            try { await _giftCards.SyncCloudWalletAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }

            if (includeMobile)
            {
                await ImportMobileCheckoutsAsync(quiet, cancellationToken).ConfigureAwait(false);
                await ImportMobileTimeClockAsync(quiet, cancellationToken).ConfigureAwait(false);
            }

            // A false result still counts as online. It only switches the message to the
            // calendar-only text below.
            if (publishCatalog)
                published = await _catalog.PublishToCloudAsync(cancellationToken).ConfigureAwait(false);

            // Pulls appointments from yesterday through one month ahead, based on local dates.
            await _appointments.SyncFromCloudAsync(
                    DateTime.Today.AddDays(-1),
                    DateTime.Today.AddMonths(1))
                .ConfigureAwait(false);

            IsOnline = true;
            _lastAuditedStatus = null;
            LastSyncUtc = DateTime.UtcNow;
            StatusMessage = published
                ? $"Synced {LastSyncUtc:HH:mm:ss}"
                : $"Calendar synced {LastSyncUtc:HH:mm:ss} · catalog local";
            if (!quiet)
                await _dbGate.RunAsync(() => _audit.LogAsync("Sync", StatusMessage));
        }
        catch (OperationCanceledException)
        {
            // Background passes swallow cancellation so the loop ends on its token check. Manual
            // passes rethrow.
            StatusMessage = "Sync cancelled";
            if (!quiet)
                throw;
        }
        catch (Exception ex)
        {
            IsOnline = false;
            // Any other failure, including from the appointment push or pull, marks the desk
            // offline.
            StatusMessage = "Cloud offline — desk booking still works";
            // LAN/cloud outages on the background loop repeat every tick; do not spam the audit log.
            if (!quiet || !string.Equals(_lastAuditedStatus, StatusMessage, StringComparison.Ordinal))
                await _dbGate.RunAsync(() => _audit.LogAsync("SyncFailed", ex.Message));
            _lastAuditedStatus = StatusMessage;
        }
        finally
        {
            // Raised after every pass that reached the try, whether it succeeded, was cancelled or
            // failed.
            SyncStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task ImportMobileCheckoutsAsync(bool quiet, CancellationToken cancellationToken)
    {
        try
        {
            var imported = await _mobileCheckouts.ImportPendingAsync(cancellationToken).ConfigureAwait(false);
            // Import counts are audited only on non-quiet passes, and import errors other than
            // cancellation are dropped.
            if (imported > 0 && !quiet)
                await _dbGate.RunAsync(() => _audit.LogAsync("Sync", $"Imported {imported} mobile checkout(s)"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    private async Task ImportMobileTimeClockAsync(bool quiet, CancellationToken cancellationToken)
    {
        try
        {
            var imported = await _mobileTimeClock.ImportPendingAsync(cancellationToken).ConfigureAwait(false);
            if (imported > 0 && !quiet)
                await _dbGate.RunAsync(() => _audit.LogAsync("Sync", $"Imported {imported} mobile time-clock punch(es)"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Cancels through Stop before disposing the source.
        Stop();
        _cts?.Dispose();
    }
}
