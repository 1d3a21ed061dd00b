namespace SalonManagement.Services.Subscription;

/// <summary>
/// Guards every write the workspace makes: only a Full subscription may change data; otherwise the
/// user is told why and the caller stops.
/// </summary>
public static class SubscriptionUiGate
{
    public static bool EnsureMutation(string feature)
    {
        var mode = App.WorkspaceSubscription.Mode;
        if (mode == FeatureAccessMode.Full) return true;

        var message = mode == FeatureAccessMode.ReadOnly
            ? $"{feature} is view-only until the subscription is renewed."
            : $"Subscribe to unlock {feature}.";
        _ = App.KioskConfirm?.AcknowledgeAsync("Subscription required", message);
        return false;
    }
}
