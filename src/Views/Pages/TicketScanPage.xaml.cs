/*
 * Keeps a docked number pad and keyboard input aimed at the scan box so codes can be typed or
 * scanned without first tapping the field. Focus and mouse handlers move the pad to whichever
 * supported text box is in use and otherwise send it back to ScanBox. Stray typed text goes into
 * the view model's ScanCode. Enter or the pad's Completed event runs ScanCommand.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SalonManagement.ViewModels;
using SalonManagement.Views.Controls;

namespace SalonManagement.Views.Pages;

public partial class TicketScanPage : UserControl
{
    public TicketScanPage()
    {
        InitializeComponent();
        // Registered with handledEventsToo so the pad still follows focus changes that a child
        // control has already marked handled.
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), true);
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseDownForPad),
            handledEventsToo: true);
    }

    private TicketScanViewModel? Vm => DataContext as TicketScanViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribed on every load, as OnUnloaded lets go; the removal first keeps it single.
        NumberKeyboard.Completed -= OnNumberPadDone;
        NumberKeyboard.Completed += OnNumberPadDone;
        // Queued rather than run inline, so focus and docking happen after the current Loaded
        // handling returns.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ScanBox.Focus();
            Keyboard.Focus(ScanBox);
            NumberKeyboard.ShowDocked(ScanBox);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        NumberKeyboard.Completed -= OnNumberPadDone;
        NumberKeyboard.HidePad();
        Vm?.Leave();
    }

    private void OnNumberPadDone(object? sender, EventArgs e) => SubmitScan();

    private void SubmitScan()
    {
        if (Vm == null || string.IsNullOrWhiteSpace(Vm.ScanCode)) return;
        if (Vm.ScanCommand.CanExecute(null)) Vm.ScanCommand.Execute(null);
    }

    private void OnAnyGotFocus(object? sender, KeyboardFocusChangedEventArgs e)
    {
        // A supported text box gets the pad. Focus moving into the pad itself leaves the target
        // unchanged. Any other focus docks the pad back to ScanBox.
        if (e.NewFocus is TextBox tb && KioskTimeKeyboard.Supports(tb))
        {
            NumberKeyboard.ShowDocked(tb);
            return;
        }

        if (e.NewFocus is DependencyObject focused && NumberKeyboard.Contains(focused))
            return;

        // Skipped while the page is not loaded, so the pad is not redocked while the page is
        // leaving the tree.
        if (IsLoaded)
            NumberKeyboard.ShowDocked(ScanBox);
    }

    private void OnPreviewMouseDownForPad(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject d) return;
        var tb = FindAncestorTextBox(d);
        if (tb == null || !KioskTimeKeyboard.Supports(tb)) return;
        // Focusing the box raises OnAnyGotFocus, which docks the pad to it.
        if (!tb.IsKeyboardFocusWithin)
            tb.Focus();
    }

    private static TextBox? FindAncestorTextBox(DependencyObject? node)
    {
        while (node != null)
        {
            if (node is TextBox tb)
                return tb;
            node = GetVisualOrLogicalParent(node);
        }

        return null;
    }

    /// <summary>
    /// VisualTreeHelper accepts only Visual or Visual3D, so content elements climb through their
    /// logical parent instead.
    /// </summary>
    private static DependencyObject? GetVisualOrLogicalParent(DependencyObject node)
    {
        if (node is Visual || node is Visual3D)
            return VisualTreeHelper.GetParent(node);
        if (node is FrameworkContentElement fce)
            return fce.Parent;
        return LogicalTreeHelper.GetParent(node);
    }

    /// <summary>
    /// Redirects text typed while focus is elsewhere. For example, a scanner sending "A1" while a
    /// button has focus appends "A1" to ScanCode and focuses ScanBox.
    /// </summary>
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (NumberKeyboard.IsVisible && NumberKeyboard.Contains(e.OriginalSource as DependencyObject))
            return;

        if (Keyboard.FocusedElement == ScanBox)
            return;

        if (string.IsNullOrEmpty(e.Text) || Vm == null)
            return;

        ScanBox.Focus();
        Vm.ScanCode += e.Text;
        e.Handled = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm == null) return;
        SubmitScan();
        e.Handled = true;
    }
}
