/*
 * Loads the rows of one salon report for a date range, chosen by name from a fixed list, into a
 * bound collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Services;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

public partial class DualTicketReportViewModel : ViewModelBase
{
    private readonly IDualTicketReportService _reports;

    [ObservableProperty]
    private DateTime _fromDate = DateTime.Today.AddDays(-7);

    [ObservableProperty]
    private DateTime _toDate = DateTime.Today;

    [ObservableProperty]
    private string _selectedReport = "Dual Ticket";

    public ObservableCollection<string> ReportNames { get; } = new()
    {
        "Technician Production",
        "Technician Revenue",
        "Shared Service",
        "Dual Ticket",
        "Commission",
    };

    public ObservableCollection<DualTicketReportRow> Rows { get; } = new();

    public DualTicketReportViewModel(IDualTicketReportService reports)
    {
        _reports = reports;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // The end is exclusive: a ToDate of the 10th gives midnight starting the 11th, so the
        // whole last day is included.
        var to = ToDate.Date.AddDays(1);
        // Any name not listed here, including "Dual Ticket", falls through to the dual-ticket
        // report.
        IReadOnlyList<DualTicketReportRow> rows = SelectedReport switch
        {
            "Technician Production" => await _reports.TechnicianProductionAsync(FromDate.Date, to, null),
            "Technician Revenue" => await _reports.TechnicianRevenueAsync(FromDate.Date, to, null),
            "Shared Service" => await _reports.SharedServiceAsync(FromDate.Date, to),
            "Commission" => await _reports.CommissionAsync(FromDate.Date, to, null),
            _ => await _reports.DualTicketAsync(FromDate.Date, to),
        };

        // Refills the same collection instance so bindings to Rows stay attached.
        Rows.Clear();
        foreach (var row in rows)
            Rows.Add(row);
    }
}
