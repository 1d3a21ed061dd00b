using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

public interface IFaceRecognitionService
{
    /// <summary>
    /// Both properties are read-only. IdentifyAsync's default capture timeout is 8000 ms, that is 8
    /// seconds.
    /// </summary>
    bool IsAvailable { get; }
    string StatusMessage { get; }

    /// <summary>Store a face for this employee from a photo file path.</summary>
    Task<(bool ok, string message)> EnrollAsync(int employeeId, string imagePath);

    /// <summary>
    /// Grab a frame from the camera and identify the employee. Returns null when face
    /// recognition is unavailable or the camera cannot be acquired.
    /// </summary>
    Task<FaceMatchResult?> IdentifyAsync(CancellationToken cancellationToken = default, int captureTimeoutMs = 8000);

    /// <summary>Dev fallback: emit a match for the employee.</summary>
    Task<FaceMatchResult?> SimulateIdentifyAsync(int employeeId);
}
