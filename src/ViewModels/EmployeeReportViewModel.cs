/*
 * Shows a ticket report for a date range and search text and, for the whole team, a ranked
 * leaderboard. The constructor decides once whether the user may pick a technician, then starts
 * InitAsync unawaited; it fills the technician choices, selects the first and runs SearchAsync.
 * Each search replaces all totals, texts and lists from one report result. The Today and ThisWeek
 * commands set the dates and search again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Helpers;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

/// <summary>
/// A technician's tickets and tips over a period, with the totals. Owners and managers may pick any
/// technician or the whole team; everyone else sees only their own.
/// </summary>
public partial class EmployeeReportViewModel : ViewModelBase
{
    private readonly IEmployeeDayService _day;
    private readonly IEmployeeRepository _employees;
    private readonly IAuthService _auth;
    private readonly ISalonSettingsRepository _settings;

    [ObservableProperty] private DateTime _fromDate = DateTime.Today;
    [ObservableProperty] private DateTime _toDate = DateTime.Today;
    [ObservableProperty] private string _ticketSearch = string.Empty;
    [ObservableProperty] private ObservableCollection<TechFilterOption> _techOptions = [];
    [ObservableProperty] private TechFilterOption? _selectedTech;
    [ObservableProperty] private ObservableCollection<DayTicketRow> _activities = [];
    [ObservableProperty] private ObservableCollection<TeamLeaderboardRow> _leaderboard = [];
    [ObservableProperty] private decimal _totalAmount;
    [ObservableProperty] private decimal _totalTips;
    [ObservableProperty] private decimal _totalTurns;
    [ObservableProperty] private int _matchCount;
    [ObservableProperty] private string _hoursWorkedText = "0 h";
    [ObservableProperty] private string _serviceHoursText = "0 h";
    [ObservableProperty] private string _idleHoursText = "0 h";
    [ObservableProperty] private string _productivityText = "—";
    [ObservableProperty] private IReadOnlyList<string> _categoryBreakdown = [];
    [ObservableProperty] private IReadOnlyList<string> _technicianHours = [];

    public string PageTitle { get; }
    public bool CanPickTechnician { get; }
    public bool HasLeaderboard => Leaderboard.Count > 0;

    public EmployeeReportViewModel(
        IEmployeeDayService day,
        IEmployeeRepository employees,
        IAuthService auth,
        ISalonSettingsRepository settings,
        ILanguageService loc)
    {
        _day = day;
        _employees = employees;
        _auth = auth;
        _settings = settings;
        // Read once here; SearchAsync relies on this value to decide whose tickets may be queried.
        CanPickTechnician = auth.IsOwnerOrManager;
        PageTitle = loc.T(CanPickTechnician ? "Report" : "MyReport");
        // Constructors cannot await, so the first load runs unawaited; a failure in the staff
        // lookup is not observed.
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        var me = _auth.CurrentEmployee;
        if (CanPickTechnician)
        {
            // Only floor staff are listed, sorted by full name, behind an "All technicians" entry
            // with a null Id, so the first selection is the whole team.
            var staff = await _employees.GetActiveAsync();
            TechOptions = new ObservableCollection<TechFilterOption>(
                new[] { new TechFilterOption { Id = null, Name = "All technicians" } }
                    .Concat(staff.Where(e => e.IsFloorStaff).OrderBy(e => e.FullName)
                        .Select(e => new TechFilterOption { Id = e.Id, Name = e.FullName })));
        }
        else if (me != null)
        {
            // Without pick rights the list holds only the signed-in employee; with nobody signed
            // in it stays empty and SelectedTech ends up null.
            TechOptions = [new TechFilterOption { Id = me.Id, Name = me.FullName }];
        }

        SelectedTech = TechOptions.FirstOrDefault();
        await SearchAsync();
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Staff who may not pick are held to their own tickets whatever the selection says.
        var employeeId = CanPickTechnician ? SelectedTech?.Id : _auth.CurrentEmployee?.Id;
        // Returns before any query when a user without pick rights has no signed-in employee; for
        // pickers a null Id means the whole team.
        if (!CanPickTechnician && employeeId == null)
            return;

        IsBusy = true;
        try
        {
            var r = await _day.SearchReportAsync(employeeId, FromDate, ToDate, TicketSearch ?? string.Empty);
            Activities = new ObservableCollection<DayTicketRow>(r.Activities);
            TotalAmount = r.TotalAmount;
            TotalTips = r.TotalTips;
            TotalTurns = r.TotalTurns;
            MatchCount = r.MatchCount;
            HoursWorkedText = r.HoursWorkedText;
            ServiceHoursText = r.ServiceHoursText;
            IdleHoursText = r.IdleHoursText;
            ProductivityText = r.ProductivityText;
            CategoryBreakdown = r.CategoryBreakdown;
            TechnicianHours = r.TechnicianHours;

            // The whole team's period ranks each technician by their own report, so a dual ticket
            // counts half for each partner.
            var board = new List<TeamLeaderboardRow>();
            // The leaderboard is built only for the whole team with no search text; in every other
            // case it ends empty and HasLeaderboard is false.
            if (employeeId == null && string.IsNullOrWhiteSpace(TicketSearch))
            {
                // Runs one extra report query per listed technician, one after another, so loading
                // time grows with team size.
                foreach (var tech in TechOptions.Where(o => o.Id != null))
                {
                    var own = await _day.SearchReportAsync(tech.Id, FromDate, ToDate, string.Empty);
                    // Technicians with neither matching tickets nor hours worked are left off the
                    // board.
                    if (own.MatchCount > 0 || own.HoursWorked > 0)
                        board.Add(new TeamLeaderboardRow
                            { Name = tech.Name, Total = own.TotalAmount, Tips = own.TotalTips, Hours = own.HoursWorked });
                }
            }

            // Ranks follow total amount, highest first, starting at 1; ties keep list order and
            // still get distinct ranks, so totals 500, 300, 500 in name order rank as 1, 3, 2.
            board = board.OrderByDescending(b => b.Total).ToList();
            for (var i = 0; i < board.Count; i++)
                board[i].Rank = i + 1;
            Leaderboard = new ObservableCollection<TeamLeaderboardRow>(board);
            // HasLeaderboard is computed from Leaderboard, so its change must be raised after the
            // collection is replaced.
            OnPropertyChanged(nameof(HasLeaderboard));
            StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            // Fields already assigned before the failure keep their new values, while the rest
            // keep the previous search's values.
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task TodayAsync()
    {
        // Both dates become today, so the report covers a single day.
        FromDate = ToDate = DateTime.Today;
        await SearchAsync();
    }

    [RelayCommand]
    private async Task ThisWeekAsync()
    {
        // The week start comes from the salon settings, so the range runs from that weekday
        // through today.
        var settings = await _settings.GetAsync();
        (FromDate, ToDate) = WeekCalendar.CurrentWeekThroughToday(settings.WeekStartsOn);
        await SearchAsync();
    }

    [RelayCommand]
    private void GoHome() => _auth.NavigateHome();
}
