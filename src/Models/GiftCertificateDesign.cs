/*
 * Defines the print settings for a gift certificate and the fixed string keys for its orientation,
 * style and policy. Each key set has a Normalize method that maps stored text, case-insensitively,
 * to its canonical spelling and falls back to Portrait, Standard or Classic for null or unknown
 * input. The design's computed flags also compare case-insensitively, so a value saved as
 * "landscape" still reads as landscape.
 */
using System;

namespace SalonManagement.Models;

/// <summary>
/// Read-only branding bundle passed to the gift-certificate print/preview pipeline.
/// </summary>
public sealed class GiftCertificateDesign
{
    public string Orientation { get; set; } = GiftCertificateOrientations.Portrait;
    public string Style { get; set; } = GiftCertificateStyles.Classic;
    public string SalonName { get; set; } = "Salon";
    public string? CustomText { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public bool ShowPolicy { get; set; } = true;
    public string PolicyKind { get; set; } = GiftCertificatePolicies.Standard;
    public string? PolicyText { get; set; }
    /// <summary>Named Windows printer, or null/empty for the default printer / PDF preview.</summary>
    public string? PrinterName { get; set; }

    /// <summary>
    /// Any Orientation other than Landscape, including null or a misspelling, counts as portrait
    /// here.
    /// </summary>
    public bool IsLandscape =>
        string.Equals(Orientation, GiftCertificateOrientations.Landscape, StringComparison.OrdinalIgnoreCase);
    public bool IsCustom =>
        string.Equals(Style, GiftCertificateStyles.Custom, StringComparison.OrdinalIgnoreCase);
    public bool IsPolicyCustom =>
        string.Equals(PolicyKind, GiftCertificatePolicies.Custom, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only the NoExpire policy kind makes this true; ShowPolicy has no effect on it.
    /// </summary>
    public bool NeverExpires =>
        string.Equals(PolicyKind, GiftCertificatePolicies.NoExpire, StringComparison.OrdinalIgnoreCase);
}

public static class GiftCertificateOrientations
{
    public const string Portrait = "Portrait";
    public const string Landscape = "Landscape";

    /// <summary>
    /// "LANDSCAPE" gives Landscape; anything else, null included, gives Portrait.
    /// </summary>
    public static string Normalize(string? value)
        => string.Equals(value, Landscape, StringComparison.OrdinalIgnoreCase)
            ? Landscape
            : Portrait;
}

public static class GiftCertificatePolicies
{
    public const string Standard = "Standard";
    public const string NoExpire = "NoExpire";
    public const string Custom = "Custom";

    public static readonly string[] All = { Standard, NoExpire, Custom };

    public static string Normalize(string? value)
    {
        // Example: "noexpire" passes this check and the Find returns "NoExpire"; "Gold" or null
        // matches no key and returns Standard.
        if (!Array.Exists(All, k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase)))
            return Standard;
        return Array.Find(All, k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase)) ?? Standard;
    }
}

public static class GiftCertificateStyles
{
    public const string Classic = "Classic";
    public const string Christmas = "Christmas";
    public const string NewYear = "NewYear";
    public const string Birthday = "Birthday";
    public const string Valentine = "Valentine";
    public const string ThankYou = "ThankYou";
    public const string Custom = "Custom";

    public static readonly string[] All =
    {
        Classic, Christmas, NewYear, Birthday, Valentine, ThankYou, Custom
    };

    /// <summary>
    /// The ! is backed by the Exists check, which guarantees that Find returns a match, for example
    /// "birthday" gives "Birthday" and an unknown key gives Classic.
    /// </summary>
    public static string Normalize(string? value)
        => Array.Exists(All, k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase))
            ? Array.Find(All, k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase))!
            : Classic;
}

/// <summary>Key + English label for the print-style picker.</summary>
public sealed class GiftStyleChoice
{
    public string Key { get; init; } = GiftCertificateStyles.Classic;
    public string Label { get; init; } = GiftCertificateStyles.Classic;
    public bool IsSelected { get; init; }
}
