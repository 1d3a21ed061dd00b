using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonManagement.ViewModels;

/// <summary>One row in the category multi-select list.</summary>
public partial class TechnicianCategoryChoice : ObservableObject
{
    /// <summary>
    /// Generated Name property raises PropertyChanged, so the bound row label refreshes.
    /// </summary>
    [ObservableProperty]
    private string _name = string.Empty;

    /// <summary>
    /// Changing IsSelected notifies the list so ticks stay in sync.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
