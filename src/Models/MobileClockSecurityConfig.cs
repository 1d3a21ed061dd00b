using System;
using System.Text.Json;

namespace SalonManagement.Models;

/// <summary>
/// Rules for phone self-service clock in/out (the desk validates all of this —
/// the phone only submits lat/lon/accuracy/wifi).
///
/// Stored as JSON in Supabase <c>salon_settings.mobile_clock_security_json</c> and cached
/// locally.
/// </summary>
public sealed class MobileClockSecurityConfig
{
    /// <summary>Master switch — false = phone clock-in disabled entirely.</summary>
    public bool MobileClockEnabled { get; set; } = true;

    /// <summary>When true, mobile clock-in MUST pass a geofence OR a whitelisted Wi-Fi SSID.</summary>
    public bool RequireOnSite { get; set; }

    public double? Latitude { get; set; }
    public double? Longitude { get; set; }

    /// <summary>1–2000 m from the configured salon pin.</summary>
    public int GeofenceRadiusMeters { get; set; } = 150;

    /// <summary>Phone must self-report this accurate or better (0–500 m).</summary>
    public int MaxAccuracyMeters { get; set; } = 80;

    /// <summary>Max clock drift between phone and server (minutes).</summary>
    public int MaxClockSkewMinutes { get; set; } = 15;

    public bool RejectMockLocation { get; set; } = true;

    /// <summary>Comma-separated allowed SSIDs. Empty = disabled.</summary>
    public string? AllowedWifiSsids { get; set; }

    /// <summary>
    /// Case-insensitive reads accept both camelCase and PascalCase keys. Writes use camelCase.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Null, blank, malformed or literal "null" JSON all give the defaults. Parse errors are
    /// swallowed. Values are not range-checked until Normalize runs.
    /// </summary>
    public static MobileClockSecurityConfig Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new MobileClockSecurityConfig();
        try
        {
            return JsonSerializer.Deserialize<MobileClockSecurityConfig>(json, JsonOptions)
                   ?? new MobileClockSecurityConfig();
        }
        catch
        {
            return new MobileClockSecurityConfig();
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Modifies this instance in place and returns it for chaining. A zero or negative radius or
    /// skew resets to its default, while accuracy is only clamped, so 0 stays 0.
    /// </summary>
    public MobileClockSecurityConfig Normalize()
    {
        if (GeofenceRadiusMeters <= 0) GeofenceRadiusMeters = 150;
        if (GeofenceRadiusMeters > 2000) GeofenceRadiusMeters = 2000;
        if (MaxAccuracyMeters < 0) MaxAccuracyMeters = 0;
        if (MaxAccuracyMeters > 500) MaxAccuracyMeters = 500;
        if (MaxClockSkewMinutes <= 0) MaxClockSkewMinutes = 15;
        if (MaxClockSkewMinutes > 120) MaxClockSkewMinutes = 120;
        // An out-of-range coordinate becomes null on its own. The other coordinate can remain set.
        if (Latitude is < -90 or > 90) Latitude = null;
        if (Longitude is < -180 or > 180) Longitude = null;
        // Trims only the ends of the whole list, not each SSID between the commas.
        AllowedWifiSsids = string.IsNullOrWhiteSpace(AllowedWifiSsids)
            ? null
            : AllowedWifiSsids.Trim();
        return this;
    }
}
