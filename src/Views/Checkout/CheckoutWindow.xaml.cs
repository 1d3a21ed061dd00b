/*
 * Code-behind for the checkout window; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace SalonManagement.Views.Checkout;

public partial class CheckoutWindow : Window
{
    public CheckoutWindow()
    {
        InitializeComponent();
    }
}
