/*
 * Checks how WorkspaceSubscriptionAccess turns the subscription profile saved for a salon id into
 * a feature access mode and a staff limit. SubscriptionStateStore saves profiles per salon id, and
 * Refresh reads only the profile stored under the id it is given. Trial profiles are also resolved
 * directly through SubscriptionAccessRules.
 */
using SalonManagement.Models.Subscription;
using SalonManagement.Services.Subscription;

namespace SalonManagement.Tests;

/// <summary>
/// XDG_DATA_HOME is a process-wide variable, so test classes in this collection must not run at the
/// same time.
/// </summary>
[CollectionDefinition("LocalAppData", DisableParallelization = true)]
public class LocalAppDataCollection { }

// The stores write under LocalApplicationData, which on Linux follows XDG_DATA_HOME: each test points
// it at a fresh temp folder.
[Collection("LocalAppData")]
public class SubscriptionTests : LocalAppDataTest
{
    [Fact]
    public void Access_comes_from_the_salons_own_profile_for_the_store_tester_id_too()
    {
        var store = new SubscriptionStateStore();
        var access = new WorkspaceSubscriptionAccess(store);
        store.Save("salon-1", new SalonSubscriptionProfile { Status = "active", MaxStaff = 2 });
        // The cache of one salon does not unlock another.
        access.Refresh("MSSTORE");
        // No profile has been saved under MSSTORE, so access is Blocked.
        Assert.Equal(FeatureAccessMode.Blocked, access.Mode);

        store.Save("MSSTORE", new SalonSubscriptionProfile { Status = "past_due", MaxStaff = 2 });
        access.Refresh("MSSTORE");
        // A past_due profile leaves the salon read-only, and in that mode adding staff is refused.
        Assert.Equal(FeatureAccessMode.ReadOnly, access.Mode);
        Assert.False(access.CanAddStaff(2).canAdd);
    }

    [Fact]
    public void Trial_is_full_inside_its_period_and_read_only_after_it()
    {
        var inside = new SalonSubscriptionProfile { Status = "trialing", TrialEndsAtUtc = DateTime.UtcNow.AddDays(3) };
        var past = new SalonSubscriptionProfile { Status = "trialing", TrialEndsAtUtc = DateTime.UtcNow.AddDays(-1) };
        Assert.Equal(FeatureAccessMode.Full, SubscriptionAccessRules.ResolveMode(inside));
        Assert.Equal(FeatureAccessMode.ReadOnly, SubscriptionAccessRules.ResolveMode(past));
    }

    [Fact]
    public void Staff_limit_refuses_one_employee_too_many()
    {
        var store = new SubscriptionStateStore();
        store.Save("salon-1", new SalonSubscriptionProfile { Status = "active", MaxStaff = 3 });
        var access = new WorkspaceSubscriptionAccess(store);
        access.Refresh("salon-1");

        Assert.True(access.CanAddStaff(2).canAdd);
        // The salon has 3 staff against a limit of 3, so adding is refused, and the message
        // mentions the limit.
        var (canAdd, message) = access.CanAddStaff(3);
        Assert.False(canAdd);
        Assert.Contains("3", message);
    }
}
