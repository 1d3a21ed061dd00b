/*
 * Simple result holders for Stripe Connect link and instant-payout calls: an Ok flag, the payload
 * fields, and Error text.
 */
namespace SalonManagement.Models.Checkout;

public sealed class StripeConnectLinkResult
{
    public bool Ok { get; set; }
    public string? AccountId { get; set; }
    public string? Url { get; set; }
    public string? Error { get; set; }
}

public sealed class StripeInstantPayoutResult
{
    public bool Ok { get; set; }
    public bool Quoted { get; set; }
    public decimal Fee { get; set; }
    public decimal Net { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
}
