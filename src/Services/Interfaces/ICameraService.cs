namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Captures a still image from the camera and saves it as a technician avatar or
/// face-enrollment image.
/// </summary>
public interface ICameraService
{
    /// <summary>
    /// Saves the current frame as an employee avatar.
    /// Returns the saved file path, or null when no camera is available.
    /// </summary>
    Task<string?> CaptureAvatarAsync(string employeeName);

    /// <summary>
    /// Saves the current frame, used for face enrollment.
    /// Returns the saved file path, or null when no camera is available.
    /// </summary>
    Task<string?> CaptureFrameAsync();

    /// <summary>True when a preview frame or a working camera is available for snapping.</summary>
    bool IsPreviewAvailable { get; }
}
