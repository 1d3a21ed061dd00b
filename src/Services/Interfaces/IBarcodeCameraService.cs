using System.Windows.Media.Imaging;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Scanner-free USB camera reader that decodes 1D barcodes and QR codes from frames.
/// </summary>
public interface IBarcodeCameraService : IDisposable
{
    /// <summary>
    /// All state properties are read-only. The service is IDisposable, so callers dispose it in
    /// addition to calling Stop.
    /// </summary>
    bool IsRunning { get; }
    bool IsBusy { get; }
    bool HasCamera { get; }
    bool FlashOn { get; }
    /// <summary>
    /// Nullable.
    /// </summary>
    BitmapSource? Preview { get; }
    string Status { get; }
    int PreferredCameraIndex { get; }

    /// <summary>
    /// The event argument may be null.
    /// </summary>
    event EventHandler<BitmapSource?>? PreviewUpdated;
    /// <summary>
    /// Decoded text arrives as a string.
    /// </summary>
    event EventHandler<string>? CodeDetected;
    event EventHandler<string>? StatusChanged;

    IReadOnlyList<CameraDeviceInfo> ListCameras();
    void SetPreferredCamera(int index, string? name);

    /// <summary>
    /// Start and Retry return a bool. Stop returns nothing.
    /// </summary>
    bool Start();
    void Stop();
    bool Retry();
    /// <summary>
    /// Returns a bool. FlashOn exposes the state.
    /// </summary>
    bool ToggleFlash();
    void SetPreviewEnabled(bool enabled);
    /// <summary>
    /// Reports a bool for the given file path.
    /// </summary>
    bool TrySaveSnapshot(string filePath);
    /// <summary>Return a fresh clone of the most recent camera frame, or null if none has arrived yet.</summary>
    System.Drawing.Bitmap? TryCloneLatestFrame();
}
