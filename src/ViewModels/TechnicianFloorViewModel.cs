/*
 * Runs a touch-screen floor board that splits technicians into ready and working groups from a
 * live floor snapshot. RefreshAsync loads the snapshot, flags the signed-in employee's cards,
 * copies the summary fields, then calls ApplyFilter. ApplyFilter rebuilds the bound collections,
 * titles, overflow notes and grid sizes from the cached lists and the current search text. An
 * on-screen keyboard edits SearchQuery, and each edit re-filters and updates the find-panel
 * message. StartLiveUpdates and StopLiveUpdates run and halt an 8-second refresh timer, and
 * picking a card passes that employee to the login screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

public partial class TechnicianFloorViewModel : ViewModelBase
{
    /// <summary>
    /// These caps apply only while the search text is empty; with a query, every match is shown.
    /// </summary>
    private const int MaxReadyVisible = 8;
    private const int MaxWorkingVisible = 6;

    private readonly ITechnicianFloorService _floor;
    private readonly IEmployeeRepository _employees;
    private readonly IAuthService _auth;
    private readonly INavigationService _navigation;
    private readonly IServiceProvider _services;
    private readonly ILanguageService _loc;
    private System.Windows.Threading.DispatcherTimer? _timer;

    /// <summary>
    /// _all holds every technician in the snapshot and drives the find-panel counts, while _ready
    /// and _working feed the board; all three are replaced whole on each refresh.
    /// </summary>
    private List<TechnicianFloorCard> _all = new();
    private List<TechnicianFloorCard> _ready = new();
    private List<TechnicianFloorCard> _working = new();
    /// <summary>
    /// Lets a refresh started while another is still awaiting the service return at once instead of
    /// running alongside it.
    /// </summary>
    private bool _isRefreshing;

    [ObservableProperty]
    private ObservableCollection<TechnicianFloorCard> _readyTechnicians = new();

    [ObservableProperty]
    private ObservableCollection<TechnicianFloorCard> _workingTechnicians = new();

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private string _summaryText = "Loading floor…";

    [ObservableProperty]
    private string _clockText = DateTime.Now.ToString("t");

    [ObservableProperty]
    private string _ruleLabel = string.Empty;

    [ObservableProperty]
    private string _nextUpName = "—";

    [ObservableProperty]
    private int _availableCount;

    [ObservableProperty]
    private int _workingCount;

    [ObservableProperty]
    private int _readyColumns = 2;

    [ObservableProperty]
    private int _readyRows = 1;

    [ObservableProperty]
    private int _workingColumns = 2;

    [ObservableProperty]
    private int _workingRows = 1;

    [ObservableProperty]
    private bool _hasReady = true;

    [ObservableProperty]
    private bool _hasWorking;

    [ObservableProperty]
    private string _readyTitle = "Ready";

    [ObservableProperty]
    private string _workingTitle = "Working";

    [ObservableProperty]
    private bool _showFindPanel;

    [ObservableProperty]
    private bool _isSearching;

    [ObservableProperty]
    private bool _isCapsLock;

    [ObservableProperty]
    private bool _isShiftActive;

    [ObservableProperty]
    private bool _hasReadyOverflow;

    [ObservableProperty]
    private bool _hasWorkingOverflow;

    [ObservableProperty]
    private string _readyOverflowText = string.Empty;

    [ObservableProperty]
    private string _workingOverflowText = string.Empty;

    [ObservableProperty]
    private string? _findMessage;

    [ObservableProperty]
    private string _resultCountText = string.Empty;

    [ObservableProperty]
    private string? _arrivalNotice;

    [ObservableProperty]
    private bool _hasArrivalNotice;

    public TechnicianFloorViewModel(
        ITechnicianFloorService floor,
        IEmployeeRepository employees,
        IAuthService auth,
        INavigationService navigation,
        IServiceProvider services,
        ILanguageService loc)
    {
        _floor = floor;
        _employees = employees;
        _auth = auth;
        _navigation = navigation;
        _services = services;
        _loc = loc;
        // Reloading after a language switch makes ApplyFilter re-read every title and message
        // through _loc.T in the new language.
        _loc.LanguageChanged += (_, _) => _ = RefreshAsync();
        // The first load starts without being awaited, so the placeholder summary text shows until
        // the snapshot arrives.
        _ = RefreshAsync();
    }

    partial void OnSearchQueryChanged(string value)
    {
        IsSearching = !string.IsNullOrWhiteSpace(value);
        ApplyFilter();
        UpdateFindMessage();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // A tick that lands mid-load is dropped rather than queued; the next tick catches up.
        if (_isRefreshing)
            return;

        _isRefreshing = true;
        try
        {
            var snap = await _floor.GetLiveFloorAsync();
            int? me = _auth.CurrentEmployee?.Id;
            // Cards are records copied with `with`. IsMe is true only for the card whose
            // EmployeeId equals the signed-in id; with nobody signed in, me is null and no card
            // matches.
            _all = snap.Technicians.Select(c => c with { IsMe = me == c.EmployeeId }).ToList();
            _ready = snap.Ready.Select(c => c with { IsMe = me == c.EmployeeId }).ToList();
            _working = snap.Working.Select(c => c with { IsMe = me == c.EmployeeId }).ToList();

            SummaryText = snap.SummaryText;
            NextUpName = snap.NextUpName;
            RuleLabel = snap.RuleLabel;
            AvailableCount = snap.AvailableCount;
            WorkingCount = snap.WorkingCount;
            // The clock shows when the snapshot was generated, in the current culture's short time
            // pattern, not the moment of display.
            ClockText = snap.GeneratedAt.ToString("t");

            // Re-running the filter keeps an active search applied to the fresh lists.
            ApplyFilter();
        }
        finally
        {
            // Clearing the flag in finally keeps later refreshes possible even when
            // GetLiveFloorAsync throws.
            _isRefreshing = false;
        }
    }

    public void ShowNotice(string message)
    {
        ArrivalNotice = message;
        // An empty or whitespace message hides the notice without clearing its text.
        HasArrivalNotice = !string.IsNullOrWhiteSpace(message);
    }

    public void StartLiveUpdates()
    {
        // The timer is created once and reused across start/stop cycles.
        _timer ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(8)
        };
        // Removing before adding leaves exactly one handler however often this is called; removing
        // a handler that is not attached does nothing.
        _timer.Tick -= OnLiveTick;
        _timer.Tick += OnLiveTick;
        _timer.Start();
        // Refreshes at once so the board does not wait a full interval.
        _ = RefreshAsync();
    }

    public void StopLiveUpdates()
    {
        if (_timer == null)
            return;
        _timer.Stop();
        _timer.Tick -= OnLiveTick;
    }

    private void OnLiveTick(object? sender, EventArgs e) => _ = RefreshAsync();

    [RelayCommand]
    private void ClearSearch()
    {
        // If the query is already empty the setter raises no change, so the explicit ApplyFilter
        // still resets the board.
        SearchQuery = string.Empty;
        IsSearching = false;
        FindMessage = null;
        ApplyFilter();
    }

    [RelayCommand]
    private void OpenFindPanel()
    {
        ShowFindPanel = true;
        IsCapsLock = false;
        IsShiftActive = false;
        UpdateFindMessage();
    }

    [RelayCommand]
    private void CloseFindPanel()
    {
        ShowFindPanel = false;
        IsCapsLock = false;
        IsShiftActive = false;
    }

    [RelayCommand]
    private void ToggleShift()
    {
        // Shift and Caps exclude each other: turning one on turns the other off.
        IsShiftActive = !IsShiftActive;
        if (IsShiftActive)
            IsCapsLock = false;
    }

    [RelayCommand]
    private void ToggleCaps()
    {
        IsCapsLock = !IsCapsLock;
        if (IsCapsLock)
            IsShiftActive = false;
    }

    [RelayCommand]
    private void PressKey(string key)
    {
        if (string.IsNullOrEmpty(key))
            return;

        // "SPACE" is the only named key; any other multi-character or non-letter key is appended
        // as given.
        if (key == "SPACE")
        {
            SearchQuery += " ";
            return;
        }

        // Example: with query "anna", an unshifted "B" becomes "b"; with "anna " it becomes "B".
        // Shift is one-shot and clears after a single letter unless Caps is on.
        if (key.Length == 1 && char.IsLetter(key[0]))
        {
            if (IsCapsLock || IsShiftActive)
            {
                key = key.ToUpperInvariant();
                if (IsShiftActive && !IsCapsLock)
                    IsShiftActive = false;
            }
            else
            {
                key = ShouldCapitalize(SearchQuery) ? key.ToUpperInvariant() : key.ToLowerInvariant();
            }
        }

        SearchQuery += key;
    }

    private static bool ShouldCapitalize(string text)
    {
        // True at the start or after whitespace, e.g. "" or "mai " but not "mai"; the length test
        // runs first, so text[^1] never reads an empty string.
        return text.Length == 0 || char.IsWhiteSpace(text[^1]);
    }

    [RelayCommand]
    private void Backspace()
    {
        if (SearchQuery.Length == 0)
            return;
        // Drops the last character; the setter then re-filters.
        SearchQuery = SearchQuery[..^1];
    }

    [RelayCommand]
    private void ClearName()
    {
        // Filtering relies on OnSearchQueryChanged here, so nothing re-filters when the query was
        // already empty.
        SearchQuery = string.Empty;
        FindMessage = null;
        IsCapsLock = false;
        IsShiftActive = false;
    }

    [RelayCommand]
    private void ApplyFind()
    {
        // An empty query only shows a hint and leaves the panel open.
        var q = SearchQuery?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(q))
        {
            FindMessage = _loc.T("FindTechnicianHint");
            return;
        }

        // The match check uses _all, while the board itself filters _ready and _working.
        var matches = Matches(q, _all).ToList();
        if (matches.Count == 0)
        {
            FindMessage = _loc.T("FindNoMatch");
            return;
        }

        // The panel closes only when something matched; otherwise it stays open with the no-match
        // message.
        IsSearching = true;
        ShowFindPanel = false;
        FindMessage = null;
        ApplyFilter();
    }

    [RelayCommand]
    private async Task SelectCardAsync(TechnicianFloorCard? card)
    {
        if (card == null)
            return;

        // The employee is reloaded so that a missing or inactive record is silently ignored
        // instead of opening the login.
        var employee = await _employees.GetByIdAsync(card.EmployeeId);
        if (employee == null || !employee.IsActive)
            return;

        var loginVm = _services.GetRequiredService<LoginViewModel>();
        loginVm.PrepareForEmployee(employee);
        _navigation.NavigateTo(loginVm);
    }

    private void ApplyFilter()
    {
        var q = SearchQuery?.Trim() ?? string.Empty;
        var hasQuery = !string.IsNullOrEmpty(q);

        var matchedReady = Matches(q, _ready).ToList();
        var matchedWorking = Matches(q, _working).ToList();

        // Example: 11 ready matches with no query show 8 and hide 3, giving an overflow note of 3;
        // with a query all 11 show and nothing is hidden.
        var displayReady = hasQuery ? matchedReady : matchedReady.Take(MaxReadyVisible).ToList();
        var displayWorking = hasQuery ? matchedWorking : matchedWorking.Take(MaxWorkingVisible).ToList();

        int hiddenReady = Math.Max(0, matchedReady.Count - displayReady.Count);
        int hiddenWorking = Math.Max(0, matchedWorking.Count - displayWorking.Count);

        ReadyTechnicians = new ObservableCollection<TechnicianFloorCard>(displayReady);
        WorkingTechnicians = new ObservableCollection<TechnicianFloorCard>(displayWorking);
        HasReady = displayReady.Count > 0;
        HasWorking = displayWorking.Count > 0;
        // Titles count every match, not just the visible cards.
        ReadyTitle = matchedReady.Count == 0 ? _loc.T("ReadyToServe") : _loc.T("ReadyCount", matchedReady.Count);
        WorkingTitle = matchedWorking.Count == 0 ? _loc.T("InService") : _loc.T("WorkingCount", matchedWorking.Count);

        HasReadyOverflow = hiddenReady > 0;
        HasWorkingOverflow = hiddenWorking > 0;
        ReadyOverflowText = hiddenReady > 0 ? _loc.T("MoreHidden", hiddenReady) : string.Empty;
        WorkingOverflowText = hiddenWorking > 0 ? _loc.T("MoreHidden", hiddenWorking) : string.Empty;

        // Arguments are matched total, ready-plus-working total, then the trimmed query.
        ResultCountText = hasQuery
            ? _loc.T("FindResultCount", matchedReady.Count + matchedWorking.Count, _ready.Count + _working.Count, q)
            : string.Empty;
        IsSearching = hasQuery;

        // An empty ready list gives count 0, which LayoutFor maps to 1×1.
        var (rc, rr) = LayoutFor(displayReady.Count);
        ReadyColumns = rc;
        ReadyRows = rr;
        // The working grid is sized for at least one cell even when nobody is working.
        var (wc, wr) = LayoutFor(Math.Max(displayWorking.Count, 1));
        WorkingColumns = wc;
        WorkingRows = wr;
    }

    private void UpdateFindMessage()
    {
        if (!ShowFindPanel)
            return;

        var q = SearchQuery?.Trim() ?? string.Empty;
        if (q.Length == 0)
        {
            FindMessage = null;
            return;
        }

        // The panel message counts against _all, so its total can differ from ResultCountText,
        // which totals ready plus working.
        var count = Matches(q, _all).Count();
        FindMessage = count == 0
            ? _loc.T("FindNoMatch")
            : _loc.T("FindResultCount", count, _all.Count, q);
    }

    private static IEnumerable<TechnicianFloorCard> Matches(string q, IEnumerable<TechnicianFloorCard> source)
    {
        // An empty query returns the source unfiltered.
        if (string.IsNullOrEmpty(q))
            return source;
        // Case-insensitive substring match on name or position, e.g. "nail" matches a position of
        // "Nail Tech".
        return source.Where(c =>
            c.FullName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            c.Position.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Fixed shapes up to 12 cards, e.g. 3 → 2×2, 7 → 4×2, 9 → 3×3. Beyond 12 it uses 4 columns
    /// with rows rounded up: 13 → 4×4, 17 → 4×5.
    /// </summary>
    private static (int cols, int rows) LayoutFor(int count)
    {
        if (count <= 1)
            return (1, 1);
        if (count == 2)
            return (2, 1);
        if (count <= 4)
            return (2, 2);
        if (count <= 6)
            return (3, 2);
        if (count <= 8)
            return (4, 2);
        if (count <= 9)
            return (3, 3);
        if (count <= 12)
            return (4, 3);

        int cols = 4;
        int rows = (int)Math.Ceiling(count / (double)cols);
        return (cols, Math.Max(1, rows));
    }
}
