using SalonManagement.Data;
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>One camera with a stable index and a friendly name for menus.</summary>
public sealed record CameraDeviceInfo(int Index, string Name);

/// <summary>
/// Result of a pull: how many rows it returned. <see cref="Changed"/> says
/// whether that snapshot differs from the one last applied.
/// </summary>
public sealed class ClientPullResult
{
    /// <summary>
    /// Rows returned by this pull; it is not reduced when Changed is false.
    /// </summary>
    public int Count { get; init; }

    /// <summary>False means we already hold exactly this snapshot.</summary>
    public bool Changed { get; init; } = true;

    /// <summary>True when the cloud answered.</summary>
    public bool FromCloud { get; init; }

    /// <summary>True when the active station answered on the shop LAN.</summary>
    public bool FromLan { get; init; }

    /// <summary>True when the rows came from the kiosk.</summary>
    public bool FromKiosk { get; init; }

    /// <summary>Set when the pull failed.</summary>
    public string? Error { get; init; }
}
