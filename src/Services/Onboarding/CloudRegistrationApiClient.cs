using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SalonManagement.Configuration;

namespace SalonManagement.Services.Onboarding;

/// <summary>
/// Salon sign-up and sign-in against the cloud ({BaseUrl}/api/auth/*, /api/devices). A status of 0
/// means the cloud was not reached (no base address, no network, time-out); the body is the
/// cloud's raw JSON answer.
/// </summary>
public sealed class CloudRegistrationApiClient
{
    private readonly HttpClient _http;
    private readonly SalonCheckinApiOptions _options;

    public CloudRegistrationApiClient(HttpClient http, SalonCheckinApiOptions options)
    {
        _http = http;
        _options = options;
    }

    /// <summary>Texts a code to the owner's phone for a new salon id; the body carries challengeId.</summary>
    public Task<(bool ok, int status, string? body)> RequestActivationOtpAsync(string storeId, string deviceId, string phone)
        => PostAsync("api/auth/activation/otp", new { storeId, deviceId, phone });

    /// <summary>The cloud's answer (verificationToken on success), or null when offline.</summary>
    public async Task<string?> VerifyActivationOtpAsync(string challengeId, string code)
    {
        var (_, status, body) = await PostAsync("api/auth/activation/verify", new { challengeId, code }).ConfigureAwait(false);
        return status == 0 ? null : body ?? string.Empty;
    }

    public Task<(bool ok, int status, string? body)> RegisterStoreOwnerAsync(
        string storeId, string username, string phone, string passcode, string? salonName = null)
        => PostAsync("api/auth/register", new { storeId, username, phone, passcode, salonName });

    /// <summary>The sign-in answer (token) on success; null on wrong credentials or offline.</summary>
    public async Task<string?> LoginAsync(string storeId, string username, string passcode)
    {
        var (ok, _, body) = await PostAsync("api/auth/login", new { storeId, username, passcode }).ConfigureAwait(false);
        return ok ? body : null;
    }

    /// <summary>Texts a sign-in code to the phone on an existing account (404: no such account).</summary>
    public Task<(bool ok, int status, string? body)> RequestPosLoginOtpAsync(string storeId, string phone, string username)
        => PostAsync("api/auth/pos-login/otp", new { storeId, phone, username });

    /// <summary>On success the body may carry the account's canonical storeId.</summary>
    public Task<(bool ok, int status, string? body)> VerifyPosLoginOtpAsync(string storeId, string phone, string code)
        => PostAsync("api/auth/pos-login/verify", new { storeId, phone, code });

    public async Task RegisterDeviceAsync(string authToken, DeviceIdentity identity)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url("api/devices"))
        {
            Content = JsonContent.Create(new { deviceId = identity.DeviceId, storeId = identity.StoreId, machineName = identity.DeviceName })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>The first of the named top-level properties that holds a string; null on blank or bad JSON.</summary>
    public static string? ReadJsonString(string? json, params string[] keys)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var key in keys)
            {
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.Name.Equals(key, StringComparison.OrdinalIgnoreCase) &&
                        p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                        return p.Value.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    private string Url(string path) => $"{(_options.BaseUrl ?? string.Empty).Trim().TrimEnd('/')}/{path}";

    private async Task<(bool ok, int status, string? body)> PostAsync(string path, object payload)
    {
        if (string.IsNullOrWhiteSpace(_options.BaseUrl)) return (false, 0, null);
        try
        {
            using var response = await _http.PostAsJsonAsync(Url(path), payload).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (response.IsSuccessStatusCode, (int)response.StatusCode, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, 0, null);
        }
    }
}
