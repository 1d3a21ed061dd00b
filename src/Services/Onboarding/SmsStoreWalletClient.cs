using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SalonManagement.Services.Onboarding;

/// <summary>Talks to the website's <c>/api/sms/*</c> endpoints (wallet + send).</summary>
public sealed class SmsStoreWalletClient
{
    public const string DefaultWebsiteBaseUrl = "https://cymerex.com";
    public const string DefaultPurchasePath = "/sms/purchase";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public SmsStoreWalletClient(HttpClient? http = null, string? websiteBaseUrl = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _baseUrl = (string.IsNullOrWhiteSpace(websiteBaseUrl) ? DefaultWebsiteBaseUrl : websiteBaseUrl).TrimEnd('/');
    }

    public string PurchaseUrl => _baseUrl + DefaultPurchasePath;

    public async Task<SmsWalletSnapshot?> GetWalletAsync(string authToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(authToken)) return null;

        using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/api/sms/wallet");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken.Trim());
        using var response = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;

        var wallet = await response.Content.ReadFromJsonAsync<SmsWalletSnapshot>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        if (wallet is null) return null;

        if (string.IsNullOrWhiteSpace(wallet.PurchaseUrl))
            wallet.PurchaseUrl = PurchaseUrl;
        return wallet;
    }

    public async Task<SmsWalletSendResult> SendAsync(
        string authToken,
        string storeId,
        string toPhoneE164,
        string message,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(authToken))
            return SmsWalletSendResult.Fail("Sign in to cloud account to send SMS.", outOfCredit: false);
        if (string.IsNullOrWhiteSpace(storeId))
            return SmsWalletSendResult.Fail("Salon ID is required.", outOfCredit: false);
        if (string.IsNullOrWhiteSpace(toPhoneE164) || string.IsNullOrWhiteSpace(message))
            return SmsWalletSendResult.Fail("Phone and message are required.", outOfCredit: false);

        using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sms/send");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken.Trim());
        req.Content = JsonContent.Create(new
        {
            storeId = storeId.Trim(),
            to = toPhoneE164.Trim(),
            message = message.Trim()
        }, options: JsonOptions);

        using var response = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        SmsSendApiResponse? payload = null;
        try { payload = JsonSerializer.Deserialize<SmsSendApiResponse>(body, JsonOptions); }
        catch { /* empty or HTML error body */ }

        if (response.IsSuccessStatusCode && payload?.Success == true)
        {
            return SmsWalletSendResult.Ok(
                payload.CreditsRemaining,
                payload.CreditsUsed);
        }

        var outOfCredit = response.StatusCode == HttpStatusCode.PaymentRequired;
        var err = payload?.Error
                  ?? (outOfCredit
                      ? "Out of SMS credit. Buy more on cymerex.com."
                      : $"SMS failed ({(int)response.StatusCode}).");

        return SmsWalletSendResult.Fail(err, outOfCredit, PurchaseUrl);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public sealed class SmsWalletSnapshot
    {
        public string StoreId { get; set; } = string.Empty;
        public int CreditsRemaining { get; set; }
        public int TotalPurchased { get; set; }
        public int TotalSent { get; set; }
        public DateTime? LastPurchaseUtc { get; set; }
        public DateTime? LastSentUtc { get; set; }
        public string PurchaseUrl { get; set; } = string.Empty;
    }

    public sealed class SmsWalletSendResult
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public bool OutOfCredit { get; init; }
        public string? PurchaseUrl { get; init; }
        public int CreditsRemaining { get; init; }
        public int CreditsUsed { get; init; }

        public static SmsWalletSendResult Ok(int remaining, int used) => new()
        {
            Success = true,
            CreditsRemaining = remaining,
            CreditsUsed = used
        };

        public static SmsWalletSendResult Fail(string error, bool outOfCredit = false, string? purchaseUrl = null) => new()
        {
            Success = false,
            Error = error,
            OutOfCredit = outOfCredit,
            PurchaseUrl = purchaseUrl
        };
    }

    private sealed class SmsSendApiResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public int CreditsUsed { get; set; }
        public int CreditsRemaining { get; set; }
    }
}
