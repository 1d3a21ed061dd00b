using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>Prepaid card sold at the desk.</summary>
public interface IGiftCardService
{
    Task<GiftCard> CreateAsync(decimal amount, decimal bonus = 0m, DateTime? expiresAt = null);

    /// <summary>Sell a card at the desk.</summary>
    Task<GiftCard> SellAsync(GiftCardSaleRequest request);

    Task<GiftCard?> LookupAsync(string code);

    Task<GiftCard?> LookupAnywhereAsync(string code);

    /// <summary>Redeem up to the balance.</summary>
    Task<GiftCard?> RedeemAsync(string code, decimal amount, int? serviceId = null, int? employeeId = null);

    /// <summary>Undo the most recent un-voided redemption.</summary>
    Task<GiftCard?> VoidLastRedeemAsync(string code, int? employeeId = null);

    /// <summary>The most recent un-voided redemption against this card, or null (read-only companion to <see cref="VoidLastRedeemAsync"/>).</summary>
    Task<GiftCardTransaction?> GetLastUnvoidedRedeemAsync(string code);

    Task<IReadOnlyList<GiftCard>> ListAsync();

    /// <summary>One business day of gift-card money (sold + redeemed).</summary>
    Task<GiftCardDayReport> GetDayReportAsync(DateTime day);

    /// <summary>Lock a business day's gift-card report.</summary>
    Task<GiftCardDayBatch> CloseDayBatchAsync(DateTime day, string closedBy);

    /// <summary>What gets encoded into the card's barcode/QR (for printing on the front).</summary>
    string GetQrPayload(GiftCard card);

    Task<int> SyncCloudWalletAsync();

    Task<GiftCardPublicBalance> CheckPublicBalanceAsync(string code, string pin);

    /// <summary>
    /// Trims, strips every space and an optional "GIFTCARD:" scan prefix, then upper-cases; a null
    /// input is treated as empty, so the result is never null.
    /// </summary>
    static string NormalizeCode(string raw)
    {
        var s = (raw ?? string.Empty).Trim().Replace(" ", "", StringComparison.Ordinal);
        if (s.StartsWith("GIFTCARD:", StringComparison.OrdinalIgnoreCase))
            s = s["GIFTCARD:".Length..].Trim();
        // 7-digit codes normalize to GIFT-xxxxx-xx; other digit codes are kept as typed.
        if (s.Length == 7 && s.All(char.IsAsciiDigit))
            return $"GIFT-{s[..5]}-{s[5..]}";
        // Rewrites any casing of the "gift-" prefix so the value matches the upper-cased form
        // returned below.
        if (s.StartsWith("gift-", StringComparison.OrdinalIgnoreCase))
            s = "GIFT-" + s[5..];
        return s.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Digits only, taken after normalization, so "GIFT-12345-67" yields "1234567".
    /// </summary>
    static string DigitCode(string raw) => new string(NormalizeCode(raw).Where(char.IsAsciiDigit).ToArray());

    static bool IsPhysicalCardCode(string raw)
    {
        var digits = DigitCode(raw);
        // Requires both the "6832" prefix and at least eight digits; a shorter digit run with that
        // prefix is not treated as a physical card.
        return digits.StartsWith("6832", StringComparison.Ordinal) && digits.Length >= 8;
    }

    static string NormalizePhysicalCode(string raw)
    {
        var digits = DigitCode(raw);
        // Eight or more digits are kept as bare digits; anything shorter falls back to the GIFT-
        // style normalized code.
        return digits.Length >= 8 ? digits : NormalizeCode(raw);
    }
}

public sealed class GiftCardPublicBalance
{
    public string MaskedCode { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal Balance { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
}

public sealed class GiftCardDayReport
{
    public DateTime BusinessDate { get; set; }
    public int SoldCount { get; set; }
    public decimal SoldAmount { get; set; }
    public decimal BonusAmount { get; set; }
    public int RedeemCount { get; set; }
    public decimal RedeemAmount { get; set; }
    public bool IsClosed { get; set; }
    public DateTime? ClosedAt { get; set; }
    public string ClosedBy { get; set; } = string.Empty;
    public IReadOnlyList<GiftCardTransaction> Records { get; set; } = Array.Empty<GiftCardTransaction>();
}
