/*
 * Links the cloud subscription to workspace access. SyncAsync fetches the salon's profile, saves
 * it in the local store, and then refreshes workspace access from that store, so access follows
 * the cached state even when the fetch fails offline. The portal methods open the billing window
 * on a given URL, the profile's own billing URL, or the SMS purchase URL.
 */
using SalonManagement.Services.Onboarding;

namespace SalonManagement.Services.Subscription;

/// <summary>Cloud → cache → workspace access, and the billing / SMS purchase pages.</summary>
public sealed class SalonSubscriptionCoordinator
{
    private readonly SubscriptionApiClient _api;
    private readonly SubscriptionStateStore _store;
    private readonly WorkspaceSubscriptionAccess _access;
    private readonly BillingPortalLauncher _billing;
    private readonly SmsStoreWalletClient _smsWallet;

    public SalonSubscriptionCoordinator(
        SubscriptionApiClient api,
        SubscriptionStateStore store,
        WorkspaceSubscriptionAccess access,
        BillingPortalLauncher billing,
        SmsStoreWalletClient smsWallet)
    {
        _api = api;
        _store = store;
        _access = access;
        _billing = billing;
        _smsWallet = smsWallet;
    }

    /// <summary>Fetches and caches the profile; offline or unanswered, the last cached state stays. Then re-applies access.</summary>
    public async Task SyncAsync(string salonId)
    {
        var id = (salonId ?? string.Empty).Trim();
        try
        {
            // ConfigureAwait(true) resumes on the caller's context, so Refresh and its
            // AccessChanged event run there.
            var profile = await _api.GetProfileAsync(id).ConfigureAwait(true);
            // A null profile (no cloud or salon configured, an error status, or bad JSON) leaves
            // the cached profile untouched.
            if (profile is not null)
                _store.Save(id, profile);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Offline: keep the cached profile.
        }

        // Runs after success and after the caught network errors. Any other exception propagates,
        // and Refresh is skipped.
        _access.Refresh(id);
    }

    /// <summary>
    /// A blank URL falls back to the billing URL in the current profile.
    /// </summary>
    public void OpenBillingPortal(string? url)
        => _billing.Open(string.IsNullOrWhiteSpace(url) ? _access.Profile.BillingPortalUrl : url);

    public void OpenSmsPurchasePortal() => _billing.Open(_smsWallet.PurchaseUrl);
}
