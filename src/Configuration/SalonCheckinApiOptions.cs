/*
 * Holds the check-in API settings and keeps the salon id in step with appsettings.json beside the
 * executable. ReadSalonId prefers the in-memory value and falls back to ReadFileSalonId, which
 * reads the file; SaveSalonId updates memory first and then rewrites the file's SalonCheckinApi
 * section. Both file paths catch every exception, so a missing, malformed or locked file gives an
 * empty id on read and memory-only state on save.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SalonManagement.Configuration;

public sealed class SalonCheckinApiOptions
{
    public const string SectionName = "SalonCheckinApi";

    public string BaseUrl { get; set; } = "";
    public string SalonId { get; set; } = "";
    public int RequestTimeoutSeconds { get; set; } = 15;
    /// <summary>Base address of the SMS wallet (/api/sms/*); blank means SmsStoreWalletClient.DefaultWebsiteBaseUrl.</summary>
    public string? SmsWalletBaseUrl { get; set; }
}

/// <summary>Read/write helpers to keep <c>appsettings.json</c> in sync with the salon id.</summary>
public static class SalonCheckinApiOptionsStore
{
    /// <summary>
    /// Resolved once from the application's base directory, not the working directory;
    /// MotionOptionsStore writes to this same file.
    /// </summary>
    public static string AppSettingsPath { get; } =
        Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    private static readonly JsonSerializerOptions JsonWrite = new() { WriteIndented = true };

    /// <summary>
    /// Returns the effective salon id. Uses the value already loaded from config,
    /// or re-reads <c>appsettings.json</c> when memory is empty.
    /// </summary>
    public static string ReadSalonId(SalonCheckinApiOptions options)
    {
        // A whitespace-only id counts as unset and falls through to the file read.
        if (!string.IsNullOrWhiteSpace(options.SalonId))
        {
            return options.SalonId.Trim();
        }

        // If memory is empty and the file has no usable id, this gives an empty string, never
        // null.
        return ReadFileSalonId() ?? string.Empty;
    }

    public static void SaveSalonId(SalonCheckinApiOptions options, string salonId)
    {
        var id = (salonId ?? string.Empty).Trim();
        options.SalonId = id;

        try
        {
            JsonNode root = File.Exists(AppSettingsPath)
                ? JsonNode.Parse(File.ReadAllText(AppSettingsPath)) ?? new JsonObject()
                : new JsonObject();
            // A file whose root is an array or scalar is left as is, and only memory changes.
            if (root is not JsonObject rootObj) return;

            JsonObject section = rootObj["SalonCheckinApi"] as JsonObject ?? new JsonObject();
            section["SalonId"] = id;

            // Existing BaseUrl and timeout keys are kept; missing ones are seeded from memory so
            // the section stays complete.
            if (section["BaseUrl"] is null) section["BaseUrl"] = options.BaseUrl ?? "";
            if (section["RequestTimeoutSeconds"] is null) section["RequestTimeoutSeconds"] = options.RequestTimeoutSeconds;

            rootObj["SalonCheckinApi"] = section;
            File.WriteAllText(AppSettingsPath, rootObj.ToJsonString(JsonWrite));
        }
        catch
        {
            // Persistence is best-effort; runtime memory is already updated.
        }
    }

    private static string? ReadFileSalonId()
    {
        try
        {
            if (!File.Exists(AppSettingsPath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(AppSettingsPath));
            if (!doc.RootElement.TryGetProperty(SalonCheckinApiOptions.SectionName, out var section)) return null;
            // JsonElement property lookup is case-sensitive, so a differently cased key is not
            // found and null is returned.
            if (!section.TryGetProperty(nameof(SalonCheckinApiOptions.SalonId), out var idEl)) return null;
            var salonId = idEl.GetString()?.Trim();
            return string.IsNullOrWhiteSpace(salonId) ? null : salonId;
        }
        catch
        {
            return null;
        }
    }
}
