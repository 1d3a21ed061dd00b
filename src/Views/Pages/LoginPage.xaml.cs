using System.Windows;
using System.Windows.Controls;
using SalonManagement.ViewModels;
using SalonManagement.Views.Controls;

namespace SalonManagement.Views.Pages;

// Team sign-in page. Tells the view model to leave when the page unloads.
public partial class LoginPage : UserControl
{
    public LoginPage()
    {
        InitializeComponent();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        (DataContext as LoginViewModel)?.Leave();
    }
}
