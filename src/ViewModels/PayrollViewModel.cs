/*
 * Loads a payroll board for a date range from the payroll service and shows it to owners and
 * managers, keeping the full row list in memory and showing only the rows that pass the tax-form
 * and role filters. Range commands (today, this week, half-month pay period) set FromDate and
 * ToDate, then reload. Each reload copies the board totals into bindable properties and then
 * re-filters. Mark-paid commands pass through a subscription gate, call the service and reload.
 * Printing writes the filtered rows and the totals to an HTML file and tries to open it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Helpers;
using SalonManagement.Models;
using SalonManagement.ViewModels.Base;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Subscription;
using SalonManagement.Repositories.Interfaces;

namespace SalonManagement.ViewModels;

public partial class PayrollViewModel : ViewModelBase
{
    private readonly IPayrollService _payroll;
    private readonly IAuthService _auth;
    private readonly ISalonSettingsRepository _settings;
    /// <summary>
    /// Unfiltered rows from the last load; ApplyFilter rebuilds Employees from this list, so filter
    /// changes never call the service again.
    /// </summary>
    private List<PayrollEmployeeSummary> _all = new();
    /// <summary>
    /// Used until InitAsync replaces it with the normalized salon setting; ApplyThisWeek reads it.
    /// </summary>
    private string _weekStartsOn = "Sunday";

    public PayrollViewModel(
        IPayrollService payroll,
        IAuthService auth,
        ISalonSettingsRepository settings)
    {
        _payroll = payroll;
        _auth = auth;
        _settings = settings;
        // Started without being awaited, so the constructor returns before settings load; the
        // dates stay at today until InitAsync reaches ApplyThisWeek.
        _ = InitAsync();
    }

    [ObservablePropertyAttribute]
    private DateTime _fromDate = DateTime.Today;
    [ObservablePropertyAttribute]
    private DateTime _toDate = DateTime.Today;
    [ObservablePropertyAttribute]
    private decimal _totalHours;
    [ObservablePropertyAttribute]
    private decimal _totalRegular;
    [ObservablePropertyAttribute]
    private decimal _totalOvertime;
    [ObservablePropertyAttribute]
    private decimal _totalSalary;
    [ObservablePropertyAttribute]
    private decimal _totalCommission;
    [ObservablePropertyAttribute]
    private decimal _totalTips;
    [ObservablePropertyAttribute]
    private decimal _totalGross;
    [ObservablePropertyAttribute]
    private decimal _w2Gross;
    [ObservablePropertyAttribute]
    private decimal _form1099Gross;
    [ObservablePropertyAttribute]
    private int _peopleCount;
    [ObservablePropertyAttribute]
    private int _paidCount;
    [ObservablePropertyAttribute]
    private string _taxFilter = "All";
    [ObservablePropertyAttribute]
    private string _roleFilter = "All";
    [ObservablePropertyAttribute]
    private PayrollEmployeeSummary? _selectedEmployee;

    /// <summary>
    /// Computed property with no backing field; OnSelectedEmployeeChanged raises its change
    /// notification.
    /// </summary>
    public bool HasSelectedEmployee => SelectedEmployee != null;

    public ObservableCollection<PayrollEmployeeSummary> Employees { get; } = new();
    public string[] TaxFilters { get; } = { "All", "W-2", "1099" };
    public string[] RoleFilters { get; } = { "All", "Technician", "Manager", "Owner", "Receptionist", "Helper" };

    private async Task InitAsync()
    {
        var settings = await _settings.GetAsync();
        // Must be set before ApplyThisWeek, which reads it to choose the first day of the week.
        _weekStartsOn = WeekCalendar.Normalize(settings.WeekStartsOn);
        ApplyThisWeek();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private async Task TodayAsync()
    {
        FromDate = DateTime.Today;
        ToDate = DateTime.Today;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ThisWeekAsync()
    {
        ApplyThisWeek();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task PayPeriodAsync()
    {
        var today = DateTime.Today;
        // Splits the month into two halves. For example, the 20th of a 28-day month gives the 16th
        // through the 28th; the 3rd gives the 1st through the 15th.
        if (today.Day <= 15)
        {
            FromDate = new DateTime(today.Year, today.Month, 1);
            ToDate = new DateTime(today.Year, today.Month, 15);
        }
        else
        {
            FromDate = new DateTime(today.Year, today.Month, 16);
            ToDate = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
        }

        await LoadAsync();
    }

    [RelayCommand]
    private async Task MarkPaidAsync(PayrollEmployeeSummary? row)
    {
        // The gate runs first, so a blocked subscription stops the call even for a null or
        // already-paid row.
        if (!SubscriptionUiGate.EnsureMutation("Payroll")) return;
        if (row == null || row.IsPaid) return;
        await _payroll.MarkPaidAsync(row.EmployeeId, FromDate, ToDate);
        // Reloads so the row's IsPaid and the board's PaidCount come back from the service.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task MarkAllPaidAsync()
    {
        if (!SubscriptionUiGate.EnsureMutation("Payroll")) return;
        // Passes the current range; the reload afterwards refreshes paid state for every row.
        await _payroll.MarkAllUnpaidAsync(FromDate, ToDate);
        await LoadAsync();
    }

    [RelayCommand]
    private void PrintPayroll()
    {
        // Printing reads Employees directly, so the role check is repeated here rather than
        // relying on LoadAsync having cleared the rows.
        if (!_auth.IsOwnerOrManager)
        {
            StatusMessage = "Only owners and managers can print payroll.";
            return;
        }

        // Employees holds only filtered rows, so a filter that matches nobody gives this message
        // even when the board has people.
        if (Employees.Count == 0)
        {
            StatusMessage = "Nothing to print for this period.";
            return;
        }

        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "HTML print / PDF (*.html)|*.html",
                FileName = $"payroll-{FromDate:yyyyMMdd}-{ToDate:yyyyMMdd}.html"
            };
            // A cancelled dialog returns quietly and leaves StatusMessage unchanged.
            if (dialog.ShowDialog() != true) return;

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>Payroll</title>");
            sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;padding:24px;color:#1a2b2a}" +
                          "table{border-collapse:collapse;width:100%;margin-top:12px}" +
                          "th,td{border:1px solid #d5e2df;padding:8px;text-align:left}" +
                          "th{background:#e8f4f1}.kpi{display:flex;flex-wrap:wrap;gap:12px;margin:16px 0}" +
                          ".kpi div{padding:10px 14px;background:#f4faf8;border-radius:8px}" +
                          "h2{margin-top:28px}.muted{color:#5c6f6d;font-size:13px}</style></head><body>");
            sb.AppendLine("<h1>Payroll detail</h1>");
            sb.AppendLine($"<p class=\"muted\">{FromDate:MMM d, yyyy} – {ToDate:MMM d, yyyy} · Filter: {Html(TaxFilter)} / {Html(RoleFilter)}</p>");
            sb.AppendLine("<div class=\"kpi\">");
            // These totals are the board's values for everyone in the range, while the table below
            // lists only the filtered rows.
            sb.AppendLine($"<div><b>People</b><br/>{PeopleCount}</div>");
            sb.AppendLine($"<div><b>Hours</b><br/>{TotalHours:0.##}</div>");
            sb.AppendLine($"<div><b>Regular</b><br/>{TotalRegular:0.##}</div>");
            sb.AppendLine($"<div><b>OT</b><br/>{TotalOvertime:0.##}</div>");
            sb.AppendLine($"<div><b>Commission</b><br/>{TotalCommission:C}</div>");
            sb.AppendLine($"<div><b>Tips</b><br/>{TotalTips:C}</div>");
            sb.AppendLine($"<div><b>Gross</b><br/>{TotalGross:C}</div>");
            sb.AppendLine($"<div><b>W-2</b><br/>{W2Gross:C}</div>");
            sb.AppendLine($"<div><b>1099</b><br/>{Form1099Gross:C}</div>");
            sb.AppendLine("</div>");

            sb.AppendLine("<table><thead><tr><th>Staff</th><th>Role</th><th>Tax</th><th>Hours</th><th>Reg</th><th>OT</th><th>Salary</th><th>Commission</th><th>Tips</th><th>Gross</th><th>Paid</th></tr></thead><tbody>");
            // Text cells go through Html; numbers use "0.##" (1.50 prints as 1.5) or the current
            // culture's currency format.
            foreach (var e in Employees)
            {
                sb.Append("<tr>")
                    .Append("<td>").Append(Html(e.FullName)).Append("</td>")
                    .Append("<td>").Append(Html(e.Role)).Append("</td>")
                    .Append("<td>").Append(Html(e.TaxFormText)).Append("</td>")
                    .Append("<td>").Append(e.Hours.ToString("0.##")).Append("</td>")
                    .Append("<td>").Append(e.RegularHours.ToString("0.##")).Append("</td>")
                    .Append("<td>").Append(e.OvertimeHours.ToString("0.##")).Append("</td>")
                    .Append("<td>").Append(e.SalaryPay.ToString("C")).Append("</td>")
                    .Append("<td>").Append(e.CommissionPay.ToString("C")).Append("</td>")
                    .Append("<td>").Append(e.Tips.ToString("C")).Append("</td>")
                    .Append("<td>").Append(e.GrossPay.ToString("C")).Append("</td>")
                    .Append("<td>").Append(Html(e.PaidText)).Append("</td>")
                    .AppendLine("</tr>");
            }
            sb.AppendLine("</tbody></table>");

            // Only people with at least one day entry get a per-day section.
            foreach (var e in Employees.Where(e => e.Days.Count > 0))
            {
                sb.AppendLine($"<h2>{Html(e.FullName)}</h2>");
                sb.AppendLine("<table><thead><tr><th>Date</th><th>In</th><th>Out</th><th>Hours</th><th>Status</th></tr></thead><tbody>");
                foreach (var d in e.Days)
                {
                    sb.Append("<tr>")
                        .Append("<td>").Append(Html(d.DateText)).Append("</td>")
                        .Append("<td>").Append(Html(d.InText)).Append("</td>")
                        .Append("<td>").Append(Html(d.OutText)).Append("</td>")
                        .Append("<td>").Append(Html(d.HoursText)).Append("</td>")
                        .Append("<td>").Append(Html(d.StatusText)).Append("</td>")
                        .AppendLine("</tr>");
                }
                sb.AppendLine("</tbody></table>");
            }

            sb.AppendLine("<p class=\"muted\" style=\"margin-top:24px\">Open this file in a browser and use Print → Save as PDF.</p></body></html>");

            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
            StatusMessage = $"Payroll print saved: {dialog.FileName}";
            // Kept in its own try so a failure to open the file does not replace the saved-file
            // status with an error.
            try
            {
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch
            {
                // opening the browser is optional
            }
        }
        catch (Exception ex)
        {
            // Any failure from the dialog or the file write is shown as the exception message
            // instead of propagating.
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so a value such as "&lt;b&gt;" is written as
    /// "&amp;lt;b&amp;gt;".
    /// </summary>
    private static string Html(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    private void ApplyThisWeek()
    {
        // Returns the current week from its configured start day up to today, not the full seven
        // days.
        var (from, to) = WeekCalendar.CurrentWeekThroughToday(_weekStartsOn);
        FromDate = from;
        ToDate = to;
    }

    private async Task LoadAsync()
    {
        // Only the visible rows are cleared; _all and the total properties keep whatever they last
        // held.
        if (!_auth.IsOwnerOrManager)
        {
            StatusMessage = "Only owners and managers can view payroll.";
            Employees.Clear();
            return;
        }

        var board = await _payroll.GetBoardAsync(FromDate, ToDate);
        // Copied into a list so ApplyFilter can enumerate it again on each filter change.
        _all = board.Employees.ToList();

        TotalHours = board.TotalHours;
        TotalRegular = board.TotalRegular;
        TotalOvertime = board.TotalOvertime;
        TotalSalary = board.TotalSalary;
        TotalCommission = board.TotalCommission;
        TotalTips = board.TotalTips;
        TotalGross = board.TotalGross;
        W2Gross = board.W2Gross;
        Form1099Gross = board.Form1099Gross;
        PeopleCount = board.PeopleCount;
        PaidCount = board.PaidCount;

        // Runs after the totals are set; it also reselects a row.
        ApplyFilter();
    }

    /// <summary>
    /// Each filter change re-filters the cached rows immediately, without reloading.
    /// </summary>
    partial void OnTaxFilterChanged(string value) => ApplyFilter();
    partial void OnRoleFilterChanged(string value) => ApplyFilter();
    partial void OnSelectedEmployeeChanged(PayrollEmployeeSummary? value)
        => OnPropertyChanged(nameof(HasSelectedEmployee));

    private void ApplyFilter()
    {
        // A TaxFilter of "All", or any value other than "W-2" and "1099", leaves every tax form in
        // the list.
        IEnumerable<PayrollEmployeeSummary> filtered = _all;

        if (TaxFilter == "W-2")
            filtered = filtered.Where(e => e.TaxForm == TaxForm.W2);
        else if (TaxFilter == "1099")
            filtered = filtered.Where(e => e.TaxForm == TaxForm.Form1099);

        // Role is compared by exact string equality with the chosen filter text.
        if (RoleFilter != "All")
            filtered = filtered.Where(e => e.Role == RoleFilter);

        // The id is saved before the rows are rebuilt. If employee 7 is selected and is still in
        // the filtered list, that row is selected again; otherwise the first row is selected, or
        // null when the list is empty.
        var keepId = SelectedEmployee?.EmployeeId;
        Employees.Clear();
        foreach (var row in filtered)
            Employees.Add(row);

        SelectedEmployee = keepId.HasValue
            ? Employees.FirstOrDefault(e => e.EmployeeId == keepId.Value) ?? Employees.FirstOrDefault()
            : Employees.FirstOrDefault();
    }
}
