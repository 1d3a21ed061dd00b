using SalonManagement.Models.Subscription;

namespace SalonManagement.Services.Subscription;

/// <summary>
/// The workspace's current access mode, computed from the cached profile of the bound salon.
/// </summary>
public sealed class WorkspaceSubscriptionAccess
{
    private readonly SubscriptionStateStore? _store;
    private bool _unrestricted;

    /// <summary>Unrestricted start, used until the host replaces it with the real instance.</summary>
    public static WorkspaceSubscriptionAccess Bootstrap { get; } = new(null) { _unrestricted = true, Mode = FeatureAccessMode.Full };

    public WorkspaceSubscriptionAccess(SubscriptionStateStore? store) => _store = store;

    public event EventHandler? AccessChanged;

    public SalonSubscriptionProfile Profile { get; private set; } = new();

    public FeatureAccessMode Mode { get; private set; }

    /// <summary>Re-reads the cached profile of this salon (none for a blank id) and recomputes the mode.</summary>
    public void Refresh(string? salonId)
    {
        if (_store is null) return;
        Profile = _store.Load(salonId) ?? new SalonSubscriptionProfile();
        Mode = SubscriptionAccessRules.ResolveMode(Profile);
        AccessChanged?.Invoke(this, EventArgs.Empty);
    }

    public (bool canAdd, string? message) CanAddStaff(int activeStaff)
    {
        if (_unrestricted || Profile.UnlimitedStaff || activeStaff < Profile.MaxStaff)
            return (true, null);
        return (false, $"Your plan allows {Profile.MaxStaff} active staff. Upgrade to add more.");
    }
}
