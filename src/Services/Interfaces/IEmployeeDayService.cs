using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

public interface IEmployeeDayService
{
    /// <summary>
    /// date is optional.
    /// </summary>
    Task<EmployeeDayBoard> GetDayBoardAsync(int employeeId, DateTime? date = null);
    /// <summary>
    /// employeeId and both dates are nullable, but ticketNumber is not.
    /// </summary>
    Task<EmployeeReportResult> SearchReportAsync(int? employeeId, DateTime? fromDate, DateTime? toDate, string ticketNumber);
    Task CheckInTicketAsync(int turnId, int employeeId);
    /// <summary>
    /// tipAmount, splitTipWithPartner and tipShares are all optional.
    /// </summary>
    Task CheckOutTicketAsync(int turnId, int employeeId, decimal? tipAmount = null, bool splitTipWithPartner = false,
        IReadOnlyList<TicketTipShare>? tipShares = null);
    /// <summary>
    /// Takes a turn id and a partner employee id.
    /// </summary>
    Task ApplyDualPartnerAsync(int turnId, int partnerEmployeeId);
    /// <summary>
    /// Takes the ticket code as a string rather than a turn id.
    /// </summary>
    Task<TicketScanResult> ScanAndRecordAsync(string ticketCode, int employeeId);
    Task<TicketScanResult> StartServiceAsync(int turnId, int employeeId);
    /// <summary>
    /// Unlike StartServiceAsync, this accepts an optional tipAmount.
    /// </summary>
    Task<TicketScanResult> FinishServiceAsync(int turnId, int employeeId, decimal? tipAmount = null);

    /// <summary>Look up a ticket by its code.
    /// Pass <paramref name="allowOtherTechInService"/> when the manager already chose to cover
    /// a job the shift cannot assign.</summary>
    Task<TicketLookupResult> LookupTicketAsync(string ticketCode, int employeeId, bool allowOtherTechInService = false);

    /// <summary>Remove a salon service from an open work ticket.</summary>
    Task<TicketScanResult> AdjustServiceAsync(int turnId, int serviceId, int employeeId);

    /// <summary>Remove multiple salon services from a ticket.</summary>
    Task<TicketScanResult> AdjustServicesAsync(int turnId, IReadOnlyList<int> serviceIds, int employeeId);

    /// <summary>
    /// Fix an already checked-out ticket at the desk (wrong service / amount / tip).
    /// </summary>
    Task<TicketScanResult> CorrectCompletedTicketAsync(int turnId, int employeeId, int? serviceId, decimal? amount, decimal? tipAmount, string? note = null);

    /// <summary>
    /// Mark an open ticket as "Client Left Without Payment".
    /// </summary>
    Task<TicketScanResult> CancelOpenTicketClientLeftAsync(int turnId, int employeeId, string? note = null);

    /// <summary>Open tickets of today.</summary>
    Task<IReadOnlyList<DayTicketRow>> GetOpenTicketsTodayAsync();

    /// <summary>
    /// Takes only a date range, with no employee filter.
    /// </summary>
    Task<PayrollResult> GetPayrollAsync(DateTime fromDate, DateTime toDate);
    /// <summary>
    /// Needs both the acting employee id and the target employee id.
    /// </summary>
    Task<TicketScanResult> TransferWorkingTicketAsync(int turnId, int actorEmployeeId, int toEmployeeId);
}
