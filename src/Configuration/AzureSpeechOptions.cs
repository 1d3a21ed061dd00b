/*
 * Azure speech credentials; IsConfigured requires both a non-blank key and a non-blank region.
 */
namespace SalonManagement.Configuration;

public sealed class AzureSpeechOptions
{
    public string SubscriptionKey { get; set; } = string.Empty;
    public string Region { get; set; } = "eastus";
    public bool FallbackToWindows { get; set; } = true;

    /// <summary>
    /// Whitespace-only values count as missing, so a key made of spaces leaves this false.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(SubscriptionKey) &&
        !string.IsNullOrWhiteSpace(Region);
}
