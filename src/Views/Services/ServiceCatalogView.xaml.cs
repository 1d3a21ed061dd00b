/*
 * Code-behind that only loads the service catalog's XAML layout.
 */
using System.Windows.Controls;

namespace SalonManagement.Views.Services;

public partial class ServiceCatalogView : UserControl
{
    public ServiceCatalogView()
    {
        InitializeComponent();
    }
}
