namespace SalonManagement.Models.Subscription;

/// <summary>The salon's subscription as the cloud reports it (and as last cached on this PC).</summary>
public sealed class SalonSubscriptionProfile
{
    public string? Status { get; set; }
    public string? Tier { get; set; }
    public bool IsPaused { get; set; }
    public bool IsTrialActive { get; set; }
    public DateTime TrialEndsAtUtc { get; set; }
    public DateTime? GraceEndsAtUtc { get; set; }
    public string? BillingPortalUrl { get; set; }
    public bool UnlimitedStaff { get; set; }
    public int MaxStaff { get; set; }
    public int DevicesAllowed { get; set; }
}
