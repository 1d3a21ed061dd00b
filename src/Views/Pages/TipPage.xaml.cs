/*
 * Only loads the tip page's markup, with no code-behind logic.
 */
using System.Windows.Controls;

namespace SalonManagement.Views.Pages;

public partial class TipPage : UserControl
{
    public TipPage() => InitializeComponent();
}
