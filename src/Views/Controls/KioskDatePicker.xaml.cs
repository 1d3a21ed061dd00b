/*
 * A calendar drop-down control keeps a date in SelectedDate, which binds two-way by default. It
 * shows that date as a 42-cell grid of KioskCalendarDay entries in a popup. When SelectedDate
 * changes, the visible month moves to that date's month and Rebuild refills Days, then raises
 * change notices for the label and the month title. The previous and next buttons only shift the
 * visible month and rebuild. Picking a day or today writes SelectedDate and closes the popup.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SalonManagement.Views.Controls;

public partial class KioskDatePicker : UserControl, INotifyPropertyChanged
{
    public static readonly DependencyProperty SelectedDateProperty = DependencyProperty.Register(
        nameof(SelectedDate), typeof(DateTime?), typeof(KioskDatePicker),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedDateChanged));

    private DateTime _visibleMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public KioskDatePicker()
    {
        InitializeComponent();
        Days = new ObservableCollection<KioskCalendarDay>();
        // This date is a Sunday, so the seven names come out in the current culture's short form
        // and start on Sunday, matching the Sunday-first grid that Rebuild lays out.
        var sunday = new DateTime(2024, 1, 7);
        Weekdays = Enumerable.Range(0, 7).Select(i => sunday.AddDays(i).ToString("ddd")).ToArray();
        CalendarCard.DataContext = this;
        Rebuild();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<string> Weekdays { get; }
    public DateTime? SelectedDate { get => (DateTime?)GetValue(SelectedDateProperty); set => SetValue(SelectedDateProperty, value); }
    public string DateLabel => SelectedDate?.ToString("MMM d, yyyy") ?? "Select date";
    public string MonthTitle => _visibleMonth.ToString("MMMM yyyy");
    public ObservableCollection<KioskCalendarDay> Days { get; }

    private static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is KioskDatePicker picker)
        {
            if (e.NewValue is DateTime date) picker._visibleMonth = new DateTime(date.Year, date.Month, 1);
            picker.Rebuild();
        }
    }

    private void OpenCalendar(object sender, RoutedEventArgs e)
    {
        // Brings the view back to the selected month in case the user moved to other months before
        // the popup last closed.
        if (SelectedDate is { } d) _visibleMonth = new DateTime(d.Year, d.Month, 1);
        Rebuild();
        CalendarCard.DataContext = this;
        CalendarPopup.IsOpen = true;
    }

    private void PrevMonth(object sender, RoutedEventArgs e) { _visibleMonth = _visibleMonth.AddMonths(-1); Rebuild(); }
    private void NextMonth(object sender, RoutedEventArgs e) { _visibleMonth = _visibleMonth.AddMonths(1); Rebuild(); }
    private void PickToday(object sender, RoutedEventArgs e) => Choose(DateTime.Today);

    private void PickDay(object sender, RoutedEventArgs e)
    {
        // Day buttons carry their date in Tag; any other sender is ignored.
        if (sender is Button { Tag: DateTime date }) Choose(date);
    }

    private void Choose(DateTime date)
    {
        // The time is dropped, and the property callback moves the view to the new month and
        // rebuilds the grid.
        SelectedDate = date.Date;
        CalendarPopup.IsOpen = false;
    }

    private void Rebuild()
    {
        var selected = SelectedDate?.Date;
        var first = _visibleMonth;
        // Steps back to the Sunday on or before the first of the month; if the first is a
        // Wednesday (DayOfWeek 3), the grid starts three days earlier.
        var start = first.AddDays(-(int)first.DayOfWeek);
        Days.Clear();
        // Six weeks always covers the month: a 31-day month that starts on a Saturday needs 6 + 31
        // = 37 cells.
        for (var i = 0; i < 42; i++)
        {
            var date = start.AddDays(i);
            // Comparing against a date-only value means a selection that carries a time still
            // matches, and a null selection matches no cell.
            Days.Add(new KioskCalendarDay { Date = date, DayNumber = date.Day, IsInMonth = date.Month == first.Month, IsToday = date == DateTime.Today, IsSelected = selected == date });
        }
        DateText.Text = DateLabel;
        Raise(nameof(DateLabel));
        Raise(nameof(MonthTitle));
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class KioskCalendarDay
{
    public DateTime Date { get; init; }
    public int DayNumber { get; init; }
    public bool IsInMonth { get; init; }
    public bool IsToday { get; init; }
    public bool IsSelected { get; init; }
}
