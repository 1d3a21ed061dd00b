/*
 * Init-only result of an update check: whether a newer version exists, the channel, an optional
 * message, and where a Store or sideload update comes from.
 */
namespace SalonManagement.Services.AppUpdates;

public sealed class AppUpdateCheckResult
{
    public bool HasUpdate { get; init; }
    public string ChannelLabel { get; init; } = string.Empty;
    public string? DetailMessage { get; init; }
    public string? StoreProductId { get; init; }
    public string? SideloadDownloadPageUrl { get; init; }
    public Version? RemoteVersion { get; init; }
}
