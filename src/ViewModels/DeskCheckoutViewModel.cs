/*
 * Lets desk staff take payment for tickets that technicians have in service. RefreshAsync loads
 * today's open tickets and keeps only the CheckedIn ones. FindTicketAsync turns a scanned or typed
 * code into one ticket, selects it and adds it to the list if it is missing. CheckOutTicketAsync
 * hands the ticket's turn to the checkout launcher and then refreshes the list. All commands
 * report back through StatusMessage, toggle IsBusy, and share SelectedTicket and InServiceTickets.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Services;
using SalonManagement.Services.Checkout;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

public partial class DeskCheckoutViewModel : ViewModelBase
{
    private readonly IEmployeeDayService _day;
    private readonly ICheckoutLauncher _launcher;
    private readonly IAuthService _auth;
    private readonly CheckoutOptions _options;
    /// <summary>
    /// Set to 1 while a refresh runs and 0 when idle, so only one refresh loads at a time; a
    /// refresh requested during another is dropped, not queued.
    /// </summary>
    private int _refreshGate;

    [ObservableProperty]
    private DayTicketRow? _selectedTicket;

    [ObservableProperty]
    private bool _isBusy;

    public string PageTitle => "Desk checkout";

    public string PageSubtitle => "Take payment for any technician's ticket. Tech keeps the credit.";

    [ObservableProperty]
    private ObservableCollection<DayTicketRow> _inServiceTickets = new();

    [ObservableProperty]
    private string _scanCode = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _cashierName = string.Empty;

    [ObservableProperty]
    private bool _checkoutEnabled = true;

    public DeskCheckoutViewModel(IEmployeeDayService day, ICheckoutLauncher launcher, IAuthService auth, CheckoutOptions options)
    {
        _day = day;
        _launcher = launcher;
        _auth = auth;
        _options = options;
        CheckoutEnabled = _options.Enabled;
        // Falls back to "Desk" when nobody is signed in.
        CashierName = _auth.CurrentEmployee?.FullName ?? "Desk";
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Atomically claims the gate; a second caller sees 1 and returns without touching any
        // state.
        if (Interlocked.CompareExchange(ref _refreshGate, 1, 0) != 0)
            return;

        try
        {
            // The early return still runs the finally block, so the gate is released for non-desk
            // users too.
            if (!_auth.IsDeskCashier)
            {
                StatusMessage = "Only Owner, Manager, or Receptionist can use desk checkout.";
                InServiceTickets = new ObservableCollection<DayTicketRow>();
                return;
            }

            CheckoutEnabled = _options.Enabled;
            // Keeps the previous name when no employee is signed in.
            CashierName = _auth.CurrentEmployee?.FullName ?? CashierName;
            IsBusy = true;

            // ConfigureAwait(true) resumes on the captured context, so the bound properties below
            // are set there. Rows are ordered by technician name, then ticket number within each
            // technician.
            var tickets = (await _day.GetOpenTicketsTodayAsync().ConfigureAwait(true))
                .Where(t => t.Status == TicketStatus.CheckedIn)
                .OrderBy(t => t.TechnicianName)
                .ThenBy(t => t.TicketNumber)
                .ToList();

            InServiceTickets = new ObservableCollection<DayTicketRow>(tickets);
            // The list holds fresh rows, so the selection is matched again by TurnId; it becomes
            // null if that ticket is no longer in service.
            if (SelectedTicket != null)
                SelectedTicket = InServiceTickets.FirstOrDefault(t => t.TurnId == SelectedTicket!.TurnId);

            StatusMessage = tickets.Count == 0
                ? "No tickets in service right now."
                : $"{tickets.Count} in service — scan or select a ticket to take payment.";
        }
        finally
        {
            IsBusy = false;
            Interlocked.Exchange(ref _refreshGate, 0);
        }
    }

    [RelayCommand]
    private async Task FindTicketAsync()
    {
        if (!_auth.IsDeskCashier || _auth.CurrentEmployee == null)
        {
            StatusMessage = "Sign in as desk staff to check out tickets.";
            return;
        }

        var code = (ScanCode ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            StatusMessage = "Scan or enter a ticket number.";
            return;
        }

        // A check-in ticket code is reduced to its display number before lookup.
        if (SalonCheckinTicketCode.IsCheckinTicket(code))
            code = SalonCheckinTicketCode.DisplayNumber(code);

        IsBusy = true;
        try
        {
            var lookup = await _day.LookupTicketAsync(code, _auth.CurrentEmployee.Id, true).ConfigureAwait(true);
            if (!lookup.Ok || lookup.Ticket == null)
            {
                StatusMessage = lookup.Message;
                return;
            }

            // Waiting and Completed get their own messages; any other status that is not CheckedIn
            // shows the service's message.
            if (lookup.Status == TicketStatus.Waiting)
            {
                StatusMessage = lookup.Ticket.TicketNumber + " is still waiting — start service on the floor first.";
                return;
            }

            if (lookup.Status == TicketStatus.Completed)
            {
                StatusMessage = lookup.Ticket.TicketNumber + " is already completed.";
                return;
            }

            if (lookup.Status != TicketStatus.CheckedIn)
            {
                StatusMessage = lookup.Message;
                return;
            }

            SelectedTicket = lookup.Ticket;
            // A ticket found by scan but absent from the last refresh is put at the top so it
            // shows as selected.
            if (InServiceTickets.All(t => t.TurnId != lookup.Ticket.TurnId))
                InServiceTickets.Insert(0, lookup.Ticket);

            StatusMessage = lookup.Message;
            // The scan box is cleared only on success, so a code that failed stays visible for
            // correction.
            ScanCode = string.Empty;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CheckOutSelectedAsync()
    {
        if (SelectedTicket == null)
        {
            StatusMessage = "Select an in-service ticket first.";
            return;
        }

        await CheckOutTicketAsync(SelectedTicket).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task CheckOutTicketAsync(DayTicketRow? row)
    {
        if (!_auth.IsDeskCashier || _auth.CurrentEmployee == null)
        {
            StatusMessage = "Sign in as desk staff to check out tickets.";
            return;
        }

        // Rows without a positive TurnId are ignored silently.
        if (row == null || row.TurnId <= 0)
            return;

        if (!_options.Enabled)
        {
            StatusMessage = "Checkout module is disabled in settings.";
            return;
        }

        // Uses the status held on the row, so only rows loaded or found as CheckedIn reach the
        // launcher.
        if (row.Status != TicketStatus.CheckedIn)
        {
            StatusMessage = row.TicketNumber + " is not in service.";
            return;
        }

        IsBusy = true;
        StatusMessage = $"Opening checkout for {row.TicketNumber} ({row.TechnicianName})…";
        try
        {
            // True means payment was taken and false means the cashier cancelled; the list is
            // refreshed in both cases so paid tickets drop out.
            var paid = await _launcher.TryCheckOutAsync(row.TurnId, _auth.CurrentEmployee.Id, null, false).ConfigureAwait(true);
            await RefreshAsync().ConfigureAwait(true);
            // Set after the refresh so it replaces the ticket-count message that RefreshAsync
            // writes.
            StatusMessage = paid
                ? $"Paid {row.TicketNumber} — credit stays with {row.TechnicianName}."
                : "Checkout cancelled for " + row.TicketNumber + ".";
        }
        catch (Exception ex)
        {
            // Failures from the launcher or the refresh are shown as the status text instead of
            // being thrown further.
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
