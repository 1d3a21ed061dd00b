/*
 * Hosts the main view model as the window's data context and attaches the kiosk shell service once
 * the window has loaded. User-activity events are forwarded to the view model as kiosk activity.
 */
using System;
using System.Windows;
using SalonManagement.Services;
using SalonManagement.ViewModels;

namespace SalonManagement
{
    public partial class MainWindow : Window
    {
        private readonly IKioskShellService _kioskShell;

        public MainWindow(MainViewModel viewModel, IKioskShellService kioskShell)
        {
            _kioskShell = kioskShell;
            InitializeComponent();
            DataContext = viewModel;
            // Attach runs on Loaded, so the service receives a window whose content has already
            // been built.
            Loaded += (_, _) => _kioskShell.Attach(this);
        }

        private void OnUserActivity(object sender, EventArgs e)
        {
            // Activity is forwarded only while the data context is a MainViewModel; otherwise the
            // event is ignored.
            if (DataContext is MainViewModel vm)
            {
                vm.RecordKioskActivity();
            }
        }
    }
}
