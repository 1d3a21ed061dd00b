using System.Text.Json;
using SalonManagement.Models.Subscription;

namespace SalonManagement.Services.Subscription;

/// <summary>Cloud subscription JSON → profile, and the labels the settings page shows.</summary>
public static class SubscriptionPayloadMapper
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Fields in camelCase: status, tier, isPaused, isTrialActive, trialEndsAtUtc, graceEndsAtUtc,
    /// billingPortalUrl, unlimitedStaff, maxStaff, devicesAllowed. Bad JSON gives null.</summary>
    public static SalonSubscriptionProfile? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<SalonSubscriptionProfile>(json, Json); }
        catch (JsonException) { return null; }
    }

    public static bool IsTrialPhase(SalonSubscriptionProfile p)
        => !SubscriptionAccessRules.HasActivePaidSubscription(p)
           && (p.IsTrialActive || SubscriptionAccessRules.NormalizeStatus(p.Status) == "trialing");

    /// <summary>Empty when the profile has no status (not synced).</summary>
    public static string GetDisplayStatusLabel(SalonSubscriptionProfile p)
    {
        if (p.IsPaused) return "Paused";
        var status = SubscriptionAccessRules.NormalizeStatus(p.Status);
        return status switch
        {
            "" => string.Empty,
            "active" => "Active",
            "trialing" => SubscriptionAccessRules.IsWithinTrialPeriod(p) ? "Trial" : "Trial ended",
            "pastdue" or "grace" => SubscriptionAccessRules.IsPaymentGraceActive(p) ? "Payment overdue (grace)" : "Payment overdue",
            "canceled" => "Canceled",
            "expired" => "Expired",
            _ => char.ToUpperInvariant(status[0]) + status[1..],
        };
    }
}
