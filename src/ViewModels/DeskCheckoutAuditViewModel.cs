/*
 * Loads desk checkout rows for a chosen date range, plus recent audit logs, for owner or manager
 * review. The constructor and the preset commands all end in RefreshAsync, which checks the role,
 * turns the range into whole days, and fetches the rows. It then works out the count and total
 * from those rows and loads the logs last.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Models;
using SalonManagement.Services.Checkout;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

/// <summary>Owner/Manager audit of desk work orders (who collected payment for which artist).</summary>
public partial class DeskCheckoutAuditViewModel : ViewModelBase
{
    private readonly IDeskCheckoutAuditService _audits;
    private readonly IAuthService _auth;

    [ObservableProperty]
    private ObservableCollection<DeskCheckoutAuditRow> _transactions = new();

    [ObservableProperty]
    private ObservableCollection<AuditLog> _auditLogs = new();

    [ObservableProperty]
    private DateTime _fromDate = DateTime.Today;

    /// <summary>
    /// Defaults to one day past FromDate, so the first load covers today.
    /// </summary>
    [ObservableProperty]
    private DateTime _toDate = DateTime.Today.AddDays(1);

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private decimal _deskTotal;

    [ObservableProperty]
    private int _deskCount;

    [ObservableProperty]
    private string _summaryText = string.Empty;

    public DeskCheckoutAuditViewModel(IDeskCheckoutAuditService audits, IAuthService auth)
    {
        _audits = audits;
        _auth = auth;
        // Starts the first load without awaiting it, so the constructor returns before any data
        // arrives.
        _ = RefreshAsync();
    }

    public string PageTitle => "Desk checkout audit";
    public string PageSubtitle => "Who took payment for which technician — owner review trail.";

    [RelayCommand]
    private async Task ShowTodayAsync()
    {
        FromDate = DateTime.Today;
        ToDate = DateTime.Today.AddDays(1);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task ShowLast7DaysAsync()
    {
        // With today as the 10th, this gives the 4th to the 11th: seven calendar days including
        // today.
        FromDate = DateTime.Today.AddDays(-6);
        ToDate = DateTime.Today.AddDays(1);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (!_auth.IsOwnerOrManager)
        {
            StatusMessage = "Owner or Manager only.";
            // Fresh empty collections replace any rows loaded earlier, so a non-owner sees no old
            // data.
            Transactions = new ObservableCollection<DeskCheckoutAuditRow>();
            AuditLogs = new ObservableCollection<AuditLog>();
            return;
        }

        var from = FromDate.Date;
        var to = ToDate.Date;
        // If the end is on or before the start, the range becomes one day. For example, From the
        // 5th and To the 3rd gives the 5th to the 6th.
        if (to <= from) to = from.AddDays(1);

        // At most 100 rows come back, so the count and total cover only the returned rows.
        var rows = await _audits.GetRecentAsync(from, to, 100);
        Transactions = new ObservableCollection<DeskCheckoutAuditRow>(rows);
        DeskCount = rows.Count;
        DeskTotal = rows.Sum(r => r.GrandTotal);
        SummaryText = DeskCount == 0
            ? "No desk checkouts in this range."
            : $"{DeskCount} desk checkout(s) · {DeskTotal:C}";

        // Logs are capped at 100 and are not filtered by the chosen dates.
        var logs = await _audits.GetAuditLogsAsync(100);
        AuditLogs = new ObservableCollection<AuditLog>(logs);

        StatusMessage = SummaryText;
    }
}
