/*
 * Code-behind for the customer display window; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace SalonManagement.Views.Checkout;

public partial class CustomerDisplayWindow : Window
{
    public CustomerDisplayWindow()
    {
        InitializeComponent();
    }
}
