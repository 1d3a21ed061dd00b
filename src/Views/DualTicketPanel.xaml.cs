/*
 * Code-behind that only loads the panel's XAML-defined layout.
 */
using System.Windows.Controls;

namespace SalonManagement.Views
{
    public partial class DualTicketPanel : UserControl
    {
        public DualTicketPanel()
        {
            InitializeComponent();
        }
    }
}
