/*
 * Presents an owner or manager view of the salon's day: takings, tips, hours, ticket and gift-card
 * totals, a recent activity log and two charts. The constructor checks the role and either
 * redirects to the technician floor or starts a load, and the refresh command reruns that same
 * load. LoadAsync reads one metrics object from the dashboard service, then recent audit events,
 * and copies the results into observable properties for the view to bind. Collections and chart
 * arrays are replaced whole on each load rather than edited in place.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;
using SkiaSharp;

namespace SalonManagement.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Supplied once through the constructor and kept for the view model's lifetime; _audit is only
    /// read, to fill the activity log.
    /// </summary>
    private readonly IDashboardService _dashboard;
    private readonly IAuthService _auth;
    private readonly INavigationService _navigation;
    private readonly IAuditService _audit;

    /// <summary>
    /// Each [ObservableProperty] field generates a public property, such as RevenueToday, that
    /// raises change notification; LoadAsync writes through those properties so bound controls
    /// update.
    /// </summary>
    [ObservableProperty] private decimal _revenueToday;
    [ObservableProperty] private decimal _tipsToday;
    [ObservableProperty] private int _turnsCompleted;
    [ObservableProperty] private int _appointmentsToday;
    [ObservableProperty] private double _returnRate;

    // Hours panel (today)
    [ObservableProperty] private decimal _hoursWorked;
    [ObservableProperty] private decimal _serviceHours;
    [ObservableProperty] private decimal _idleHours;
    [ObservableProperty] private decimal _productivityScore;

    // Service categories / today's tickets / gift card batch panel
    [ObservableProperty] private int _ticketCount;
    [ObservableProperty] private int _giftCardsSold;
    [ObservableProperty] private decimal _giftCardsSoldAmount;
    [ObservableProperty] private int _giftCardsRedeemed;
    [ObservableProperty] private decimal _giftCardsRedeemedAmount;
    [ObservableProperty] private bool _giftCardBatchClosed;

    // Activity & anomaly log panel: ticket corrections (same-day edits) and
    // per-event audit rows (client left, switched tech, reminders, auto clock-out).
    [ObservableProperty] private bool _hasTicketCorrections;

    // VM-owned chart series: revenue bars, a service-mix doughnut,
    // and a busy-hours axis.
    [ObservableProperty] private ISeries[] _revenueSeries = Array.Empty<ISeries>();
    [ObservableProperty] private ISeries[] _servicePieSeries = Array.Empty<ISeries>();
    [ObservableProperty] private Axis[] _xAxes = Array.Empty<Axis>();
    [ObservableProperty] private Axis[] _yAxes = Array.Empty<Axis>();
    [ObservableProperty] private ObservableCollection<string> _topTechs = new();
    [ObservableProperty] private ObservableCollection<string> _categoryBreakdown = new();
    [ObservableProperty] private string _giftCardBatchStatus = string.Empty;
    [ObservableProperty] private ObservableCollection<string> _ticketCorrections = new();

    public DashboardViewModel(IDashboardService dashboard, IAuthService auth, INavigationService navigation, IAuditService audit)
    {
        _dashboard = dashboard; _auth = auth; _navigation = navigation; _audit = audit;

        // Access control: only Owner/Manager may view financial totals. Any
        // other role visiting this route is bounced back to the technician floor.
        if (!_auth.IsOwnerOrManager)
        {
            _navigation.NavigateTo<TechnicianFloorViewModel>();
            return;
        }

        // A constructor cannot await, so the load runs in the background and the properties fill
        // in as results arrive.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private void GoHome() => _navigation.NavigateTo<TechnicianFloorViewModel>();

    private async Task LoadAsync()
    {
        // Never fetch or surface totals that a receptionist/technician must not see.
        if (!_auth.IsOwnerOrManager) return;

        // IsBusy stays true across both service calls, and the finally block clears it even when
        // either call throws.
        IsBusy = true;
        try
        {
            var m = await _dashboard.GetMetricsAsync();
            RevenueToday = m.RevenueToday;
            TipsToday = m.TipsToday;
            TurnsCompleted = m.TurnsCompleted;
            AppointmentsToday = m.AppointmentsToday;
            ReturnRate = m.ReturnRate;
            HoursWorked = m.HoursWorked;
            ServiceHours = m.ServiceHours;
            IdleHours = m.IdleHours;
            ProductivityScore = m.ProductivityScore;
            TicketCount = m.TicketCount;
            // C0 formats revenue as current-culture currency with no decimals, so 4 services
            // earning 182.40 read "Hair: 4 · $182" under a US culture.
            CategoryBreakdown = new ObservableCollection<string>(
                m.CategoryBreakdown.Select(c => $"{c.Category}: {c.Count} · {c.Revenue:C0}"));
            TopTechs = new ObservableCollection<string>(
                m.TopTechnicians.Select(t => $"{t.Name}: {t.Count} turns"));
            GiftCardsSold = m.GiftCardsSold;
            GiftCardsSoldAmount = m.GiftCardsSoldAmount;
            GiftCardsRedeemed = m.GiftCardsRedeemed;
            GiftCardsRedeemedAmount = m.GiftCardsRedeemedAmount;
            GiftCardBatchClosed = m.GiftCardBatchClosed;
            // The closer's name is shown only once the batch is closed; an open batch gives empty
            // text.
            GiftCardBatchStatus = m.GiftCardBatchClosed ? m.GiftCardBatchBy : string.Empty;

            // Activity & anomaly log — same-day corrections and shift anomalies.
            var events = await _audit.GetRecentAsync(new[]
            {
                "TicketCorrected",
                "TicketClientLeft",
                "TicketTransferred",
                "ShiftLeaveReminder",
                "ShiftAbandonedLeave",
                "AUTO_SHIFT_CLOSE"
            }, 30);
            TicketCorrections = new ObservableCollection<string>(events.Select(a =>
            {
                // UTC timestamps are converted to local time, while Local or Unspecified values
                // are treated as already local and shown unchanged.
                var local = a.Timestamp.Kind == DateTimeKind.Utc ? a.Timestamp.ToLocalTime() : a.Timestamp;
                var who = a.Employee?.FullName;
                // TicketCorrected has no case of its own, so it falls to the default "Corrected",
                // as would any other action name.
                var label = a.Action switch
                {
                    "TicketClientLeft" => "Client left",
                    "TicketTransferred" => "Switch tech",
                    "ShiftLeaveReminder" => "No clock-out remind",
                    "ShiftAbandonedLeave" => "Left without notice",
                    "AUTO_SHIFT_CLOSE" => "Auto shift close",
                    _ => "Corrected"
                };
                // A missing or blank employee name drops that segment, giving "3/7 2:05 PM ·
                // Client left: details" instead of "3/7 2:05 PM · name · Client left: details".
                return string.IsNullOrWhiteSpace(who)
                    ? $"{local:M/d h:mm tt} · {label}: {a.Details}"
                    : $"{local:M/d h:mm tt} · {who} · {label}: {a.Details}";
            }));
            // This is computed after the list is replaced, so it matches the new contents.
            HasTicketCorrections = TicketCorrections.Count > 0;

            // Revenue by hour → column chart.
            var revenueValues = m.BusyHours.Select(h => (double)h.Revenue).ToArray();
            // Values and labels both come from BusyHours in the same order, so bar n sits above
            // label n.
            var revenueLabels = m.BusyHours.Select(h => h.Hour).ToArray();
            RevenueSeries = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    Name = "Revenue",
                    Values = revenueValues,
                    Fill = new SolidColorPaint(SKColor.Parse("#1A6B63")),
                    Stroke = null
                }
            };
            // One category axis carries the hour labels, tilted 15 degrees.
            XAxes = new Axis[]
            {
                new()
                {
                    Labels = revenueLabels,
                    LabelsRotation = 15,
                    TextSize = 12,
                    LabelsPaint = new SolidColorPaint(SKColor.Parse("#5C6F6D"))
                }
            };
            YAxes = new Axis[]
            {
                new()
                {
                    TextSize = 12,
                    LabelsPaint = new SolidColorPaint(SKColor.Parse("#5C6F6D")),
                    SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#D5E2DF"))
                }
            };

            // Service mix → doughnut pie.
            var pieColors = new[] { "#1A6B63", "#E07A5F", "#C9A227", "#3A7CA5", "#C45D7A" };
            // The counter is declared inside LoadAsync, so colours restart from the first entry on
            // each load. ToArray runs the lambda once per service, in order. The sixth service (i
            // = 5) gets 5 % 5 = 0 and reuses the first colour.
            var i = 0;
            ServicePieSeries = m.TopServices.Select(s =>
            {
                var color = pieColors[i++ % pieColors.Length];
                // Each service becomes its own single-value series, so the doughnut draws one
                // slice per service, sized by its count. Each slice is labelled with the service
                // name rather than the number.
                return (ISeries)new PieSeries<double>
                {
                    Name = s.Name,
                    Values = new[] { (double)s.Count },
                    Fill = new SolidColorPaint(SKColor.Parse(color)),
                    DataLabelsPaint = new SolidColorPaint(SKColors.White),
                    DataLabelsSize = 14,
                    DataLabelsPosition = PolarLabelsPosition.Middle,
                    DataLabelsFormatter = p => $"{s.Name}"
                };
            }).ToArray();
        }
        finally { IsBusy = false; }
    }
}
