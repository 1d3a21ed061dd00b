using SalonManagement.Configuration;
using SalonManagement.Models.Subscription;

namespace SalonManagement.Services.Subscription;

/// <summary>Reads the salon's subscription from the cloud: GET {BaseUrl}/api/saloncheckin/{salonId}/subscription.</summary>
public sealed class SubscriptionApiClient
{
    private readonly HttpClient _http;
    private readonly SalonCheckinApiOptions _options;

    public SubscriptionApiClient(HttpClient http, SalonCheckinApiOptions options)
    {
        _http = http;
        _options = options;
    }

    /// <summary>Null when no cloud or salon is configured, or the cloud does not answer with a profile.</summary>
    public async Task<SalonSubscriptionProfile?> GetProfileAsync(string salonId, CancellationToken cancellationToken = default)
    {
        var baseUrl = (_options.BaseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (baseUrl.Length == 0 || string.IsNullOrWhiteSpace(salonId)) return null;

        using var response = await _http
            .GetAsync($"{baseUrl}/api/saloncheckin/{Uri.EscapeDataString(salonId.Trim())}/subscription", cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        return SubscriptionPayloadMapper.FromJson(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }
}
