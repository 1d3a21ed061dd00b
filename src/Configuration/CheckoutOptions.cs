using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SalonManagement.Configuration;

/// <summary>
/// Percent settings are whole percentages, so 20 means 20%, not 0.2.
/// </summary>
public sealed class CheckoutOptions
{
    public const string SectionName = "Checkout";

    public bool Enabled { get; set; }
    public decimal PreferredTipPercent { get; set; } = 20;
    public decimal TaxRatePercent { get; set; } = 0;
    public decimal MembershipDiscountPercent { get; set; } = 10;
    public decimal LoyaltyEarnPerDollar { get; set; } = 1; // 1 point per $1
    /// <summary>
    /// Redemption rate: 100 points buy 5 currency units, so 250 points are worth 12.50 at
    /// proportional value.
    /// </summary>
    public decimal LoyaltyRedeemPoints { get; set; } = 100;
    public decimal LoyaltyRedeemValue { get; set; } = 5;
    public string ManagerApprovalCode { get; set; } = "2468";
    public string VenmoHandle { get; set; } = string.Empty;
    public string CashAppHandle { get; set; } = string.Empty;
    public string ZelleTarget { get; set; } = string.Empty;
    /// <summary>
    /// Method names match CheckoutPaymentMethod member names as text; renaming an enum member
    /// silently drops it from this list.
    /// </summary>
    public string[] SignatureRequiredMethods { get; set; } = { "CreditCard", "HouseAccount" };
}

/// <summary>
/// Fractions such as thresholds are shares of the frame from 0 to 1; 0.015 means 1.5% coverage.
/// </summary>
public sealed class MotionOptions
{
    public bool MotionSimulationEnabled { get; set; }
    public int MotionSimulationIntervalSeconds { get; set; } = 60;
    public bool MotionDetectionEnabled { get; set; } = true;
    public int MotionCameraIndex { get; set; }
    public string MotionCameraName { get; set; } = "";
    public double MotionLevelThreshold { get; set; } = 0.05;
    public int MotionCooldownSeconds { get; set; } = 12;
    // Auto-dismiss the arrival popup when the prospect leaves.
    public bool MotionDismissOnAbsenceEnabled { get; set; } = true;
    public int MotionAbsenceSeconds { get; set; } = 3;
    public int MotionAbsenceGraceSeconds { get; set; } = 10;
    public double MotionOccupancyThreshold { get; set; } = 0.015; // min person-mask coverage to count as "a person is here"
    // Leave threshold is lower than the arrival threshold (hysteresis).
    public double MotionOccupancyLeaveThreshold { get; set; } = 0.008;
    // Leave: occ must fall to ≤ this fraction of session peak (person stepped back / left view).
    public double MotionLeavePeakFraction { get; set; } = 0.35;
    public int MotionBaselineSampleCount { get; set; } = 2; // frames blended into the empty-seat baseline
    public bool MotionPreferLowCameraResolution { get; set; } = true;
    /// <summary>Motion-only fallback (used when occupancy cannot work): consecutive raw-motion frames to fire — 1 = first motion triggers.</summary>
    public int MotionArrivalMotionFrames { get; set; } = 1;
    /// <summary>Consecutive present-frames before OCCUPANCY fires — kills single-frame noise spikes (tune down to 1 for instant trigger).</summary>
    public int MotionArrivalOccupancyFrames { get; set; } = 2;
    /// <summary>Total stable frames required before first commit after warmup.</summary>
    public int MotionStableFramesRequired { get; set; }
    public int MotionStartupWarmupSeconds { get; set; }
    /// <summary>Require arm-in-progress delta on top of absolute occupancy (reduces ambient noise triggers).</summary>
    public bool MotionArrivalRequireOccupancyDelta { get; set; }
    public bool MotionFastApproachEnabled { get; set; } = true;
    public bool MotionArrivalUseOccupancy { get; set; } = true;
    public double MotionArrivalOccupancyDelta { get; set; } = 0.008;
}

public static class MotionOptionsStore
{
    public static string AppSettingsPath => SalonCheckinApiOptionsStore.AppSettingsPath;

    private static readonly JsonSerializerOptions JsonWrite = new() { WriteIndented = true };

    /// <summary>Persists the selected camera to the top-level <c>Kiosk</c> section.</summary>
    public static void SaveCamera(MotionOptions options, int index, string name)
    {
        options.MotionCameraIndex = Math.Max(0, index);
        options.MotionCameraName  = (name ?? string.Empty).Trim();

        try
        {
            // Rewrites the whole file while keeping unrelated sections; a root that is not a JSON
            // object leaves the file untouched.
            JsonNode root = File.Exists(AppSettingsPath)
                ? JsonNode.Parse(File.ReadAllText(AppSettingsPath)) ?? new JsonObject()
                : new JsonObject();
            if (root is not JsonObject rootObj) return;

            // A missing or non-object Kiosk value is replaced by a fresh object holding only the
            // camera keys.
            JsonObject kiosk = rootObj["Kiosk"] as JsonObject ?? new JsonObject();
            kiosk["MotionCameraIndex"] = options.MotionCameraIndex;
            kiosk["MotionCameraName"]  = options.MotionCameraName;
            rootObj["Kiosk"] = kiosk;

            File.WriteAllText(AppSettingsPath, rootObj.ToJsonString(JsonWrite));
        }
        catch
        {
            // Persistence is best-effort; the in-memory options are already updated.
        }
    }
}
