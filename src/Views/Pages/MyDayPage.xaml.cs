/*
 * Code-behind whose constructor only loads the page's XAML-defined layout.
 */
using System.Windows.Controls;

namespace SalonManagement.Views.Pages;

public partial class MyDayPage : UserControl
{
    public MyDayPage()
    {
        InitializeComponent();
    }
}
