using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SalonManagement.Services;
using SalonManagement.ViewModels;
using SalonManagement.Views.Controls;

namespace SalonManagement.Views.Pages;

// Gift card sell / redeem / balance surface. Carries its own
// KioskNameKeyboard / KioskTimeKeyboard pair: focusing a TextBox that one
// of them supports shows that pad and hides the other. Focus moving into
// a pad keeps it up. Focus leaving all supported TextBoxes hides both.
// USB scanner keystrokes are routed to the view model's AppendScan path.
public partial class GiftCardPage : UserControl
{
    public GiftCardPage()
    {
        InitializeComponent();
        // handledEventsToo is set so the pads still react when a control inside the page has
        // already marked the focus event handled.
        AddHandler(GotKeyboardFocusEvent,
            new System.Windows.Input.KeyboardFocusChangedEventHandler(OnAnyGotFocus),
            handledEventsToo: true);
    }

    private GiftCardViewModel? Vm => DataContext as GiftCardViewModel;

    private void OnUnloaded(object sender, RoutedEventArgs e) =>
        Vm?.ReleaseHardware();

    private void OnAnyGotFocus(object? sender, KeyboardFocusChangedEventArgs e)
    {
        // The name keyboard is checked first, so a TextBox that both keyboards support gets the
        // name pad.
        if (e.NewFocus is TextBox tb && KioskNameKeyboard.Supports(tb))
        {
            NumberKeyboard.HidePad();
            NameKeyboard.ShowFor(tb);
            return;
        }
        if (e.NewFocus is TextBox tb2 && KioskTimeKeyboard.Supports(tb2))
        {
            NameKeyboard.HidePad();
            NumberKeyboard.ShowFor(tb2);
            return;
        }
        // Focus moving into either pad's own buttons must leave both pads as they are, or tapping
        // a key would close the pad.
        if (e.NewFocus is DependencyObject dep &&
            (NameKeyboard.Contains(dep) || NumberKeyboard.Contains(dep)))
        {
            return;
        }
        NameKeyboard.HidePad();
        NumberKeyboard.HidePad();
    }

    // USB scanner routing. Printable chars land in AppendScan. Skipped while
    // the staff PIN or gift style picker is open, and, in redeem / balance
    // mode, when the text goes to a TextBox the time keyboard supports or to
    // one of the on-screen pads.
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var vm = Vm;
        if (vm is null || string.IsNullOrEmpty(e.Text)) return;
        if (vm.ShowStaffPin || vm.ShowGiftStylePicker) return;

        if (vm.IsSell && vm.IsSellGiftCard)
        {
            // The gift-card scan input lives only in its dedicated box.
            // Typing into any other TextBox is left alone so it never
            // populates the scan buffer.
            if (e.OriginalSource is TextBox tb)
            {
                // In sell mode, text typed into any box other than the sell scan box is left for
                // that box and never reaches the scan buffer.
                if (tb != GiftScanBoxSell) return;
                vm.AppendScan(e.Text);
                e.Handled = true;
                return;
            }
            // With no TextBox focused, every printable character is taken as scanner input.
            vm.AppendScan(e.Text);
            e.Handled = true;
            return;
        }

        if (!vm.IsRedeem && !vm.IsBalance) return;

        // Scan boxes are matched by reference before the keyboard checks, so their text is always
        // buffered even if a keyboard supports them.
        if (e.OriginalSource is TextBox scanTb && (object.ReferenceEquals(scanTb, GiftScanBox) || object.ReferenceEquals(scanTb, GiftScanBoxBalance)))
        {
            vm.AppendScan(e.Text);
            e.Handled = true;
            return;
        }

        if (e.OriginalSource is TextBox tb2 && KioskTimeKeyboard.Supports(tb2))
            return;
        if (e.OriginalSource is DependencyObject dep &&
            (NameKeyboard.Contains(dep) || NumberKeyboard.Contains(dep)))
            return;

        vm.AppendScan(e.Text);
        e.Handled = true;
    }

    // Scanners end a code with Enter. PreviewKeyDown intercepts it even if
    // no visible TextBox is focused and hands the buffered code to the
    // view model's SubmitScan.
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (Vm is not { } vm) return;
        if (vm.ShowStaffPin || vm.ShowGiftStylePicker) return;
        // Enter submits only in the modes that buffer scans. Elsewhere it passes through
        // untouched.
        if (!(vm.IsRedeem || vm.IsBalance) && !(vm.IsSell && vm.IsSellGiftCard)) return;

        vm.SubmitScan();
        // Marked handled so the Enter does not also trigger a default button or a TextBox newline.
        e.Handled = true;
    }
}
