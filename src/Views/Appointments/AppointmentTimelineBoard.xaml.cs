/*
 * Draws a one-day appointment board as a WPF user control, with a row per technician lane laid out
 * against a time axis, plus live panels for KPIs, walk-in availability, an hourly heat strip and
 * client flow. Any change to the view model, a filter, the page or the control's size ends up in
 * Rebuild. Rebuild filters and converts the view model's lanes through
 * AppointmentTimelinePresenter, takes one page of them and hands that page to DrawTimeline, which
 * builds the header and body grids in code. RefreshLivePanels refills the bound collections and
 * the heat grid, and a 20-second timer re-runs it and redraws the now line. The filter fields,
 * page index and measured widths are shared state that every redraw reads.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SalonManagement.Models;
using SalonManagement.Services;
using SalonManagement.ViewModels;

namespace SalonManagement.Views.Appointments
{
    public partial class AppointmentTimelineBoard : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Collapses the day header when true. Changes are pushed to the UI through the
        /// OnCompactModeChanged callback rather than by bindings.
        /// </summary>
        public bool CompactMode
        {
            // Reads the dependency property, so values set by a style, binding or XAML are
            // returned here, not only values set through this setter.
            get { return (bool)GetValue(CompactModeProperty); }
            set { SetValue(CompactModeProperty, value); }
        }
        /// <summary>
        /// Registered with a default of false, so the day header is visible until a host sets the
        /// property.
        /// </summary>
        public static readonly DependencyProperty CompactModeProperty =
            DependencyProperty.Register(
                nameof(CompactMode), typeof(bool), typeof(AppointmentTimelineBoard),
                new PropertyMetadata(false, OnCompactModeChanged));
        /// <summary>
        /// Smallest height given to the tools panel when it opens, even if its content measures
        /// shorter.
        /// </summary>
        private const double BoardToolsMinOpenHeight = 160;
        /// <summary>
        /// Drives the periodic refresh of the live panels and the now line. It runs only between
        /// Loaded and Unloaded.
        /// </summary>
        private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// The view model currently subscribed to. Hook is the only place that changes it, so the
        /// PropertyChanged subscription always follows it.
        /// </summary>
        private AppointmentViewModel? _vm;
        /// <summary>
        /// Re-entrancy flag for Rebuild. A rebuild that is started while another is in progress is
        /// dropped, not queued.
        /// </summary>
        private bool _rebuilding;
        /// <summary>
        /// Selected status chip value. "All" means no status filtering, and it is compared
        /// case-insensitively when chips are marked on.
        /// </summary>
        private string _statusFilter = "All";
        /// <summary>
        /// Selected service chip value, with the same "All" convention as the status filter.
        /// </summary>
        private string _serviceFilter = "All";
        /// <summary>
        /// When set, lanes with no availability are removed after visualization in Rebuild.
        /// </summary>
        private bool _availableOnly;
        /// <summary>
        /// Zero-based index of the technician page. Rebuild replaces it with the index that PageOf
        /// reports back.
        /// </summary>
        private int _techPage;
        /// <summary>
        /// Lanes per page. The starting value is overwritten by CurrentPageSize on the first
        /// rebuild and on size changes.
        /// </summary>
        private int _pageSize = 6;
        /// <summary>
        /// Pixel width of one time slot. DrawTimeline recomputes it, and BlockLeft, BlockWidth,
        /// DrawNowLine and ScrollScheduleTo all read it, so they match only the last drawing.
        /// </summary>
        private double _slotWidth = 56;
        /// <summary>
        /// Total timeline width from open to close, used for the header canvas, the body column and
        /// each row canvas.
        /// </summary>
        private double _boardWidth = 800;
        /// <summary>
        /// Last measured host width. It starts at zero so the first size change is never treated as
        /// too small to matter.
        /// </summary>
        private double _hostWidth;

        /// <summary>
        /// Lane visuals for the page being shown, refilled on each rebuild.
        /// </summary>
        public ObservableCollection<BoardLaneVisual> AgendaLanes { get; } = new();
        /// <summary>
        /// KPI cards rebuilt by RefreshLivePanels on every rebuild and timer tick.
        /// </summary>
        public ObservableCollection<BoardKpiCard> OpsCards { get; } = new();
        public ObservableCollection<string> AvailableNow { get; } = new();
        public ObservableCollection<string> AvailableIn15 { get; } = new();
        public ObservableCollection<string> AvailableIn30 { get; } = new();
        public ObservableCollection<BoardBestWindow> BestWindows { get; } = new();
        public ObservableCollection<BoardHeatChip> HeatCells { get; } = new();
        public ObservableCollection<BoardHourRoster> HourRoster { get; } = new();
        public ObservableCollection<BoardFlowItem> WaitingClients { get; } = new();
        public ObservableCollection<BoardFlowItem> InServiceClients { get; } = new();
        public ObservableCollection<BoardFlowItem> NextClients { get; } = new();
        public ObservableCollection<BoardFilterChip> StatusChips { get; } = new();
        public ObservableCollection<BoardFilterChip> ServiceChips { get; } = new();

        /// <summary>
        /// Named elements only exist after InitializeComponent, so every later step in the
        /// constructor depends on it running first.
        /// </summary>
        public AppointmentTimelineBoard()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            DataContextChanged += OnDataContextChanged;
            // The tick refreshes only the live panels and the now line. Lanes and blocks are not
            // redrawn, so their colors stay as of the last Rebuild.
            _clock.Tick += (_, _) =>
            {
                RefreshLivePanels();
                DrawNowLine();
            };
            // With no view model yet, this builds only the "All" service chip plus the fixed
            // status chips.
            SeedFilters();
            ApplyCompactMode();
            // No view model is attached yet, so this forces the tools panel closed: zero height,
            // transparent and not hit-testable.
            SyncBoardToolsPanel(false);
        }

        /// <summary>
        /// Static because dependency property callbacks are registered once for the type. It
        /// forwards to the instance that changed.
        /// </summary>
        private static void OnCompactModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AppointmentTimelineBoard board)
                board.ApplyCompactMode();
        }

        /// <summary>
        /// Hides the day header (date/KPIs) in compact mode.
        /// </summary>
        private void ApplyCompactMode()
        {
            // Returns without effect while the DayChrome element is not available. The constructor
            // calls this method again after InitializeComponent.
            if (DayChrome == null) return;
            DayChrome.Visibility = CompactMode ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Hook rebuilds on its own when a view model is present. The extra Rebuild here also
        /// covers a missing view model, where it returns at its guard.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Hook(DataContext as AppointmentViewModel);
            SyncBoardToolsPanel(false);
            Rebuild();
            _clock.Start();
        }

        /// <summary>
        /// Stopping the timer and detaching from the view model keeps the view model's event from
        /// holding this control alive after it leaves the tree.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _clock.Stop();
            Hook(null);
        }

        /// <summary>
        /// A new DataContext that is not an AppointmentViewModel detaches the board. Hook(null)
        /// skips the rebuild, so the board keeps its last drawing.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) =>
            Hook(e.NewValue as AppointmentViewModel);

        /// <summary>
        /// Unsubscribes the previous view model before storing the new one, so one object never
        /// ends up with two handlers. Passing the same instance again just resubscribes it once.
        /// </summary>
        private void Hook(AppointmentViewModel? vm)
        {
            if (_vm != null)
                _vm.PropertyChanged -= OnViewModelChanged;
            _vm = vm;
            if (_vm != null)
            {
                _vm.PropertyChanged += OnViewModelChanged;
                // The panel is snapped to the new view model's visibility without animation before
                // the first rebuild reads layout sizes.
                SyncBoardToolsPanel(false);
                Rebuild();
            }
        }

        /// <summary>
        /// Tools-panel visibility is handled by animation alone and returns early. A Rebuild for it
        /// follows only when the height animation completes.
        /// </summary>
        private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppointmentViewModel.IsDayBoardToolsVisible))
            {
                SyncBoardToolsPanel(animate: true);
                return;
            }
            // A null PropertyName means every property may have changed, so it also triggers a
            // rebuild. Properties not listed here are ignored.
            if (e.PropertyName is nameof(AppointmentViewModel.DayLanes)
                or nameof(AppointmentViewModel.DayOpen)
                or nameof(AppointmentViewModel.DayClose)
                or nameof(AppointmentViewModel.IsDayClosed)
                or nameof(AppointmentViewModel.SelectedDate)
                or nameof(AppointmentViewModel.IsBusy)
                or nameof(AppointmentViewModel.EmployeesList)
                or null)
                Rebuild();
        }

        /// <summary>
        /// Returns the height the tools content wants at the current width, never less than
        /// BoardToolsMinOpenHeight. For example, a content desire of 143.2 rounds up to 144 and is
        /// then raised to 160.
        /// </summary>
        private double MeasureBoardToolsHeight()
        {
            if (BoardToolsContent == null)
                return BoardToolsMinOpenHeight;

            // Before the host is laid out its width is 0, so the control's own width is used
            // instead, and 1100 if that is unknown too.
            var width = BoardToolsHost.ActualWidth;
            if (width <= 1)
                width = ActualWidth > 1 ? ActualWidth : 1100;

            // Reads the current effective cap, including any running animation, so it can be put
            // back after measuring.
            var cap = BoardToolsHost.MaxHeight;
            // Removing the animation first is required, because a running MaxHeight animation
            // would override the unbounded value set next.
            BoardToolsHost.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            BoardToolsHost.MaxHeight = double.PositiveInfinity;
            BoardToolsContent.InvalidateMeasure();
            // Measuring with unbounded height yields the content's natural height at the chosen
            // width.
            BoardToolsContent.Measure(new Size(width, double.PositiveInfinity));
            var desired = Math.Ceiling(BoardToolsContent.DesiredSize.Height);
            var result = Math.Max(BoardToolsMinOpenHeight, desired);
            // Puts the earlier cap back as a plain local value, so measuring causes no visible
            // jump.
            BoardToolsHost.MaxHeight = cap;
            return result;
        }

        /// <summary>
        /// Opens or closes the tools panel to match the view model. Without animation the end state
        /// is applied at once. Otherwise height and opacity are animated from their current values.
        /// </summary>
        private void SyncBoardToolsPanel(bool animate)
        {
            if (BoardToolsHost == null)
                return;

            // A missing view model counts as closed.
            var open = _vm?.IsDayBoardToolsVisible == true;
            var targetHeight = open ? MeasureBoardToolsHeight() : 0;
            var targetOpacity = open ? 1.0 : 0.0;

            if (!animate)
            {
                // Clearing both animations is needed so the local values set next take effect,
                // since a held animation would override them.
                BoardToolsHost.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                BoardToolsHost.BeginAnimation(UIElement.OpacityProperty, null);
                BoardToolsHost.MaxHeight = targetHeight;
                BoardToolsHost.Opacity = targetOpacity;
                BoardToolsHost.IsHitTestVisible = open;
                return;
            }

            // An unset or unbounded MaxHeight cannot be a starting point for an animation, so the
            // rendered height is used instead.
            var fromHeight = double.IsInfinity(BoardToolsHost.MaxHeight) || double.IsNaN(BoardToolsHost.MaxHeight)
                ? BoardToolsHost.ActualHeight
                : BoardToolsHost.MaxHeight;
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };

            // FillBehavior.HoldEnd keeps the final height as the effective MaxHeight, which is why
            // later code reads MaxHeight to find the current size.
            var heightAnim = new DoubleAnimation(fromHeight, targetHeight, TimeSpan.FromMilliseconds(240))
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.HoldEnd
            };
            // Rebuilds at Loaded priority, after layout has caught up with the new panel height,
            // so page size and host width are measured on the final layout.
            heightAnim.Completed += (_, _) =>
                Dispatcher.BeginInvoke(new Action(Rebuild), DispatcherPriority.Loaded);

            // Animates from whatever opacity is current, so reversing mid-animation does not
            // flash.
            var opacityAnim = new DoubleAnimation(targetOpacity, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.HoldEnd
            };

            // Hit testing switches at the start, so a closing panel stops taking clicks right
            // away.
            BoardToolsHost.IsHitTestVisible = open;
            BoardToolsHost.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
            BoardToolsHost.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
        }

        /// <summary>
        /// Rebuilds only when the page size changes or the width moves by 12 px or more. For
        /// example, 1000 to 1008 px with the same page size is ignored, while 1000 to 1015 px
        /// triggers a rebuild.
        /// </summary>
        private void OnBoardSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var newPageSize = CurrentPageSize();
            var newWidth = HostWidth();
            if (newPageSize == _pageSize && Math.Abs(newWidth - _hostWidth) < 12)
                return;

            _pageSize = newPageSize;
            _hostWidth = newWidth;
            Rebuild();
        }

        /// <summary>
        /// Any text filter change goes back to page 0, so a narrower result is never shown on a
        /// page past its end.
        /// </summary>
        private void OnFilterChanged(object sender, RoutedEventArgs e)
        {
            _techPage = 0;
            Rebuild();
        }

        private void OnStatusChipClick(object sender, RoutedEventArgs e)
        {
            // The chip's Tag carries the filter value. A button without a string Tag is ignored.
            if (sender is Button { Tag: string status })
            {
                _statusFilter = status;
                _techPage = 0;
                Rebuild();
            }
        }

        private void OnServiceChipClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: string service })
            {
                _serviceFilter = service;
                _techPage = 0;
                Rebuild();
            }
        }

        /// <summary>
        /// Toggles the available-only filter. Each click flips it, and the chip colors are updated
        /// in RefreshFilterChips during the rebuild.
        /// </summary>
        private void OnAvailableChipClick(object sender, RoutedEventArgs e)
        {
            _availableOnly = !_availableOnly;
            _techPage = 0;
            Rebuild();
        }

        private void OnPrevTechPage(object sender, RoutedEventArgs e)
        {
            // Page 0 is the lower bound here. The upper bound is left to PageOf and to the
            // NextTechPage button state.
            if (_techPage <= 0) return;
            _techPage--;
            Rebuild();
        }

        private void OnNextTechPage(object sender, RoutedEventArgs e)
        {
            // No upper check is done here. Rebuild passes the index to PageOf and keeps whatever
            // index it reports back.
            _techPage++;
            Rebuild();
        }

        /// <summary>
        /// Scrolls the schedule so the given time sits at the left edge, using the same offset math
        /// as the drawing and the current slot width.
        /// </summary>
        private void ScrollScheduleTo(TimeSpan? time)
        {
            if (time == null || _vm == null || ScheduleScroll == null) return;
            ScheduleScroll.ScrollToHorizontalOffset(
                AppointmentTimelinePresenter.HorzOffset(time.Value, _vm.DayOpen, _slotWidth));
        }

        /// <summary>
        /// Resets every filter to its default and the page to 0, then rebuilds the chip collections
        /// so their on-states match.
        /// </summary>
        private void SeedFilters()
        {
            _statusFilter = "All";
            _serviceFilter = "All";
            _availableOnly = false;
            _techPage = 0;
            RefreshFilterChips();
        }

        /// <summary>
        /// Central redraw. It builds the filter, visualizes each matching lane, pages the result,
        /// refills AgendaLanes and then redraws the live panels and timeline. It does nothing
        /// without a view model or before the host grids exist.
        /// </summary>
        private void Rebuild()
        {
            if (_rebuilding || _vm == null || HeaderHost == null || BodyHost == null) return;
            // The try/finally makes sure the flag is cleared even if drawing throws. Otherwise
            // every later rebuild would be skipped.
            _rebuilding = true;
            try
            {
                // The skeleton overlay follows IsBusy. IsBusy changes trigger a rebuild, so it
                // updates when loading starts and ends.
                SkeletonHost.Visibility = _vm.IsBusy ? Visibility.Visible : Visibility.Collapsed;

                var filter = CurrentFilter();
                RefreshFilterChips();

                var source = new List<BoardLaneVisual>();
                foreach (var lane in _vm.DayLanes)
                {
                    // The technician filter is a case-insensitive substring match. For example,
                    // "li" keeps any lane whose name contains li, LI or Li.
                    if (!string.IsNullOrWhiteSpace(filter.Tech) && !lane.TechnicianName.Contains(filter.Tech, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Lanes without an employee id get a null employee instead of a lookup.
                    var employee = lane.EmployeeId == null
                        ? null
                        : _vm.EmployeesList.FirstOrDefault(e => e.Id == lane.EmployeeId);
                    // The reference time from Clock() decides how availability looks: live time
                    // for today, opening time for other dates.
                    var visual = AppointmentTimelinePresenter.Visualize(
                        lane, employee, _vm.DayOpen, _vm.DayClose, _vm.IsDayClosed, filter, Clock());
                    // The available-only filter runs after visualization, because HasAvailability
                    // is only known on the visual. Filtered lanes also drop out of the page count.
                    if (filter.AvailableOnly && !visual.HasAvailability) continue;
                    source.Add(visual);
                }

                // Page size is re-read before paging, so a height change since the last rebuild is
                // taken into account.
                _pageSize = CurrentPageSize();
                // _techPage is both input and out parameter, so the stored page becomes whatever
                // index PageOf used.
                var page = AppointmentTimelinePresenter.PageOf(source, _techPage, _pageSize, out _techPage, out var pageCount);
                UpdatePageChrome(source.Count, page.Count, pageCount);

                AgendaLanes.Clear();
                foreach (var lane in page)
                    AgendaLanes.Add(lane);

                // Live panels are refreshed here as well as on the timer, so filter and date
                // changes show at once.
                RefreshLivePanels();
                DrawTimeline(page);
            }
            finally
            {
                _rebuilding = false;
            }
        }

        /// <summary>
        /// Clears both grids and redraws them from scratch. Column 0 holds names and column 1 the
        /// timeline, in the header and for each lane row in the body.
        /// </summary>
        private void DrawTimeline(IReadOnlyList<BoardLaneVisual> lanes)
        {
            HeaderHost.Children.Clear();
            HeaderHost.ColumnDefinitions.Clear();
            HeaderHost.RowDefinitions.Clear();
            BodyHost.Children.Clear();
            BodyHost.ColumnDefinitions.Clear();
            BodyHost.RowDefinitions.Clear();

            // Width and slot size are recomputed on every draw. Later positioning, including the
            // now line and scrolling, uses these values.
            _hostWidth = HostWidth();
            _slotWidth = AppointmentTimelinePresenter.SlotWidthFor(_hostWidth, _vm!.DayOpen, _vm.DayClose);
            _boardWidth = AppointmentTimelinePresenter.BoardWidth(_vm.DayOpen, _vm.DayClose, _slotWidth);
            var ticks = AppointmentTimelinePresenter.Ticks(_vm.DayOpen, _vm.DayClose);

            HeaderHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(AppointmentTimelinePresenter.NameGutter) });
            HeaderHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_boardWidth) });
            BodyHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(AppointmentTimelinePresenter.NameGutter) });
            BodyHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_boardWidth) });

            var headerCanvas = new Canvas
            {
                Width = _boardWidth,
                Height = AppointmentTimelinePresenter.TimeHeaderHeight,
                Background = ColorBrush(243, 250, 247, 255)
            };
            // Each tick gets a 1 px divider and a centered label at the same left offset.
            foreach (var tick in ticks)
            {
                var left = AppointmentTimelinePresenter.HorzOffset(tick.Time, _vm.DayOpen, _slotWidth);
                headerCanvas.Children.Add(new Rectangle
                {
                    Width = 1,
                    Height = AppointmentTimelinePresenter.TimeHeaderHeight,
                    Fill = ColorBrush(216, 239, 234, 180)
                });
                // The divider was just added, so Children[^1] refers to it. Its left offset has to
                // be set after it is in the canvas.
                Canvas.SetLeft(headerCanvas.Children[^1], left);

                // Labels use the 12-hour "h:mm" format without a day period. For example, a 13:30
                // tick reads "1:30". The width is at least 40 px so narrow slots still fit the
                // text.
                var label = new TextBlock
                {
                    Text = DateTime.Today.Add(tick.Time).ToString("h:mm"),
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("Brush.Muted"),
                    FontFamily = (FontFamily)FindResource("Font.Body"),
                    Width = Math.Max(40, _slotWidth - 2),
                    TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(label, left);
                Canvas.SetTop(label, 12);
                headerCanvas.Children.Add(label);
            }

            var nameHeader = new Border
            {
                Height = AppointmentTimelinePresenter.TimeHeaderHeight,
                Padding = new Thickness(10, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = FindText("ApptTechnician", "Technician"),
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("Brush.Muted"),
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            HeaderHost.Children.Add(nameHeader);
            Grid.SetColumn(headerCanvas, 1);
            HeaderHost.Children.Add(headerCanvas);

            // Each lane gets a fixed-height row, with its name cell in column 0 and its timeline
            // in column 1 of the same row.
            for (var i = 0; i < lanes.Count; i++)
            {
                BodyHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(AppointmentTimelinePresenter.RowHeight) });
                var nameCell = BuildNameCell(lanes[i]);
                Grid.SetRow(nameCell, i);
                BodyHost.Children.Add(nameCell);

                var row = BuildRow(lanes[i], i);
                Grid.SetColumn(row, 1);
                Grid.SetRow(row, i);
                BodyHost.Children.Add(row);
            }
            // Drawn last, so the now line sits above the rows in z-order.
            DrawNowLine();
        }

        /// <summary>
        /// Builds the left-hand card for a lane: avatar initials, name, a status line and a
        /// count/utilization line.
        /// </summary>
        private Border BuildNameCell(BoardLaneVisual lane)
        {
            var avatar = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(20),
                Background = (Brush)FindResource("Brush.TealDeep"),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = lane.Initials,
                    Foreground = Brushes.White,
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var name = new TextBlock
            {
                Text = lane.TechnicianName,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Shows the busy-until text when it is present. Otherwise it shows the next-available
            // text.
            var status = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(lane.BusyUntilText) ? lane.NextAvailableText : lane.BusyUntilText,
                FontSize = 13,
                Foreground = (Brush)FindResource("Brush.Muted"),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var count = new TextBlock
            {
                Text = $"{lane.CountText}  ·  {lane.UtilizationText}",
                FontSize = 13,
                Foreground = (Brush)FindResource("Brush.Muted")
            };
            var textStack = new StackPanel();
            textStack.Children.Add(name);
            textStack.Children.Add(status);
            textStack.Children.Add(count);

            // The avatar is docked left, and the last child, the text stack, fills the remaining
            // width.
            var stack = new DockPanel();
            DockPanel.SetDock(avatar, Dock.Left);
            stack.Children.Add(avatar);
            stack.Children.Add(textStack);

            return new Border
            {
                Background = ColorBrush(245, 250, 248, 255),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 4, 8, 4),
                Child = stack
            };
        }

        /// <summary>
        /// Builds one lane's canvas with tick dividers and a button per block. Free blocks become
        /// booking slots and others become appointment cards.
        /// </summary>
        private FrameworkElement BuildRow(BoardLaneVisual lane, int index)
        {
            // Rows alternate background by index parity: even rows get the lighter shade.
            var canvas = new Canvas
            {
                Width = _boardWidth,
                Height = AppointmentTimelinePresenter.RowHeight,
                Background = index % 2 == 0
                    ? ColorBrush(248, 252, 251, 255)
                    : ColorBrush(243, 250, 247, 255)
            };
            // Ticks are fetched again for each row, recomputing the same list DrawTimeline used
            // for the header.
            foreach (var tick in AppointmentTimelinePresenter.Ticks(_vm!.DayOpen, _vm.DayClose))
            {
                canvas.Children.Add(new Rectangle
                {
                    Width = 1,
                    Height = AppointmentTimelinePresenter.RowHeight,
                    Fill = ColorBrush(216, 239, 234, 160)
                });
                Canvas.SetLeft(canvas.Children[^1], AppointmentTimelinePresenter.HorzOffset(tick.Time, _vm.DayOpen, _slotWidth));
            }
            foreach (var block in lane.Blocks)
            {
                if (block.IsFree)
                    canvas.Children.Add(FreeSlot(block));
                else
                    canvas.Children.Add(AppointmentCard(block));
            }
            // Clipping to the rounded border keeps blocks that run past the board width from
            // drawing outside the row.
            return new Border
            {
                Margin = new Thickness(0, 4, 0, 4),
                CornerRadius = new CornerRadius(14),
                ClipToBounds = true,
                Child = canvas
            };
        }

        /// <summary>
        /// A free block becomes a button bound to OpenCreateCommand. Its label shrinks to "+" below
        /// 110 px, and otherwise reads Book or Available depending on whether the user can manage
        /// appointments.
        /// </summary>
        private Button FreeSlot(BoardBlock block)
        {
            var width = BlockWidth(block);
            var label = width < 110
                ? "+"
                : _vm?.CanManageAppointments == true
                    ? "+  " + FindText("ApptBookPlus", "Book")
                    : FindText("ApptAvailable", "Available");
            // Width never drops below 24 px so very short gaps stay clickable. No CommandParameter
            // is passed, so the slot's time is not handed to the command.
            var button = new Button
            {
                Width = Math.Max(24, width),
                Height = 80,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Command = _vm?.OpenCreateCommand,
                Content = new TextBlock
                {
                    Text = label,
                    FontSize = 15,
                    Foreground = (Brush)FindResource("Brush.TealMid"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                },
                Template = FreeSlotTemplate()
            };
            Canvas.SetTop(button, 4);
            Canvas.SetLeft(button, BlockLeft(block));
            return button;
        }

        /// <summary>
        /// An appointment block becomes a button that passes the appointment to OpenEditCommand.
        /// Text detail grows with width.
        /// </summary>
        private Button AppointmentCard(BoardBlock block)
        {
            var width = BlockWidth(block);
            var fill = new Border
            {
                Width = 4,
                Background = new SolidColorBrush(block.Accent),
                CornerRadius = new CornerRadius(4, 0, 0, 4)
            };
            var title = new TextBlock
            {
                Text = block.Title,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The status label is added only at 120 px or wider. Narrower cards show just the time
            // text.
            var subtitle = new TextBlock
            {
                Text = width >= 120 ? block.TimeText + "  ·  " + block.StatusLabel : block.TimeText,
                FontSize = 13,
                Foreground = new SolidColorBrush(block.Accent),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var details = new StackPanel { Margin = new Thickness(8, 6, 8, 6), VerticalAlignment = VerticalAlignment.Center };
            details.Children.Add(title);
            // The extra subtitle line appears only at 160 px or wider, and only when there is text
            // for it.
            if (width >= 160 && !string.IsNullOrWhiteSpace(block.Subtitle))
                details.Children.Add(new TextBlock
                {
                    Text = block.Subtitle,
                    FontSize = 13,
                    Foreground = (Brush)FindResource("Brush.Muted"),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            details.Children.Add(subtitle);

            var card = new DockPanel();
            DockPanel.SetDock(fill, Dock.Left);
            card.Children.Add(fill);
            card.Children.Add(details);

            // Width never drops below 36 px, so a card stays wider than the 28 px minimum
            // BlockWidth returns.
            var button = new Button
            {
                Width = Math.Max(36, width),
                Height = 80,
                Cursor = Cursors.Hand,
                Background = Brushes.White,
                BorderThickness = new Thickness(0),
                Command = _vm?.OpenEditCommand,
                CommandParameter = block.Appointment,
                Content = card,
                Template = CardTemplate()
            };
            Canvas.SetTop(button, 4);
            Canvas.SetLeft(button, BlockLeft(block));
            return button;
        }

        /// <summary>
        /// Offset of the block's start plus a 2 px inset from the slot divider.
        /// </summary>
        private double BlockLeft(BoardBlock block) =>
            AppointmentTimelinePresenter.HorzOffset(block.Start, _vm!.DayOpen, _slotWidth) + 2;

        /// <summary>
        /// Converts the span to slots, scales by slot width and subtracts 4 px of gap, with a 28 px
        /// floor. For example, 45 minutes with a 30-minute step and 56 px slots gives 1.5 × 56 − 4
        /// = 80 px.
        /// </summary>
        private double BlockWidth(BoardBlock block) =>
            Math.Max(28, block.SpanMinutes / (double)AppointmentTimelinePresenter.StepMinutes * _slotWidth - 4);

        /// <summary>
        /// Removes any previous now line and badge, then redraws them when today is selected, the
        /// day is open and the current time is within opening hours.
        /// </summary>
        private void DrawNowLine()
        {
            // ToList takes a snapshot first, so removing elements does not change the collection
            // while it is being enumerated.
            foreach (var existing in BodyHost.Children.OfType<FrameworkElement>().Where(e => (string?)e.Tag == "now").ToList())
                BodyHost.Children.Remove(existing);
            foreach (var existing in HeaderHost.Children.OfType<FrameworkElement>().Where(e => (string?)e.Tag == "now").ToList())
                HeaderHost.Children.Remove(existing);

            if (_vm == null || !_vm.IsTodaySelected || _vm.IsDayClosed)
                return;

            // Uses the live clock directly. The method has already returned unless today is
            // selected, so Clock() would give the same time.
            var now = DateTime.Now.TimeOfDay;
            // The line is hidden both before opening and after closing.
            if (now < _vm.DayOpen || now > _vm.DayClose)
                return;

            var left = AppointmentTimelinePresenter.HorzOffset(now, _vm.DayOpen, _slotWidth);
            var line = new Border
            {
                Tag = "now",
                Width = 2,
                Background = new SolidColorBrush(Color.FromRgb(225, 29, 72)),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(left, 0, 0, 0),
                IsHitTestVisible = false
            };
            Grid.SetColumn(line, 1);
            // Spans every body row so the line crosses all lanes. At least one row is used, for
            // the case with no lanes.
            Grid.SetRowSpan(line, Math.Max(1, BodyHost.RowDefinitions.Count));
            BodyHost.Children.Add(line);

            // The badge is placed 18 px left of the line to roughly center it, clamped at 0 so it
            // stays inside the column near opening time. "t" is the culture's short time pattern.
            var badge = new Border
            {
                Tag = "now",
                Background = new SolidColorBrush(Color.FromRgb(225, 29, 72)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(Math.Max(0, left - 18), 0, 0, 0),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = DateTime.Now.ToString("t"),
                    Foreground = Brushes.White,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold
                }
            };
            Grid.SetColumn(badge, 1);
            HeaderHost.Children.Add(badge);
        }

        /// <summary>
        /// Builds one star-sized column per heat chip. Each column holds a clickable hour header
        /// and, below it, a button for each technician row booked in that slot. The columns sit in
        /// the single auto-height row.
        /// </summary>
        private void DrawHeatGrid(IReadOnlyList<BoardHeatChip> chips, IReadOnlyList<BoardHourRoster> roster)
        {
            if (HeatGrid == null)
                return;

            HeatGrid.Children.Clear();
            HeatGrid.ColumnDefinitions.Clear();
            HeatGrid.RowDefinitions.Clear();
            HeatGrid.ClipToBounds = false;
            HeatGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var ink = (Brush)FindResource("Brush.Ink");
            var muted = (Brush)FindResource("Brush.Muted");
            // The roster is completed with appointments missing from it, then keyed by time.
            // ToDictionary throws if two roster rows share a time.
            var rosterByTime = CompleteRoster(roster).ToDictionary(row => row.Time);
            // Background for the column whose roster row is marked as now.
            var currentBand = new SolidColorBrush(Color.FromRgb(0xD8, 0xEE, 0xE7));

            for (var i = 0; i < chips.Count; i++)
            {
                HeatGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var chip = chips[i];
                // A chip with no matching roster row still gets a header. Its roster row is null,
                // so it shows no technician buttons and no highlight.
                rosterByTime.TryGetValue(chip.Time, out var rosterRow);

                var column = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = rosterRow?.IsNow == true ? currentBand : Brushes.Transparent
                };

                var hour = new Button
                {
                    Tag = chip.Time,
                    ToolTip = chip.Tip,
                    Cursor = Cursors.Hand,
                    Template = HeatButtonTemplate(),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    Content = new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Children =
                        {
                            new System.Windows.Shapes.Ellipse
                            {
                                Width = 12,
                                Height = 12,
                                Fill = chip.Fill,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Margin = new Thickness(0, 0, 0, 2)
                            },
                            new TextBlock
                            {
                                Text = chip.Label,
                                FontSize = 14,
                                FontWeight = FontWeights.SemiBold,
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                TextAlignment = TextAlignment.Left,
                                TextWrapping = TextWrapping.Wrap,
                                Foreground = rosterRow?.IsNow == true ? ink : muted
                            }
                        }
                    }
                };
                // The header's Tag holds the chip time, which OnHeatCellClick reads to scroll the
                // schedule.
                hour.Click += OnHeatCellClick;
                column.Children.Add(hour);

                // A missing roster row is treated as an empty list of technicians.
                foreach (var techRow in rosterRow?.Techs ?? Array.Empty<BoardHourTechRow>())
                {
                    var techStack = new StackPanel { Margin = new Thickness(0, 2, 2, 0) };
                    // Customer and detail lines are added only when they have text, so the stack
                    // can be a single name line.
                    techStack.Children.Add(LeftText(techRow.TechnicianName, 14, FontWeights.SemiBold, ink));
                    if (!string.IsNullOrWhiteSpace(techRow.CustomerName))
                        techStack.Children.Add(LeftText(techRow.CustomerName, 13, FontWeights.Normal, ink));
                    if (!string.IsNullOrWhiteSpace(techRow.Detail))
                        techStack.Children.Add(LeftText(techRow.Detail, 12, FontWeights.Normal, muted));

                    var techButton = new Button
                    {
                        Content = techStack,
                        Padding = new Thickness(0),
                        Margin = new Thickness(0),
                        Cursor = Cursors.Hand,
                        ToolTip = $"{techRow.TechnicianName}  ·  {techRow.CustomerName}  ·  {techRow.Detail}",
                        Template = HeatButtonTemplate(),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        VerticalContentAlignment = VerticalAlignment.Top
                    };
                    // The chip is declared inside the loop body, so each handler scrolls to its
                    // own column's time.
                    techButton.Click += (_, _) => ScrollScheduleTo(chip.Time);
                    column.Children.Add(techButton);
                }

                Grid.SetColumn(column, i);
                Grid.SetRow(column, 0);
                HeatGrid.Children.Add(column);
            }
        }

        /// <summary>
        /// Adds appointments missing from the roster to the half-hour row that holds their start time.
        /// Appointments before the first row or after the last row (but before close) go to that edge row.
        /// </summary>
        private IReadOnlyList<BoardHourRoster> CompleteRoster(IReadOnlyList<BoardHourRoster> roster)
        {
            // Returns the roster unchanged when there is no view model or no rows, since there are
            // no buckets to add to.
            if (_vm == null || roster.Count == 0)
                return roster;

            // Each bucket starts as a copy of the row's existing technicians, so added entries
            // join them and never replace them.
            var buckets = roster.ToDictionary(
                row => row.Time,
                row => row.Techs.ToList());

            // Ids already in the roster, used to skip appointments listed there.
            var seen = new HashSet<int>(
                roster.SelectMany(row => row.Techs.Select(t => t.Source.Id)));

            var slots = roster.Select(row => row.Time).ToList();
            var dayClose = _vm.DayClose;

            foreach (var apt in _vm.AppointmentsToday)
            {
                // Cancelled appointments are never added.
                if (apt.Status == AppointmentStatus.Cancelled)
                    continue;
                // Only positive ids are deduplicated. Appointments with an id of zero or less are
                // always added, even if the same one appears twice.
                if (apt.Id > 0 && seen.Contains(apt.Id))
                    continue;

                // The appointment time is converted by AppointmentScheduleService.WallClock before
                // its time of day is compared with slot times.
                var aptTime = AppointmentScheduleService.WallClock(apt.AppointmentTime).TimeOfDay;
                TimeSpan? bucketKey = null;
                foreach (var slot in slots)
                {
                    // Each slot covers one step, cut off at closing time. For example, with a
                    // 30-minute step and an 18:15 close, the 18:00 slot ends at 18:15.
                    var slotEnd = slot.Add(TimeSpan.FromMinutes(AppointmentTimelinePresenter.StepMinutes));
                    if (slotEnd > dayClose)
                        slotEnd = dayClose;

                    // Start is inclusive and end exclusive, so a 9:30 appointment lands in the
                    // 9:30 slot, not the 9:00 one.
                    if (aptTime >= slot && aptTime < slotEnd)
                    {
                        bucketKey = slot;
                        break;
                    }
                }

                // Appointments before the first slot go to the first row. Appointments after the
                // last slot's window but before close go to the last row.
                if (bucketKey == null && aptTime < slots[0])
                    bucketKey = slots[0];
                else if (bucketKey == null && aptTime >= slots[^1] && aptTime < dayClose)
                    bucketKey = slots[^1];

                // Appointments with no bucket, such as those at or after closing, are dropped.
                if (bucketKey == null || !buckets.TryGetValue(bucketKey.Value, out var rows))
                    continue;

                rows.Add(new BoardHourTechRow(
                    apt,
                    TechNameOf(apt),
                    apt.CustomerName,
                    DetailOf(apt)));
                // Recording the id keeps a later duplicate of the same appointment from being
                // added twice.
                if (apt.Id > 0)
                    seen.Add(apt.Id);
            }

            // Rows keep their order. Booked is reset to the completed list's count, so it includes
            // the added appointments.
            return roster.Select(row =>
            {
                var techs = buckets[row.Time];
                return row with { Booked = techs.Count, Techs = techs };
            }).ToList();
        }

        /// <summary>
        /// Resolves a display name in this order: the appointment's employee, the employee list,
        /// the matching lane, and finally the localized "Unassigned".
        /// </summary>
        private string TechNameOf(Appointment apt)
        {
            if (!string.IsNullOrWhiteSpace(apt.Employee?.FullName))
                return apt.Employee.FullName;

            if (apt.EmployeeId is { } employeeId)
            {
                var name = _vm?.EmployeesList.FirstOrDefault(e => e.Id == employeeId)?.FullName;
                if (!string.IsNullOrWhiteSpace(name))
                    return name;

                var laneName = _vm?.DayLanes.FirstOrDefault(l =>
                    l.EmployeeId == employeeId)?.TechnicianName;
                if (!string.IsNullOrWhiteSpace(laneName))
                    return laneName;
            }

            return FindText("ApptUnassigned", "Unassigned");
        }

        /// <summary>
        /// Joins service summary, time window, phone and a no-show marker with middle dots. The
        /// time window is always included, while the other parts are added only when present.
        /// </summary>
        private static string DetailOf(Appointment apt)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(apt.ServiceSummary))
                parts.Add(apt.ServiceSummary);
            parts.Add(apt.TimeWindowText);
            if (!string.IsNullOrWhiteSpace(apt.CustomerPhone))
                parts.Add(apt.CustomerPhone);
            if (apt.Status == AppointmentStatus.NoShow)
                parts.Add("No Show");
            return string.Join("  ·  ", parts);
        }

        /// <summary>
        /// Left-aligned wrapping text block, used for each line of a technician entry in the heat
        /// grid.
        /// </summary>
        private static TextBlock LeftText(string text, double size, FontWeight weight, Brush brush) =>
            new()
            {
                Text = text,
                FontSize = size,
                FontWeight = weight,
                Foreground = brush,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

        private void OnHeatCellClick(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag is a TimeSpan are handled, which is how the hour headers are
            // tagged.
            if (_vm == null || sender is not Button { Tag: TimeSpan time })
                return;

            ScrollScheduleTo(time);
        }

        /// <summary>
        /// Reference time for availability colors: live on today, the selected date's opening time otherwise.
        /// </summary>
        private DateTime Clock()
        {
            // Without a view model the live clock is used.
            if (_vm == null) return DateTime.Now;
            if (!_vm.IsTodaySelected)
            {
                // Other dates use their opening time. For example, a selected date with a 9:00
                // opening gives that date at 9:00, so availability is shown as at opening.
                return _vm.SelectedDate.Date.Add(_vm.DayOpen);
            }
            return DateTime.Now;
        }

        /// <summary>
        /// Recomputes every live collection from the current lanes and reference time, then redraws
        /// the heat grid. It runs on each rebuild and every 20 seconds.
        /// </summary>
        private void RefreshLivePanels()
        {
            if (_vm == null) return;
            var now = Clock();

            var ops = AppointmentTimelinePresenter.Operations(_vm.DayLanes, _vm.DayOpen, _vm.DayClose, _vm.IsDayClosed, now);
            // Replace clears and refills the collection, so bound lists rebuild fully on each
            // refresh.
            Replace(OpsCards, new[]
            {
                new BoardKpiCard { Label = FindText("ApptOpsTotal", "Appointments"), Value = ops.Appointments.ToString() },
                new BoardKpiCard { Label = FindText("ApptOpsChecked", "Checked in"), Value = ops.CheckedIn.ToString() },
                new BoardKpiCard { Label = FindText("ApptOpsService", "Working"), Value = ops.InService.ToString() },
                new BoardKpiCard { Label = FindText("ApptOpsWaiting", "Waiting"), Value = ops.Waiting.ToString() },
                new BoardKpiCard { Label = FindText("ApptOpsOpen", "Open slots"), Value = ops.OpenSlots.ToString() },
                new BoardKpiCard { Label = FindText("ApptOpsCapacity", "Capacity"), Value = $"{ops.CapacityPercent}%" }
            });

            var walkIn = AppointmentTimelinePresenter.WalkIn(_vm.DayLanes, _vm.DayOpen, _vm.DayClose, _vm.IsDayClosed, now);
            // Empty availability lists show a single dash instead of an empty panel.
            Replace(AvailableNow, NamesOrDash(walkIn.AvailableNow));
            Replace(AvailableIn15, NamesOrDash(walkIn.AvailableIn15));
            Replace(AvailableIn30, NamesOrDash(walkIn.AvailableIn30));
            // With no best window, a placeholder entry with a dash is shown.
            Replace(BestWindows, walkIn.BestWindows.Count == 0
                ? new[] { new BoardBestWindow("—", 0) }
                : walkIn.BestWindows);

            // Heat chips reuse the header's "h:mm" label format and carry a tooltip with percent,
            // booked and open counts.
            var heatChips = AppointmentTimelinePresenter.HeatMap(_vm.DayLanes, _vm.DayOpen, _vm.DayClose, _vm.IsDayClosed)
                .Select(cell => new BoardHeatChip
                {
                    Time = cell.Time,
                    Label = DateTime.Today.Add(cell.Time).ToString("h:mm"),
                    Fill = new SolidColorBrush(cell.Tone),
                    Tip = $"{cell.Label}  ·  {cell.Percent}%  ·  {cell.Booked} booked  ·  {cell.Free} open"
                })
                .ToList();
            Replace(HeatCells, heatChips);

            // CountText is filled through a localized format. For example, 3 booked reads "3
            // booked" with the default text.
            var roster = AppointmentTimelinePresenter.HourRoster(
                    _vm.DayLanes,
                    _vm.DayOpen,
                    _vm.DayClose,
                    _vm.IsDayClosed,
                    now)
                .Select(row => row with
                {
                    CountText = string.Format(FindText("ApptHourBooked", "{0} booked"), row.Booked)
                })
                .ToList();
            // The roster list shows only rows with bookings, while the heat grid below gets every
            // row.
            Replace(HourRoster, roster.Where(row => row.Booked > 0));
            DrawHeatGrid(heatChips, roster);

            var flow = AppointmentTimelinePresenter.ClientFlow(_vm.DayLanes, now);
            Replace(WaitingClients, flow.Waiting);
            Replace(InServiceClients, flow.InService);
            Replace(NextClients, flow.Next);
        }

        /// <summary>
        /// Returns a single dash for an empty list so bound panels always have something to show.
        /// </summary>
        private static IReadOnlyList<string> NamesOrDash(IReadOnlyList<string> names) => names.Count == 0 ? new[] { "—" } : names;

        /// <summary>
        /// Clears the collection and re-adds every item, so bindings see a reset followed by one
        /// add per item.
        /// </summary>
        private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            target.Clear();
            foreach (var item in items) target.Add(item);
        }

        /// <summary>
        /// Snapshot of the current filter. Null text box contents become empty strings, which the
        /// technician check treats as no filter.
        /// </summary>
        private BoardFilter CurrentFilter() =>
            new()
            {
                Customer = CustomerFilter.Text ?? string.Empty,
                Tech = TechFilter.Text ?? string.Empty,
                Service = _serviceFilter,
                Status = _statusFilter,
                AvailableOnly = _availableOnly
            };

        /// <summary>
        /// Rebuilds both chip lists so exactly the selected value is marked on. Service chips come
        /// from the services present in the current lanes.
        /// </summary>
        private void RefreshFilterChips()
        {
            var allLabel = FindText("ApptFilterAll", "All");
            Replace(StatusChips, new[]
            {
                Chip(allLabel, "All", _statusFilter),
                Chip(FindText("ApptStatusScheduled", "Confirmed"), "Confirmed", _statusFilter),
                Chip(FindText("ApptOpsChecked", "Checked In"), "Checked In", _statusFilter),
                Chip(FindText("ApptOpsService", "In Service"), "In Service", _statusFilter),
                Chip(FindText("ApptStatusCompleted", "Completed"), "Completed", _statusFilter),
                Chip(FindText("ApptStatusNoShow", "No Show"), "No Show", _statusFilter)
            });

            // "All" always comes first among service chips. The rest are taken from the view
            // model's lanes only when one is attached.
            var services = new List<BoardFilterChip> { Chip(allLabel, "All", _serviceFilter) };
            if (_vm != null)
                foreach (var service in AppointmentTimelinePresenter.ServiceTypes(_vm.DayLanes))
                    services.Add(Chip(service, service, _serviceFilter));
            Replace(ServiceChips, services);

            // The available chip is styled directly instead of through a collection: filled when
            // active and light when off.
            if (AvailableChip != null)
            {
                AvailableChip.Background = _availableOnly
                    ? (Brush)FindResource("Brush.TealDeep")
                    : ColorBrush(232, 244, 241, 255);
                AvailableChip.Foreground = _availableOnly
                    ? Brushes.White
                    : (Brush)FindResource("Brush.Ink");
            }
        }

        /// <summary>
        /// IsOn compares case-insensitively, so a stored "all" still marks the "All" chip.
        /// </summary>
        private static BoardFilterChip Chip(string label, string value, string selected) =>
            new()
            {
                Label = label,
                Value = value,
                IsOn = string.Equals(value, selected, StringComparison.OrdinalIgnoreCase)
            };

        /// <summary>
        /// Technicians per page, taken from the board's actual height (620 until it has been laid out).
        /// </summary>
        private int CurrentPageSize() =>
            AppointmentTimelinePresenter.TechsPerPage(
                DesktopHost?.ActualHeight > 80 ? DesktopHost.ActualHeight : 620);

        /// <summary>
        /// Width available to the timeline: the board, else the schedule scroller, else the control itself.
        /// </summary>
        private double HostWidth() =>
            DesktopHost?.ActualWidth > 40 ? DesktopHost.ActualWidth
            : ScheduleScroll?.ActualWidth > 40 ? ScheduleScroll.ActualWidth
            : ActualWidth > 40 ? ActualWidth
            : 1100;

        /// <summary>
        /// Updates the paging buttons and labels. Next is disabled on the last page and whenever
        /// there are no lanes.
        /// </summary>
        private void UpdatePageChrome(int total, int onPage, int pageCount)
        {
            if (PrevTechPage != null) PrevTechPage.IsEnabled = _techPage > 0;
            if (NextTechPage != null) NextTechPage.IsEnabled = _techPage < pageCount - 1 && total > 0;

            // The range is 1-based. For example, 14 lanes with 6 per page on page index 2 holding
            // 2 lanes gives first 13 and last 14.
            var first = total == 0 ? 0 : _techPage * _pageSize + 1;
            var last = total == 0 ? 0 : first + onPage - 1;

            if (TechPageTitle != null)
                TechPageTitle.Text = string.Format(FindText("ApptTechPage", "Page {0} of {1}"), _techPage + 1, pageCount);
            if (TechPageRange != null)
                TechPageRange.Text = total == 0
                    ? FindText("ApptNoTechs", "No technicians on this day.")
                    : string.Format(FindText("ApptTechRange", "{0}–{1} of {2}"), first, last, total);
        }

        /// <summary>
        /// A bare template: transparent border, top-aligned stretched content. It removes the
        /// default button chrome for heat-grid entries.
        /// </summary>
        private static ControlTemplate HeatButtonTemplate()
        {
            var template = new ControlTemplate(typeof(Button));
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            root.SetValue(Border.PaddingProperty, new Thickness(0));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            content.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Left);
            root.AppendChild(content);
            template.VisualTree = root;
            return template;
        }

        /// <summary>
        /// Rounded, translucent teal box for free slots. The border is named Bd so the hover
        /// trigger can darken its background.
        /// </summary>
        private static ControlTemplate FreeSlotTemplate()
        {
            var template = new ControlTemplate(typeof(Button));
            var root = new FrameworkElementFactory(typeof(Border));
            root.Name = "Bd";
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            root.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(167, 210, 201)));
            root.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            root.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(40, 26, 107, 99)));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.AppendChild(content);
            template.VisualTree = root;

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(90, 26, 107, 99)), "Bd"));
            template.Triggers.Add(hover);
            return template;
        }

        /// <summary>
        /// White rounded card whose border, named Bd, turns teal on hover.
        /// </summary>
        private static ControlTemplate CardTemplate()
        {
            var template = new ControlTemplate(typeof(Button));
            var root = new FrameworkElementFactory(typeof(Border));
            root.Name = "Bd";
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(16));
            root.SetValue(Border.BackgroundProperty, Brushes.White);
            root.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(226, 236, 232)));
            root.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            root.AppendChild(content);
            template.VisualTree = root;

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(26, 107, 99)), "Bd"));
            template.Triggers.Add(hover);
            return template;
        }

        /// <summary>
        /// The parameters are red, green, blue, alpha, while Color.FromArgb takes alpha first,
        /// hence the reordering.
        /// </summary>
        private static SolidColorBrush ColorBrush(byte r, byte g, byte b, byte a) =>
            new(Color.FromArgb(a, r, g, b));

        /// <summary>
        /// Looks up the key with a "Loc." prefix in application resources. A missing, non-string or
        /// blank value falls back to the given text. For example, "ApptTechnician" is looked up as
        /// "Loc.ApptTechnician".
        /// </summary>
        private static string FindText(string key, string fallback)
        {
            if (Application.Current?.TryFindResource("Loc." + key) is string text &&
                !string.IsNullOrWhiteSpace(text))
                return text;
            return fallback;
        }

    }
}
