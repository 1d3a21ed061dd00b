using System.Text.Json;

namespace SalonManagement.Services.Onboarding;

/// <summary>
/// The cloud sign-in token (SMS wallet and other signed-in calls), kept across restarts in
/// %LOCALAPPDATA%\SalonManagement\cloud-session.json.
/// </summary>
public sealed class CloudSessionStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SalonManagement",
        "cloud-session.json");

    private sealed class State
    {
        public string? AuthToken { get; set; }
    }

    public CloudSessionStore()
    {
        try
        {
            if (File.Exists(_path))
                AuthToken = JsonSerializer.Deserialize<State>(File.ReadAllText(_path))?.AuthToken;
        }
        catch
        {
            // Unreadable file: signed out.
        }
    }

    public string? AuthToken { get; private set; }

    /// <summary>A blank token signs out.</summary>
    public void SaveAuthToken(string? token)
    {
        AuthToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new State { AuthToken = AuthToken }));
    }
}
