/*
 * Saves a drawn signature through an assigned capture service when the accept command runs,
 * exposing the returned path.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Services.Checkout;
using System.Windows.Media;

namespace SalonManagement.ViewModels.Checkout;

/// <summary>MVVM state for the in-app signature capture dialog.</summary>
public partial class SignatureDialogViewModel : Base.ViewModelBase
{
    [ObservableProperty] private string? _savedPath;

    public ISignatureCaptureService? Capture { get; set; }

    [RelayCommand]
    private void Accept(object? surface)
    {
        // Quietly returns without a capture service or a Visual parameter.
        if (Capture == null || surface is not Visual visual) return;
        SavedPath = Capture.Save(visual, 640, 220);
    }
}
