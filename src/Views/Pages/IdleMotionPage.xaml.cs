using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SalonManagement.ViewModels;

namespace SalonManagement.Views.Pages;

// Idle attractor screen. Tapping the attractor wakes the shell. The
// `IntentPicker` shows a Clock-in / Scan Ticket pair over four shortcut
// tiles and animates in whenever it becomes visible.
public partial class IdleMotionPage : UserControl
{
    public IdleMotionPage()
    {
        InitializeComponent();
        // The helper bails until the picker is actually visible, so the
        // animation always plays from the visible state.
        Loaded += (_, _) => PlayIntentIntro();
    }

    private void OnAttractClicked(object sender, MouseButtonEventArgs e)
    {
        // Wakes the shell only while the attractor is showing.
        if (DataContext is MainViewModel vm && vm.IsIdleAttract)
            vm.WakeCommand.Execute(null);
    }

    // Plays the intro each time the picker becomes visible.
    private void OnIntentPickerIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to visible replays. Hiding the picker leaves the held end values in
        // place.
        if (e.NewValue is bool visible && visible) PlayIntentIntro();
    }

    // The header fades in first. Clock in slides in from the left, Scan
    // Ticket from the right, then the four shortcut tiles (Activities,
    // Gift Cards, Appointments, Dashboard) slide up from below, staggered.
    private void PlayIntentIntro()
    {
        // Skip until the page is loaded and the picker itself is visible.
        if (!IsLoaded || IntentPicker.Visibility != Visibility.Visible) return;

        FadeIn(IntentHeader, TimeSpan.Zero, 0.35);
        // Delays step 0.10 s for the pair, then 0.06 s per tile. The last tile starts at 0.44 s
        // and ends at 0.94 s.
        SlideIn(BtnClockIn, -120, TimeSpan.FromSeconds(0.10));
        SlideIn(BtnScanTicket, 120, TimeSpan.FromSeconds(0.20));
        SlideUp(BtnActivities, 40, TimeSpan.FromSeconds(0.26));
        SlideUp(BtnGift, 40, TimeSpan.FromSeconds(0.32));
        SlideUp(BtnAppointments, 40, TimeSpan.FromSeconds(0.38));
        SlideUp(BtnDashboard, 40, TimeSpan.FromSeconds(0.44));
    }

    private static void FadeIn(UIElement element, TimeSpan delay, double seconds)
    {
        element.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromSeconds(seconds),
            BeginTime = delay,
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd,
        });
    }

    // Horizontal slide. Animates X on the element's own TranslateTransform
    // when it has one; otherwise only the fade plays.
    private static void SlideIn(UIElement element, double fromX, TimeSpan delay)
    {
        FadeIn(element, delay, 0.45);
        // The transform must be a TranslateTransform set on the element itself. A group or other
        // transform gets only the fade.
        if (element.RenderTransform is not System.Windows.Media.TranslateTransform t) return;
        t.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
            new System.Windows.Media.Animation.DoubleAnimation
            {
                From = fromX,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.55),
                BeginTime = delay,
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
                FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd,
            });
    }

    // Vertical slide from below. Mirrors SlideIn's TranslateTransform
    // path on Y.
    private static void SlideUp(UIElement element, double fromY, TimeSpan delay)
    {
        FadeIn(element, delay, 0.45);
        // Same rule as SlideIn: without its own TranslateTransform the element only fades.
        if (element.RenderTransform is not System.Windows.Media.TranslateTransform t) return;
        t.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation
            {
                From = fromY,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.5),
                BeginTime = delay,
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
                FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd,
            });
    }
}
