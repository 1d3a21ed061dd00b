/*
 * Split payment dialog whose Done button closes the window without setting any DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using SalonManagement.ViewModels.Checkout;

namespace SalonManagement.Views.Checkout;

public partial class SplitPaymentDialog : Window
{
    public SplitPaymentDialog()
    {
        InitializeComponent();
    }

    private void OnDone(object sender, RoutedEventArgs e)
    {
        // ShowDialog therefore returns false here.
        Close();
    }
}
