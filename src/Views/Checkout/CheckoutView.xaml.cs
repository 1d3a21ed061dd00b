using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SalonManagement.Views.Controls;
using SalonManagement.ViewModels.Checkout;

namespace SalonManagement.Views.Checkout;

public partial class CheckoutView : UserControl
{
    public CheckoutView()
    {
        InitializeComponent();
        // Registered with handledEventsToo, so the pads still open when a focus event was already
        // marked handled by the focused control.
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), true);
        // Preview (tunnel) — fires before the text box, so we can summon the
        // pad even when the cursor lands somewhere the default GotFocus
        // routing might miss.
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseDownForPad), true);
        // Lets a typed scan code on the number pad switch tickets without a separate Enter press.
        NumberKeyboard.Completed += OnNumberPadCompleted;
    }

    private CheckoutViewModel? Vm => DataContext as CheckoutViewModel;

    /// <summary>
    /// Detaches the pad handler and releases hardware held by the view model for this view.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        NumberKeyboard.Completed -= OnNumberPadCompleted;

        Vm?.ReleaseHardware();
    }

    private void OnNumberPadCompleted(object? sender, EventArgs e)
    {
        // Only acts in the scan menu with a non-blank code; otherwise closing the pad does
        // nothing.
        if (Vm is null || !Vm.IsScanMenu || string.IsNullOrWhiteSpace(Vm.SwitchScanCode)) return;

        if (Vm.SwitchTicketByScanCommand.CanExecute(null))
            Vm.SwitchTicketByScanCommand.Execute(null);
    }

    private void OnPreviewMouseDownForPad(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject dep) return;
        if (FindAncestorTextBox(dep) is not { } tb) return;

        bool usesPad = KioskNameKeyboard.Supports(tb) || KioskTimeKeyboard.Supports(tb);
        if (!usesPad) return;

        // Focusing here triggers OnAnyGotFocus, which opens the matching pad.
        if (!tb.IsKeyboardFocusWithin)
            tb.Focus();
    }

    /// <summary>
    /// Returns null when no TextBox lies above the clicked element.
    /// </summary>
    private static TextBox? FindAncestorTextBox(DependencyObject node)
    {
        // Walk up the visual AND logical tree to find the TextBox that owns this input.
        // The Border inside the template is in the visual tree; TextBlock instances may be logical children.
        while (node is not null)
        {
            if (node is TextBox textBox) return textBox;
            node = GetVisualOrLogicalParent(node);
        }
        return null;
    }

    private static DependencyObject? GetVisualOrLogicalParent(DependencyObject node)
    {
        // Visual parents are used for visuals; content elements have no visual parent, so their
        // logical parent is taken instead.
        if (node is Visual || node is System.Windows.Media.Media3D.Visual3D)
            return VisualTreeHelper.GetParent(node);
        if (node is FrameworkContentElement fce)
            return fce.Parent;
        return LogicalTreeHelper.GetParent(node);
    }

    private void OnAnyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Either open the matching on-screen pad when a supported field is focused, or
        // hide both when focus has moved away from the pads and their fields.
        if (e.NewFocus is TextBox tb && KioskNameKeyboard.Supports(tb))
        {
            // Only one pad is shown at a time: showing one hides the other.
            NumberKeyboard.HidePad();
            NameKeyboard.ShowFor(tb);
        }
        else if (e.NewFocus is TextBox timeTb && KioskTimeKeyboard.Supports(timeTb))
        {
            NameKeyboard.HidePad();
            NumberKeyboard.ShowUnderField(timeTb, CheckoutRoot);
        }
        else if (e.NewFocus is DependencyObject dep
                 && (NameKeyboard.Contains(dep) || NumberKeyboard.Contains(dep)))
        {
            // Pad-internal focus (Close button, etc.) — leave as is.
        }
        else
        {
            NameKeyboard.HidePad();
            NumberKeyboard.HidePad();
        }
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // USB scanner typing path. Requires Vm binding because the targets are
        // VM-level flags rather than focusable UI controls.
        if (Vm is null || string.IsNullOrEmpty(e.Text)) return;

        // Don't interfere with strokes typed into pad-driven fields or the pads themselves.
        if (e.OriginalSource is TextBox tb && KioskTimeKeyboard.Supports(tb) && tb != SwitchScanBox) return;
        if (e.OriginalSource is DependencyObject dep
            && (NameKeyboard.Contains(dep) || NumberKeyboard.Contains(dep)))
        {
            return;
        }

        // The ticket overlay takes priority over the gift-code path; both never receive the same
        // keystroke.
        if (Vm.ShowTicketScanOverlay)
        {
            // Append every printable char into the implicit scan field except
            // when the operator is *already* typing into SwitchScanBox itself
            // (TextBox would echo its own input).
            if (e.OriginalSource != SwitchScanBox)
                Vm.AppendTicketScan(e.Text);

            // Left unhandled for SwitchScanBox so the TextBox still receives its own characters.
            e.Handled = e.OriginalSource != SwitchScanBox;
            return;
        }
        // The service editor keeps its keystrokes, even if the gift-code field is showing.
        if (Vm.ShowServiceEditor) return;

        if (!Vm.ShowGiftCode) return;
        Vm.AppendGiftScan(e.Text);
        e.Handled = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter ends a scan; any other key passes through untouched.
        if (e.Key != Key.Enter || Vm is null) return;

        if (Vm.ShowTicketScanOverlay)
        {
            Vm.SwitchTicketByScanCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (!Vm.ShowGiftCode) return;
        Vm.SubmitGiftScan();
        e.Handled = true;
    }
}
