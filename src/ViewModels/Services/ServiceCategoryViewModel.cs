/*
 * Holds one service category's display state (name, cloud id, icon, selection flag and count),
 * raising change notifications for each field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonManagement.ViewModels.Services;

public partial class ServiceCategoryViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _cloudId = string.Empty;

    [ObservableProperty]
    private string _icon = string.Empty;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private int _count;
}
