/*
 * Only loads its markup, with no code-behind logic.
 */
using System.Windows.Controls;

namespace SalonManagement.Views.Pages;

public partial class SetupGuidePage : UserControl
{
    public SetupGuidePage() => InitializeComponent();
}
