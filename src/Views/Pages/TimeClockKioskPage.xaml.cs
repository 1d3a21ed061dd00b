/*
 * Its unload handler calls Leave on the view model, but only when the DataContext is a
 * TimeClockKioskViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using SalonManagement.ViewModels;

namespace SalonManagement.Views.Pages;

public partial class TimeClockKioskPage : UserControl
{
    public TimeClockKioskPage()
    {
        InitializeComponent();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimeClockKioskViewModel vm)
            vm.Leave();
    }
}
