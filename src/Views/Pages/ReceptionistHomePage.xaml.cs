/*
 * Code-behind whose constructor only loads the page's XAML-defined layout.
 */
using System.Windows.Controls;

namespace SalonManagement.Views.Pages;

public partial class ReceptionistHomePage : UserControl
{
    public ReceptionistHomePage()
    {
        InitializeComponent();
    }
}
