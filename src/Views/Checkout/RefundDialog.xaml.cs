/*
 * Code-behind for the refund dialog window, whose constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using SalonManagement.ViewModels.Checkout;

namespace SalonManagement.Views.Checkout;

public partial class RefundDialog : Window
{
    public RefundDialog()
    {
        InitializeComponent();
    }
}
