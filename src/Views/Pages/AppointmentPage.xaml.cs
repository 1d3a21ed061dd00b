/*
 * Shows or hides the agenda tools panel to follow the view model's IsAgendaToolsVisible flag. It
 * animates the host's MaxHeight and Opacity toward a height measured from the content. It also
 * chooses which on-screen keypad appears for each focused text box. The panel snaps into place
 * without animation on load and whenever the data context changes. Later flag changes animate.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using SalonManagement.ViewModels;
using SalonManagement.Views.Controls;

namespace SalonManagement.Views.Pages
{
    public partial class AppointmentPage : UserControl
    {
        /// <summary>
        /// Lower bound on the open height, e.g. content measuring 40 opens at 72.
        /// </summary>
        private const double ToolsMinOpenHeight = 72;

        /// <summary>
        /// Kept so the PropertyChanged handler can be detached when the data context is replaced.
        /// </summary>
        private AppointmentViewModel? _vm;

        public AppointmentPage()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // Applies the state once layout sizes exist, without animating.
            Loaded += (_, _) => SyncToolsPanel(animate: false);
            // handledEventsToo lets the keypad logic see focus changes that child controls have
            // already marked handled.
            AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), handledEventsToo: true);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_vm != null)
            {
                // Detaching first stops a previous view model from driving this page.
                _vm.PropertyChanged -= OnViewModelChanged;
            }

            _vm = e.NewValue as AppointmentViewModel;
            if (_vm != null)
            {
                _vm.PropertyChanged += OnViewModelChanged;
            }

            SyncToolsPanel(animate: false);
        }

        private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null property name means all properties changed, so it also triggers a sync.
            if (e.PropertyName is nameof(AppointmentViewModel.IsAgendaToolsVisible) or null)
            {
                SyncToolsPanel(animate: true);
            }
        }

        /// <summary>Icerigin dogal yuksekligini, animasyondan bagimsiz olcer.</summary>
        private double MeasureToolsHeight()
        {
            if (AgendaToolsContent == null)
            {
                return ToolsMinOpenHeight;
            }

            // Width fallback chain: with host width 0 and page width 0, content is measured at
            // 900.
            var width = AgendaToolsHost.ActualWidth;
            if (width <= 1)
            {
                width = ActualWidth > 1 ? ActualWidth : 900;
            }

            var saved = AgendaToolsHost.MaxHeight;
            // The running animation is cleared and the cap lifted so measurement reflects the full
            // content. The saved cap is then restored, so the visible state does not change.
            AgendaToolsHost.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            AgendaToolsHost.MaxHeight = double.PositiveInfinity;
            AgendaToolsContent.InvalidateMeasure();
            AgendaToolsContent.Measure(new Size(width, double.PositiveInfinity));
            // Rounds up and clamps, e.g. 130.4 becomes 131.
            var desired = Math.Max(ToolsMinOpenHeight, Math.Ceiling(AgendaToolsContent.DesiredSize.Height));
            AgendaToolsHost.MaxHeight = saved;
            return desired;
        }

        private void SyncToolsPanel(bool animate)
        {
            // Does nothing until both the named host element and a view model are present.
            if (AgendaToolsHost == null || _vm == null)
            {
                return;
            }

            var open = _vm.IsAgendaToolsVisible;
            var targetHeight = open ? MeasureToolsHeight() : 0d;
            var targetOpacity = open ? 1d : 0d;

            if (!animate)
            {
                // Animations are removed so that their held values cannot override the new local
                // values.
                AgendaToolsHost.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                AgendaToolsHost.BeginAnimation(UIElement.OpacityProperty, null);
                AgendaToolsHost.MaxHeight = targetHeight;
                AgendaToolsHost.Opacity = targetOpacity;
                AgendaToolsHost.IsHitTestVisible = open;
                return;
            }

            // If there is no finite cap yet, such as WPF's default of infinity, the animation
            // starts from the current rendered height.
            var from = double.IsInfinity(AgendaToolsHost.MaxHeight) || double.IsNaN(AgendaToolsHost.MaxHeight)
                ? AgendaToolsHost.ActualHeight
                : AgendaToolsHost.MaxHeight;

            var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };

            var heightAnim = new DoubleAnimation(from, targetHeight, TimeSpan.FromMilliseconds(240))
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            };
            var fadeAnim = new DoubleAnimation(AgendaToolsHost.Opacity, targetOpacity, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            };

            // Final local values are set before the animations start. With FillBehavior.Stop, each
            // property falls back to these values when its animation ends. Hit testing switches at
            // once rather than after the fade.
            AgendaToolsHost.IsHitTestVisible = open;
            AgendaToolsHost.MaxHeight = targetHeight;
            AgendaToolsHost.Opacity = targetOpacity;
            AgendaToolsHost.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
            AgendaToolsHost.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
        }

        private void OnAnyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Text boxes accepted by the name keyboard get that pad, and the number pad closes.
            if (e.NewFocus is TextBox tb && KioskNameKeyboard.Supports(tb))
            {
                NumberKeyboard.HidePad();
                NameKeyboard.ShowFor(tb);
                return;
            }

            // Text boxes accepted by the time keyboard get the number pad, opened with false as
            // its second argument.
            if (e.NewFocus is TextBox tnum && KioskTimeKeyboard.Supports(tnum))
            {
                NameKeyboard.HidePad();
                NumberKeyboard.ShowFor(tnum, false);
                return;
            }

            // Focus moving onto a pad's own elements leaves both pads as they are.
            if (e.NewFocus is DependencyObject dobj &&
                (NameKeyboard.Contains(dobj) || NumberKeyboard.Contains(dobj)))
            {
                return;
            }

            NameKeyboard.HidePad();
            NumberKeyboard.HidePad();
        }
    }
}
