/*
 * Code-behind that only loads the checkout page's XAML layout.
 */
using System.Windows.Controls;

namespace SalonManagement.Views.Pages
{
    public partial class DeskCheckoutPage : UserControl
    {
        public DeskCheckoutPage()
        {
            InitializeComponent();
        }
    }
}
