using System.Text.Json;
using SalonManagement.Models.Subscription;

namespace SalonManagement.Services.Subscription;

/// <summary>
/// Keeps the last synced profile (and the salon it belongs to) in
/// %LOCALAPPDATA%\SalonManagement\subscription.json, so an offline start keeps the last known state.
/// </summary>
public sealed class SubscriptionStateStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SalonManagement",
        "subscription.json");

    private sealed class State
    {
        public string SalonId { get; set; } = string.Empty;
        public SalonSubscriptionProfile? Profile { get; set; }
    }

    public void Save(string salonId, SalonSubscriptionProfile profile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new State { SalonId = salonId.Trim(), Profile = profile }));
    }

    /// <summary>The saved profile when it belongs to this salon; otherwise (or unreadable) null.</summary>
    public SalonSubscriptionProfile? Load(string? salonId)
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(_path));
            return state is not null
                   && !string.IsNullOrWhiteSpace(salonId)
                   && string.Equals(state.SalonId, salonId.Trim(), StringComparison.OrdinalIgnoreCase)
                ? state.Profile
                : null;
        }
        catch
        {
            return null;
        }
    }
}
