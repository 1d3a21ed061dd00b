/*
 * Wraps the concrete EmployeeDayService and forwards every call to it unchanged, except
 * CheckOutTicketAsync and FinishServiceAsync. Those two go through ICheckoutLauncher whenever
 * CheckoutOptions.Enabled is true and the session's IsInternalClose flag is false. When checkout
 * is disabled, or the flag is set, they also go straight to the inner service. A cancelled
 * checkout surfaces as an exception. A finish the launcher does not handle falls back to the inner
 * service.
 */
using SalonManagement.Configuration;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services.Checkout;

public sealed class CheckoutAwareEmployeeDayService : IEmployeeDayService
{
    /// <summary>
    /// Held as the concrete type rather than the interface. It receives every pass-through call as
    /// well as the bypass and fallback paths of the two intercepted methods.
    /// </summary>
    private readonly EmployeeDayService _inner;
    private readonly ICheckoutLauncher _launcher;
    private readonly ICheckoutSessionService _session;
    /// <summary>
    /// Enabled is the switch read by both intercepted methods; no other member of this class reads
    /// the options.
    /// </summary>
    private readonly CheckoutOptions _options;

    public CheckoutAwareEmployeeDayService(
        EmployeeDayService inner,
        ICheckoutLauncher launcher,
        ICheckoutSessionService session,
        CheckoutOptions options)
    {
        _inner = inner;
        _launcher = launcher;
        _session = session;
        _options = options;
    }

    /// <summary>
    /// Every method from here to the end, except the two checkout-related ones below, is a one-line
    /// pass-through to the inner service.
    /// </summary>
    public Task<EmployeeDayBoard> GetDayBoardAsync(int employeeId, DateTime? date = null)
        => _inner.GetDayBoardAsync(employeeId, date);

    public Task<EmployeeReportResult> SearchReportAsync(
        int? employeeId,
        DateTime? fromDate,
        DateTime? toDate,
        string? ticketNumber)
        => _inner.SearchReportAsync(employeeId, fromDate, toDate, ticketNumber);

    public Task CheckInTicketAsync(int turnId, int employeeId) =>
        _inner.CheckInTicketAsync(turnId, employeeId);

    public async Task CheckOutTicketAsync(int turnId, int employeeId, decimal? tipAmount = null, bool splitTipWithPartner = false, IReadOnlyList<TicketTipShare>? tipShares = null)
    {
        // Both conditions lead to the inner service directly. A call made while IsInternalClose is
        // set does not re-enter the launcher.
        if (!_options.Enabled || _session.IsInternalClose)
        {
            await _inner.CheckOutTicketAsync(turnId, employeeId, tipAmount, splitTipWithPartner, tipShares);
            return;
        }

        // The launcher reports only success or failure. On the launcher path, tipShares is not
        // passed on.
        var ok = await _launcher.TryCheckOutAsync(turnId, employeeId, tipAmount, splitTipWithPartner);
        // A false result is turned into an exception, so a caller cannot mistake a cancelled
        // checkout for a completed one.
        if (!ok)
            throw new InvalidOperationException("Checkout cancelled.");
    }

    public Task ApplyDualPartnerAsync(int turnId, int partnerEmployeeId) =>
        _inner.ApplyDualPartnerAsync(turnId, partnerEmployeeId);

    public Task<TicketScanResult> ScanAndRecordAsync(string ticketCode, int employeeId) =>
        _inner.ScanAndRecordAsync(ticketCode, employeeId);

    public Task<TicketScanResult> StartServiceAsync(int turnId, int employeeId) =>
        _inner.StartServiceAsync(turnId, employeeId);

    public async Task<TicketScanResult> FinishServiceAsync(int turnId, int employeeId, decimal? tipAmount = null)
    {
        if (!_options.Enabled || _session.IsInternalClose)
            return await _inner.FinishServiceAsync(turnId, employeeId, tipAmount);

        // A null result means the launcher did not take over this finish; a non-null result is
        // returned as the outcome.
        var handled = await _launcher.TryFinishAsync(turnId, employeeId, tipAmount);
        // The null-coalescing assignment calls the inner service only when the launcher returned
        // null, so the finish is never recorded twice.
        handled ??= await _inner.FinishServiceAsync(turnId, employeeId, tipAmount);
        return handled;
    }

    public Task<TicketLookupResult> LookupTicketAsync(string ticketCode, int employeeId, bool allowOtherTechInService = false) =>
        _inner.LookupTicketAsync(ticketCode, employeeId, allowOtherTechInService);

    public Task<TicketScanResult> AdjustServiceAsync(int turnId, int serviceId, int employeeId) =>
        _inner.AdjustServiceAsync(turnId, serviceId, employeeId);

    public Task<TicketScanResult> AdjustServicesAsync(int turnId, IReadOnlyList<int> serviceIds, int employeeId) =>
        _inner.AdjustServicesAsync(turnId, serviceIds, employeeId);

    public Task<TicketScanResult> CorrectCompletedTicketAsync(
        int turnId, int employeeId, int? serviceId, decimal? amount, decimal? tipAmount, string? note = null) =>
        _inner.CorrectCompletedTicketAsync(turnId, employeeId, serviceId, amount, tipAmount, note);

    public Task<TicketScanResult> CancelOpenTicketClientLeftAsync(int turnId, int employeeId, string? note = null) =>
        _inner.CancelOpenTicketClientLeftAsync(turnId, employeeId, note);

    public Task<TicketScanResult> TransferWorkingTicketAsync(int turnId, int actorEmployeeId, int toEmployeeId) =>
        _inner.TransferWorkingTicketAsync(turnId, actorEmployeeId, toEmployeeId);

    public Task<IReadOnlyList<DayTicketRow>> GetOpenTicketsTodayAsync() =>
        _inner.GetOpenTicketsTodayAsync();

    public Task<PayrollResult> GetPayrollAsync(DateTime fromDate, DateTime toDate) =>
        _inner.GetPayrollAsync(fromDate, toDate);
}
