/*
 * Saves the shared scanner camera's current frame as a timestamped JPEG under the local app-data
 * folder and returns its path.
 */
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Still captures for avatars and face enrollment: the shared scanner camera's latest frame saved
/// as a JPEG under %LOCALAPPDATA%\SalonManagement.
/// </summary>
public sealed class CameraService : ICameraService
{
    private readonly IBarcodeCameraService _camera;

    public CameraService(IBarcodeCameraService camera)
    {
        _camera = camera;
    }

    public bool IsPreviewAvailable => _camera.Preview != null || _camera.HasCamera;

    public Task<string?> CaptureAvatarAsync(string employeeName) =>
        Task.FromResult(Snap("Avatars", employeeName));

    public Task<string?> CaptureFrameAsync() => Task.FromResult(Snap("Faces", "capture"));

    private string? Snap(string folder, string? label)
    {
        // Each invalid file-name character becomes an underscore, so "A/B" gives "A_B"; a null
        // label becomes "staff".
        var safe = string.Join("_", (label ?? "staff").Split(Path.GetInvalidFileNameChars()));
        // An empty or blank label falls back to "staff".
        if (string.IsNullOrWhiteSpace(safe))
            safe = "staff";
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonManagement", folder, $"{safe}_{DateTime.Now:yyyyMMddHHmmss}.jpg");
        // Null, not a path, when the camera could not write the file.
        return _camera.TrySaveSnapshot(path) ? path : null;
    }
}
