/*
 * Gives this install one lasting device id and stamps it with the salon id passed in and the
 * current machine name. LoadOrCreate writes the file back on every call, so the stored salon id
 * and machine name follow the latest call while the id itself is kept.
 */
using System.Text.Json;

namespace SalonManagement.Services.Onboarding;

/// <summary>This PC as the cloud knows it.</summary>
public sealed class DeviceIdentity
{
    public string DeviceId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
}

/// <summary>One device id per install, kept in %LOCALAPPDATA%\SalonManagement\device.json.</summary>
public sealed class DeviceIdentityService
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SalonManagement",
        "device.json");

    public DeviceIdentity LoadOrCreate(string storeId)
    {
        DeviceIdentity? identity = null;
        try
        {
            if (File.Exists(_path))
                identity = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(_path));
        }
        catch
        {
            // Unreadable file: a new id is made below.
        }

        // A missing, unreadable or null file leaves identity null, and a blank saved id is
        // replaced too; only in those cases is a new id made.
        identity ??= new DeviceIdentity();
        if (string.IsNullOrWhiteSpace(identity.DeviceId))
            identity.DeviceId = Guid.NewGuid().ToString("N");
        identity.StoreId = (storeId ?? string.Empty).Trim();
        identity.DeviceName = Environment.MachineName;

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(identity));
        return identity;
    }
}
