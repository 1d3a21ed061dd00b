/*
 * Manages the employee page's two on-screen keypads: name input goes to one, time input to the
 * other, and focus outside both closes them. When the page unloads, it calls Leave on an
 * EmployeeViewModel data context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SalonManagement.ViewModels;
using SalonManagement.Views.Controls;

namespace SalonManagement.Views.Pages
{
    public partial class EmployeePage : UserControl
    {
        public EmployeePage()
        {
            InitializeComponent();
            AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), handledEventsToo: true);
            // Leave is called only if the data context is an EmployeeViewModel at unload time;
            // otherwise nothing happens.
            Unloaded += (_, _) => (DataContext as EmployeeViewModel)?.Leave();
        }

        private void OnAnyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Name-capable text boxes take precedence and are checked before time input.
            if (e.NewFocus is TextBox tb && KioskNameKeyboard.Supports(tb))
            {
                NumberKeyboard.HidePad();
                NameKeyboard.ShowFor(tb);
                return;
            }

            if (e.NewFocus is TextBox tnum && KioskTimeKeyboard.Supports(tnum))
            {
                NameKeyboard.HidePad();
                NumberKeyboard.ShowFor(tnum, false);
                return;
            }

            // Focus moving into either pad keeps the current pad open.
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
