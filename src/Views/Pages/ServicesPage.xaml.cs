using System.Windows;
using System.Windows.Controls;
using SalonManagement.Services;
using SalonManagement.ViewModels;
using SalonManagement.Views.Controls;

namespace SalonManagement.Views.Pages;

// Service catalogue page. GotKeyboardFocus → show the
// kiosk-name-keyboard / kiosk-time-keyboard pair when the
// destination is one of their TextBoxes, hide both when focus leaves
// for any non-keyboard host. Same shape as SettingsPage's pattern.
public partial class ServicesPage : UserControl
{
    public ServicesPage()
    {
        InitializeComponent();
        // handledEventsToo keeps the pads in step even when an inner control has handled the focus
        // event.
        AddHandler(GotKeyboardFocusEvent,
            new System.Windows.Input.KeyboardFocusChangedEventHandler(OnAnyGotFocus),
            handledEventsToo: true);
    }

    private void OnAnyGotFocus(object? sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Name keyboard wins when a TextBox is supported by both.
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
        // Focus landing on a pad key keeps both pads as they are, so typing does not dismiss them.
        if (e.NewFocus is System.Windows.DependencyObject dep &&
            (NameKeyboard.Contains(dep) || NumberKeyboard.Contains(dep)))
        {
            return;
        }
        NameKeyboard.HidePad();
        NumberKeyboard.HidePad();
    }
}
