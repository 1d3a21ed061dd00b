/*
 * Code-behind that only loads the employee home page's XAML layout.
 */
using System.Windows.Controls;

namespace SalonManagement.Views.Pages
{
    public partial class EmployeeHomePage : UserControl
    {
        public EmployeeHomePage()
        {
            InitializeComponent();
        }
    }
}
