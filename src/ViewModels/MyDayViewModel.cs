/*
 * Drives an employee's own day screen. It loads a day board for the signed-in employee from the
 * day service, copies it into bindable properties and the Tickets list, and reloads after every
 * ticket action (check in, check out, client left, switch technician, correct a completed ticket)
 * so the screen reflects what the service stored. Two side panels, edit and switch technician,
 * keep their state in fields that the open commands fill and the cancel or confirm commands clear.
 * Ending the day clocks the employee out, reloads, then writes and opens an HTML summary built
 * from the freshly loaded properties.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

public partial class MyDayViewModel : ViewModelBase
{
    private readonly IAuthService _auth;
    private readonly IEmployeeDayService _day;
    private readonly ITurnQueueService _queue;
    private readonly IServiceRepository _services;
    private readonly IEmployeeRepository _employees;
    private readonly ITimeClockService _timeClock;
    private readonly IKioskConfirmService _confirm;
    /// <summary>
    /// Localized text is looked up by key, with optional format arguments, in the switch-technician
    /// and end-of-day flows; the other status messages here are fixed English strings.
    /// </summary>
    private readonly ILanguageService _loc;

    [ObservableProperty]
    private string _employeeName = string.Empty;

    [ObservableProperty]
    private string _position = string.Empty;

    /// <summary>
    /// Shown until a load succeeds, and whenever the board has no login time.
    /// </summary>
    [ObservableProperty]
    private string _loginTimeText = "—";

    [ObservableProperty]
    private bool _isOnBreak;

    [ObservableProperty]
    private decimal _totalAmount;

    [ObservableProperty]
    private decimal _totalTips;

    /// <summary>
    /// Held as a decimal so fractional turn credit survives; the summary prints it with 0.##, so
    /// 1.5 shows as "1.5" and 3 as "3".
    /// </summary>
    [ObservableProperty]
    private decimal _totalTurns;

    [ObservableProperty]
    private int _openTickets;

    [ObservableProperty]
    private int _completedTickets;

    [ObservableProperty]
    private string _waitForNextTurnText = "—";

    [ObservableProperty]
    private string _dutyStatusText = "Off";

    [ObservableProperty]
    private string _lastTurnTimeText = "—";

    [ObservableProperty]
    private string _averageDurationText = "—";

    /// <summary>
    /// Parsed only at checkout. Text that is not a number, or is negative, sends no tip at all.
    /// </summary>
    [ObservableProperty]
    private string _checkoutTipText = "10";

    /// <summary>
    /// Has an effect only on rows whose IsDual is true; see CheckOutAsync.
    /// </summary>
    [ObservableProperty]
    private bool _splitTipOnCheckout = true;

    [ObservableProperty]
    private string _logoutTimeText = "—";

    [ObservableProperty]
    private string _hoursWorkedText = "0 h";

    [ObservableProperty]
    private string _serviceHoursText = "0 h";

    [ObservableProperty]
    private string _idleHoursText = "0 h";

    [ObservableProperty]
    private string _productivityText = "—";

    /// <summary>
    /// The same collection instance is kept and refilled on each load, so bindings to it stay
    /// attached.
    /// </summary>
    public ObservableCollection<DayTicketRow> Tickets { get; } = [];

    [ObservableProperty]
    private bool _showEditPanel;

    /// <summary>
    /// Non-null only while the edit panel is in use. OnEditSelectedServiceChanged compares against
    /// its ServiceId.
    /// </summary>
    [ObservableProperty]
    private DayTicketRow? _editingTicket;

    [ObservableProperty]
    private string _editAmountText = string.Empty;

    [ObservableProperty]
    private string _editTipText = string.Empty;

    [ObservableProperty]
    private string _editNoteText = string.Empty;

    [ObservableProperty]
    private Service? _editSelectedService;

    [ObservableProperty]
    private ObservableCollection<Service> _editServices = [];

    [ObservableProperty]
    private bool _showSwitchTechPanel;

    [ObservableProperty]
    private DayTicketRow? _switchingTicket;

    [ObservableProperty]
    private Employee? _switchSelectedTech;

    [ObservableProperty]
    private ObservableCollection<Employee> _switchTechCandidates = [];

    public MyDayViewModel(
        IAuthService auth,
        IEmployeeDayService day,
        ITurnQueueService queue,
        IServiceRepository services,
        IEmployeeRepository employees,
        ITimeClockService timeClock,
        IKioskConfirmService confirm,
        ILanguageService loc)
    {
        _auth = auth;
        _day = day;
        _queue = queue;
        _services = services;
        _employees = employees;
        _timeClock = timeClock;
        _confirm = confirm;
        _loc = loc;
        // Starts loading without awaiting. LoadAsync routes its own errors into StatusMessage, and
        // if no employee is signed in yet, nothing loads until Refresh runs.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    /// <summary>
    /// Returns without changing anything when no employee is signed in. On success it overwrites
    /// every board property and rebuilds Tickets. On failure the previous values stay on screen and
    /// only StatusMessage changes.
    /// </summary>
    private async Task LoadAsync()
    {
        var emp = _auth.CurrentEmployee;
        if (emp is null) return;

        try
        {
            var board = await _day.GetDayBoardAsync(emp.Id);
            EmployeeName = board.EmployeeName;
            Position = board.Position;
            // The "t" format is the current culture's short time pattern; a missing time shows as
            // "—".
            LoginTimeText = board.LoginTime?.ToString("t") ?? "—";
            IsOnBreak = board.IsOnBreak;
            TotalAmount = board.TotalAmount;
            TotalTips = board.TotalTips;
            TotalTurns = board.TotalTurns;
            OpenTickets = board.OpenTickets;
            CompletedTickets = board.CompletedTickets;
            WaitForNextTurnText = board.WaitForNextTurnText;
            DutyStatusText = board.DutyStatusText;
            LastTurnTimeText = board.LastTurnTimeText;
            AverageDurationText = board.AverageDurationText;
            LogoutTimeText = board.LogoutTime?.ToString("t") ?? "—";
            HoursWorkedText = board.HoursWorkedText;
            ServiceHoursText = board.ServiceHoursText;
            IdleHoursText = board.IdleHoursText;
            ProductivityText = board.ProductivityText;
            // Cleared first so a reload never duplicates rows.
            Tickets.Clear();
            foreach (var row in board.Tickets)
                Tickets.Add(row);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ToggleBreakAsync()
    {
        if (_auth.CurrentEmployee is null) return;
        // The flag is flipped before the queue call so the screen reacts at once. If SetBreakAsync
        // throws, the flag is flipped back and the reload below still runs.
        IsOnBreak = !IsOnBreak;
        try
        {
            await _queue.SetBreakAsync(_auth.CurrentEmployee.Id, IsOnBreak);
            StatusMessage = IsOnBreak ? "You are on break" : "Back on the floor";
        }
        catch (Exception ex)
        {
            IsOnBreak = !IsOnBreak;
            StatusMessage = ex.Message;
        }
        // Runs whether or not the queue call failed, so the screen resyncs with the stored break
        // state either way.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task CheckInAsync(DayTicketRow? row)
    {
        // A null command parameter or a signed-out session makes this a no-op.
        if (row is null || _auth.CurrentEmployee is null) return;
        try
        {
            await _day.CheckInTicketAsync(row.TurnId, _auth.CurrentEmployee.Id);
            StatusMessage = $"Checked in {row.TicketNumber}";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task CheckOutAsync(DayTicketRow? row)
    {
        if (row is null || _auth.CurrentEmployee is null) return;
        try
        {
            // Example: "12.50" gives 12.50; "", "abc" or "-5" give null; "0" is sent as 0, but the
            // message then omits the tip because the check below needs a value above zero.
            decimal? tip = null;
            if (decimal.TryParse(CheckoutTipText, out var tipVal) && tipVal >= 0)
                tip = tipVal;
            // Splitting is requested only when the switch is on and the ticket has two
            // technicians.
            var split = SplitTipOnCheckout && row.IsDual;
            await _day.CheckOutTicketAsync(row.TurnId, _auth.CurrentEmployee.Id, tip, split);
            StatusMessage = tip is > 0
                ? $"Checked out {row.TicketNumber} · tip {tip:C}"
                : $"Checked out {row.TicketNumber}";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ClientLeftAsync(DayTicketRow? row)
    {
        // The row's own CanClientLeft flag gates the action before any prompt is shown.
        if (row is null || !row.CanClientLeft || _auth.CurrentEmployee is null)
            return;

        // Declining returns before IsBusy is touched, so nothing needs resetting.
        if (!await _confirm.ConfirmAsync(
                title: "Client left?",
                message:
                $"Cancel {row.TicketNumber} for {row.CustomerName}? No charge, no turn credit. Logged for manager review.",
                yesText: "Yes, client left",
                noText: "Keep ticket"))
            return;

        try
        {
            // Set inside the try so the finally block always clears it, even if the cancel call
            // throws.
            IsBusy = true;
            var result = await _day.CancelOpenTicketClientLeftAsync(row.TurnId, _auth.CurrentEmployee.Id);
            StatusMessage = result.Message;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenSwitchTechAsync(DayTicketRow? row)
    {
        if (row is null || !row.CanSwitchTech || _auth.CurrentEmployee is null)
            return;

        SwitchingTicket = row;
        SwitchSelectedTech = null;
        // A PrimaryEmployeeId of zero or less falls back to the signed-in employee. That id is
        // excluded, so the ticket cannot be "switched" to its current technician.
        var primaryId = row.PrimaryEmployeeId > 0 ? row.PrimaryEmployeeId : _auth.CurrentEmployee.Id;
        var all = await _employees.GetActiveAsync();
        // Only active floor staff are offered, sorted by full name.
        var others = all.Where(e => e.IsFloorStaff && e.Id != primaryId)
            .OrderBy(e => e.FullName)
            .ToList();
        // A new collection is assigned rather than refilled. The selection was cleared above so a
        // pick from an earlier row cannot carry over.
        SwitchTechCandidates = new ObservableCollection<Employee>(others);
        ShowSwitchTechPanel = true;
    }

    [RelayCommand]
    private void CancelSwitchTech()
    {
        ShowSwitchTechPanel = false;
        SwitchingTicket = null;
        SwitchSelectedTech = null;
        // Also used after a successful transfer to close the panel and drop its state.
        SwitchTechCandidates = [];
    }

    [RelayCommand]
    private async Task ConfirmSwitchTechAsync()
    {
        // The same localized prompt appears whether the ticket, the chosen technician or the
        // signed-in employee is missing.
        if (SwitchingTicket is null || SwitchSelectedTech is null || _auth.CurrentEmployee is null)
        {
            StatusMessage = _loc.T("TicketSwitchNeedTech");
            return;
        }

        var yes = await _confirm.ConfirmAsync(
            title: _loc.T("TicketSwitchTitle"),
            message: _loc.T(
                "TicketSwitchAsk",
                SwitchingTicket.TicketNumber,
                SwitchingTicket.CustomerName,
                SwitchSelectedTech.FullName),
            yesText: _loc.T("TicketSwitchYes"),
            noText: _loc.T("TicketSwitchNo"));

        if (!yes)
            return;

        try
        {
            IsBusy = true;
            var result = await _day.TransferWorkingTicketAsync(
                SwitchingTicket.TurnId,
                _auth.CurrentEmployee.Id,
                SwitchSelectedTech.Id);
            StatusMessage = result.Message;
            // The panel is closed before the reload. On failure it stays open with the choice
            // kept.
            CancelSwitchTech();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenEditAsync(DayTicketRow? row)
    {
        // Only rows flagged CanEditCompleted open the panel. The signed-in check happens later, in
        // SaveEditAsync.
        if (row is null || !row.CanEditCompleted) return;

        EditingTicket = row;
        EditNoteText = string.Empty;
        var services = (await _services.GetActiveAsync()).ToList();
        EditServices = new ObservableCollection<Service>(services);
        // Falls back to the first active service when the ticket's service is not in the active
        // list, and to null when there are no active services.
        EditSelectedService = services.FirstOrDefault(s => s.Id == row.ServiceId)
            ?? services.FirstOrDefault();
        // Example: TicketPrice 0 and Amount 45 give "45.00". A positive TicketPrice wins over
        // Amount.
        var price = row.TicketPrice > 0 ? row.TicketPrice : row.Amount;
        // Set after the service selection, so anything the change hook wrote is replaced by the
        // ticket's own price.
        EditAmountText = price.ToString("0.00");
        EditTipText = row.TipAmount.ToString("0.00");
        // Set last. When the panel was closed, the change hook ignores the service assignment
        // above because ShowEditPanel is still false.
        ShowEditPanel = true;
    }

    /// <summary>
    /// Runs whenever EditSelectedService changes. Choosing a service other than the ticket's
    /// replaces the amount with that service's list price, discarding any typed value. Choosing the
    /// ticket's own service again leaves the amount as it is rather than restoring the original.
    /// </summary>
    partial void OnEditSelectedServiceChanged(Service? value)
    {
        if (value is null || !ShowEditPanel || EditingTicket is null) return;
        if (value.Id == EditingTicket.ServiceId) return;
        EditAmountText = value.Price.ToString("0.00");
    }

    [RelayCommand]
    private void CancelEdit()
    {
        ShowEditPanel = false;
        EditingTicket = null;
        // Amount, tip and service are not cleared here; OpenEditAsync resets them on the next
        // open.
        EditNoteText = string.Empty;
    }

    [RelayCommand]
    private async Task SaveEditAsync()
    {
        if (EditingTicket is null || _auth.CurrentEmployee is null)
            return;

        // A blank amount is sent as null. Non-blank text that fails to parse or is negative stops
        // the save with a message, before any service call.
        decimal? amount = null;
        if (!string.IsNullOrWhiteSpace(EditAmountText))
        {
            if (!decimal.TryParse(EditAmountText, out var a) || a < 0)
            {
                StatusMessage = "Enter a valid amount.";
                return;
            }
            amount = a;
        }

        decimal? tip = null;
        // Same rule as the amount: blank becomes null, invalid or negative text stops the save.
        if (!string.IsNullOrWhiteSpace(EditTipText))
        {
            if (!decimal.TryParse(EditTipText, out var t) || t < 0)
            {
                StatusMessage = "Enter a valid tip.";
                return;
            }
            tip = t;
        }

        try
        {
            IsBusy = true;
            // The service id is null when no service is selected.
            var result = await _day.CorrectCompletedTicketAsync(
                EditingTicket.TurnId,
                _auth.CurrentEmployee.Id,
                EditSelectedService?.Id,
                amount,
                tip,
                EditNoteText);
            // A rejected correction keeps the panel open with the user's entries, so they can
            // adjust and save again.
            if (!result.Ok)
            {
                StatusMessage = result.Message;
                return;
            }
            StatusMessage = result.Message;
            ShowEditPanel = false;
            EditingTicket = null;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task EndMyDayAsync()
    {
        var me = _auth.CurrentEmployee;
        if (me is null) return;

        if (!await _confirm.ConfirmAsync(
                title: _loc.T("EndMyDayConfirmTitle"),
                message: _loc.T("EndMyDayConfirmBody"),
                yesText: _loc.T("EndMyDayConfirmYes"),
                noText: _loc.T("EndMyDayConfirmNo")))
            return;

        try
        {
            IsBusy = true;
            // Clocks out before reloading, so the logout time and hours on the board are current
            // when the summary reads them.
            var clock = await _timeClock.ClockOutAsync(me.Id);
            await LoadAsync();

            // Null means the file could not be written; the status then reports the clock-out
            // alone.
            var summaryPath = WriteMyDaySummaryHtml();
            if (!string.IsNullOrWhiteSpace(summaryPath))
            {
                // The clock service's message, when present, is joined with the localized
                // "printed" text that includes the file path.
                StatusMessage = string.IsNullOrWhiteSpace(clock.Message)
                    ? _loc.T("EndMyDayPrinted", summaryPath)
                    : $"{clock.Message} · {_loc.T("EndMyDayPrinted", summaryPath)}";
                try
                {
                    // Shell execution opens the .html file in its default handler. Any failure is
                    // swallowed, because the file and its path in the status message remain.
                    Process.Start(new ProcessStartInfo(summaryPath) { UseShellExecute = true });
                }
                catch
                {
                }
            }
            else
            {
                StatusMessage = string.IsNullOrWhiteSpace(clock.Message)
                    ? _loc.T("EndMyDayClockOnly")
                    : clock.Message;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds a self-contained UTF-8 HTML page from the properties and Tickets as they were last
    /// loaded. It writes the page under the local application data folder and returns the path, or
    /// returns null on any exception.
    /// </summary>
    private string? WriteMyDaySummaryHtml()
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SalonManagement",
                "day-summaries");
            Directory.CreateDirectory(folder);

            // Splitting on invalid file-name characters and rejoining with "_" replaces each one.
            // For example, a name containing ':' gets "_" in its place where ':' is invalid.
            var safeName = string.Join("_", (EmployeeName ?? "staff").Split(Path.GetInvalidFileNameChars()));
            // The time of day to the second is part of the name, so ending the day again later
            // writes a new file. Two writes within the same second target the same path.
            var filePath = Path.Combine(
                folder,
                $"myday-{safeName}-{DateTime.Today:yyyyMMdd}-{DateTime.Now:HHmmss}.html");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>My Day</title>");
            sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;padding:24px;color:#1a2b2a}table{border-collapse:collapse;width:100%;margin-top:12px}th,td{border:1px solid #d5e2df;padding:8px;text-align:left}th{background:#e8f4f1}.kpi{display:flex;flex-wrap:wrap;gap:12px;margin:16px 0}.kpi div{padding:10px 14px;background:#f4faf8;border-radius:8px}.muted{color:#5c6f6d;font-size:13px}</style></head><body>");
            // Every text value goes through Html so names or notes cannot inject markup. Currency
            // values use the current culture's :C format.
            sb.AppendLine($"<h1>{Html(EmployeeName)} — end of day</h1>");
            sb.AppendLine($"<p class=\"muted\">{DateTime.Today:MMMM d, yyyy} · {Html(Position)} · Login {Html(LoginTimeText)} · Out {Html(LogoutTimeText)}</p>");
            sb.AppendLine("<div class=\"kpi\">");
            sb.AppendLine($"<div><b>Amount</b><br/>{TotalAmount:C}</div>");
            sb.AppendLine($"<div><b>Tips</b><br/>{TotalTips:C}</div>");
            sb.AppendLine($"<div><b>Turns</b><br/>{TotalTurns:0.##}</div>");
            sb.AppendLine($"<div><b>Open / done</b><br/>{OpenTickets} / {CompletedTickets}</div>");
            sb.AppendLine($"<div><b>Hours</b><br/>{Html(HoursWorkedText)}</div>");
            sb.AppendLine($"<div><b>Service</b><br/>{Html(ServiceHoursText)}</div>");
            sb.AppendLine($"<div><b>Idle</b><br/>{Html(IdleHoursText)}</div>");
            sb.AppendLine($"<div><b>Productivity</b><br/>{Html(ProductivityText)}</div>");
            sb.AppendLine("</div>");
            sb.AppendLine("<table><thead><tr><th>Ticket</th><th>Customer</th><th>Service</th><th>Amount</th><th>Tip</th><th>Status</th><th>In</th><th>Out</th></tr></thead><tbody>");
            foreach (var row in Tickets)
            {
                sb.Append("<tr>")
                    .Append($"<td>{Html(row.TicketNumber)}</td>")
                    .Append($"<td>{Html(row.CustomerName)}</td>")
                    .Append($"<td>{Html(string.IsNullOrWhiteSpace(row.ServicesText) ? row.ServiceName : row.ServicesText)}</td>")
                    .Append($"<td>{row.Amount:C}</td>")
                    .Append($"<td>{row.TipAmount:C}</td>")
                    .Append($"<td>{Html(row.StatusText)}</td>")
                    .Append($"<td>{Html(row.CheckInText)}</td>")
                    .Append($"<td>{Html(row.CheckOutText)}</td>")
                    .AppendLine("</tr>");
            }
            sb.AppendLine("</tbody></table>");
            sb.AppendLine("<p class=\"muted\" style=\"margin-top:24px\">Open this file in a browser and use Print → Save as PDF.</p></body></html>");

            File.WriteAllText(filePath, sb.ToString(), System.Text.Encoding.UTF8);
            return filePath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so the page never shows a literal "null".
    /// </summary>
    private static string Html(string? value) =>
        System.Net.WebUtility.HtmlEncode(value ?? string.Empty);

    [RelayCommand]
    private void GoHome() => _auth.NavigateHome();
}
