using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonManagement.ViewModels.Base;

/// <summary>
/// Base class for the granular UI state view models (MVVM Toolkit).
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    private bool _isBusy;
    private string? _statusMessage;

    /// <summary>Gets or sets a value indicating whether the view model is currently busy.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        // SetProperty raises PropertyChanged only when the value actually changes, so setting the
        // same value twice notifies once.
        set => SetProperty(ref _isBusy, value);
    }

    /// <summary>Gets or sets transient status feedback for the user interface.</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }
}
