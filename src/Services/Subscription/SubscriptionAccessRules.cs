using SalonManagement.Models.Subscription;

namespace SalonManagement.Services.Subscription;

/// <summary>Decides from a subscription profile what the workspace may do.</summary>
public static class SubscriptionAccessRules
{
    /// <summary>Lower case without separators: "past_due" → "pastdue", "cancelled" → "canceled".</summary>
    public static string NormalizeStatus(string? status)
    {
        var s = (status ?? string.Empty).Trim().ToLowerInvariant()
            .Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
        return s switch
        {
            "cancelled" => "canceled",
            "trial" => "trialing",
            _ => s,
        };
    }

    public static bool HasActivePaidSubscription(SalonSubscriptionProfile p)
        => !p.IsPaused && NormalizeStatus(p.Status) == "active";

    public static bool IsWithinTrialPeriod(SalonSubscriptionProfile p)
        => !p.IsPaused
           && p.TrialEndsAtUtc != default
           && p.TrialEndsAtUtc > DateTime.UtcNow
           && (p.IsTrialActive || NormalizeStatus(p.Status) == "trialing");

    public static bool IsPaymentGraceActive(SalonSubscriptionProfile p)
        => !p.IsPaused
           && p.GraceEndsAtUtc is { } graceEnds
           && graceEnds > DateTime.UtcNow
           && NormalizeStatus(p.Status) is not ("canceled" or "expired");

    /// <summary>
    /// Paid, in trial or in payment grace: Full. A profile with no status (never synced): Blocked.
    /// Anything else (paused, unpaid, ended, canceled): ReadOnly.
    /// </summary>
    public static FeatureAccessMode ResolveMode(SalonSubscriptionProfile p)
    {
        if (p.IsPaused) return FeatureAccessMode.ReadOnly;
        if (HasActivePaidSubscription(p) || IsWithinTrialPeriod(p) || IsPaymentGraceActive(p))
            return FeatureAccessMode.Full;
        return NormalizeStatus(p.Status).Length == 0 ? FeatureAccessMode.Blocked : FeatureAccessMode.ReadOnly;
    }
}
