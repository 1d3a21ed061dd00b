using System.Text.Json;

namespace SalonManagement.Models.Checkout;

/// <summary>
/// The salon's own payment rails (Venmo, Cash App, Zelle, Stripe), kept as JSON in
/// SalonSettings.PaymentRailsJson. Blank fields fall back to the Checkout options.
/// </summary>
public sealed class PaymentRailsConfig
{
    public string? VenmoHandle { get; set; }
    public string? CashAppHandle { get; set; }
    public string? ZelleTarget { get; set; }
    public string? ZelleDisplayName { get; set; }
    public bool StripeEnabled { get; set; }
    public bool StripePayByLinkEnabled { get; set; }
    public string? StripeSecretKey { get; set; }
    /// <summary>Stripe Terminal (Tap to Pay on the staff phones): its switch, publishable key and location; then the webhook signing secret.</summary>
    public bool StripeTerminalEnabled { get; set; }
    public string? StripePublishableKey { get; set; }
    public string? StripeLocationId { get; set; }
    public string? StripeWebhookSecret { get; set; }
    /// <summary>ISO currency code; blank means usd.</summary>
    public string? Currency { get; set; }

    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Null, blank or malformed JSON gives an empty config.</summary>
    public static PaymentRailsConfig Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new PaymentRailsConfig();
        try
        {
            return JsonSerializer.Deserialize<PaymentRailsConfig>(json, JsonOptions) ?? new PaymentRailsConfig();
        }
        catch
        {
            return new PaymentRailsConfig();
        }
    }
}
