/*
 * Code-behind that only loads the report window's XAML layout.
 */
using System.Windows;

namespace SalonManagement.Views
{
    public partial class DualTicketReportWindow : Window
    {
        public DualTicketReportWindow()
        {
            InitializeComponent();
        }
    }
}
