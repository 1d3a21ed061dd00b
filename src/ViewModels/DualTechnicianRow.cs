/*
 * Holds one row of technician, service, retail, tip and commission values; each field's generated
 * property raises PropertyChanged, so bound views update when it is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonManagement.ViewModels;

public partial class DualTechnicianRow : ObservableObject
{
    /// <summary>
    /// Starts true, so a newly created row is selected until something clears it.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = true;

    [ObservableProperty]
    private int _technicianId;

    [ObservableProperty]
    private string _technicianName = string.Empty;

    [ObservableProperty]
    private int _serviceId;

    [ObservableProperty]
    private string _serviceName = string.Empty;

    [ObservableProperty]
    private decimal _serviceTotal;

    [ObservableProperty]
    private decimal _retailTotal;

    [ObservableProperty]
    private decimal _tipAmount;

    [ObservableProperty]
    private decimal _tipPercent;

    [ObservableProperty]
    private decimal _commissionPercent;

    /// <summary>
    /// Set from outside, because this class derives none of its values from the others.
    /// </summary>
    [ObservableProperty]
    private decimal _commissionEstimate;
}
