/*
 * Code-behind for the customer display view, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SalonManagement.Views.Checkout;

public partial class CustomerDisplayView : UserControl
{
    public CustomerDisplayView()
    {
        InitializeComponent();
    }
}
