/*
 * Settings for the AppUpdate configuration section: where to fetch the sideload update manifest, a
 * fallback download page, and the startup check timeout in seconds.
 */
namespace SalonManagement.Configuration;

public sealed class AppUpdateOptions
{
    public const string SectionName = "AppUpdate";

    public string SideloadUpdateManifestUrl { get; set; } =
        "https://updates.example/downloads/salonmanagement-update.json";

    public string FallbackDownloadPageUrl { get; set; } = "https://updates.example/salon-management.html";

    /// <summary>Max seconds to wait for update check on startup.</summary>
    public int StartupUpdateCheckTimeoutSeconds { get; set; } = 8;
}
