using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SalonManagement.Services;
using SalonManagement.Views.Controls;
using SalonManagement.ViewModels;

namespace SalonManagement.Views.Pages;

// Settings page. Carries its own kiosk-name / kiosk-time keyboard pair
// and its own GotKeyboardFocus handler (showing the matching pad when a
// supported TextBox is focused and hiding both on focus loss).
public partial class SettingsPage : UserControl
{
    public SettingsPage()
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
        // Name keyboard wins when a TextBox is supported by both. Here the time pad is named
        // TimeKeyboard.
        if (e.NewFocus is TextBox tb && KioskNameKeyboard.Supports(tb))
        {
            TimeKeyboard.HidePad();
            NameKeyboard.ShowFor(tb);
            return;
        }
        if (e.NewFocus is TextBox tb2 && KioskTimeKeyboard.Supports(tb2))
        {
            NameKeyboard.HidePad();
            TimeKeyboard.ShowFor(tb2);
            return;
        }
        // Focus landing on a pad key keeps both pads as they are, so typing does not dismiss them.
        if (e.NewFocus is DependencyObject dep &&
            (NameKeyboard.Contains(dep) || TimeKeyboard.Contains(dep)))
        {
            return;
        }
        NameKeyboard.HidePad();
        TimeKeyboard.HidePad();
    }
}
