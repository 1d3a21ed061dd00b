/*
 * Opens the touch keyboard for registration text boxes it supports and hides the keyboard when
 * focus goes anywhere outside it. Focus-change events that children have already handled are still
 * observed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SalonManagement.Views.Controls;

namespace SalonManagement.Views.Pages
{
    public partial class CloudRegisterPage : UserControl
    {
        public CloudRegisterPage()
        {
            InitializeComponent();
            AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), handledEventsToo: true);
        }

        private void OnAnyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.NewFocus is TextBox tb && RegisterTouchKeyboard.Supports(tb))
            {
                TouchKeyboard.ShowFor(tb);
                return;
            }

            // Focus landing inside the keyboard itself, for example on a key, keeps the keyboard
            // open.
            if (e.NewFocus is DependencyObject dobj && TouchKeyboard.Contains(dobj))
            {
                return;
            }

            TouchKeyboard.HidePad();
        }
    }
}
