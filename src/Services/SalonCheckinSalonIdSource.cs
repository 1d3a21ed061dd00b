/*
 * Reads the salon id and the salon name from Settings.json in the SalonCheckin folder under local
 * application data. Both readers accept the camelCase or the PascalCase property name and trim the
 * value. Each returns null when the file is missing, the property is absent, the value is blank,
 * or reading or parsing throws.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SalonManagement.Services;

public static class SalonCheckinSalonIdSource
{
    public static string Read()
    {
        try
        {
            if (!File.Exists(SettingsFilePath))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFilePath));
            if (!doc.RootElement.TryGetProperty("salonId", out var idEl)
                && !doc.RootElement.TryGetProperty("SalonId", out idEl))
            {
                return null;
            }

            // GetString throws when the property is not a JSON string, such as a number, and the
            // catch turns that into null.
            var configured = idEl.GetString()?.Trim();
            return string.IsNullOrWhiteSpace(configured) ? null : configured;
        }
        catch
        {
            return null;
        }
    }

    public static string ReadSalonName()
    {
        try
        {
            if (!File.Exists(SettingsFilePath))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFilePath));
            if (!doc.RootElement.TryGetProperty("salonName", out var nameEl)
                && !doc.RootElement.TryGetProperty("SalonName", out nameEl))
            {
                return null;
            }

            var configured = nameEl.GetString()?.Trim();
            return string.IsNullOrWhiteSpace(configured) ? null : configured;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Built once when the type is first used, and shared by both readers, so each read opens the
    /// same path again.
    /// </summary>
    public static string SettingsFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SalonCheckin",
        "Settings.json");
}
