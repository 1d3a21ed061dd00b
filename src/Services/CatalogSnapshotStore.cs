using System.Text.Json;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// The last published catalog, kept on this PC in %LOCALAPPDATA%\SalonManagement\catalog so it is
/// there while the network is down; technician photos are copied beside it.
/// </summary>
public static class CatalogSnapshotStore
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SalonManagement",
        "catalog");

    public static void TryWrite(CloudSalonCatalogDto catalog)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "catalog.json"), JsonSerializer.Serialize(catalog));
        }
        catch
        {
            // The snapshot is a convenience; publishing goes on without it.
        }
    }

    /// <summary>The copied photo's path, or null when there is no photo or it cannot be copied.</summary>
    public static string? CopyTechnicianPhoto(string technicianId, string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return null;
        try
        {
            var photos = Path.Combine(Folder, "photos");
            Directory.CreateDirectory(photos);
            var target = Path.Combine(photos, technicianId + Path.GetExtension(sourcePath));
            File.Copy(sourcePath, target, overwrite: true);
            return target;
        }
        catch
        {
            return null;
        }
    }
}
