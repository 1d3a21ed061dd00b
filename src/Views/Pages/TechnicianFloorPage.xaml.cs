/*
 * Ties the floor view model's live updates to the page's lifetime in the tree: they start on
 * Loaded and stop on Unloaded. Nothing happens unless DataContext is a TechnicianFloorViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using SalonManagement.ViewModels;

namespace SalonManagement.Views.Pages;

public partial class TechnicianFloorPage : UserControl
{
    public TechnicianFloorPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is TechnicianFloorViewModel vm)
            vm.StartLiveUpdates();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is TechnicianFloorViewModel vm)
            vm.StopLiveUpdates();
    }
}
