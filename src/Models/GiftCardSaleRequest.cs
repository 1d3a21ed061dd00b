namespace SalonManagement.Models;

/// <summary>What the desk fills in to sell a gift certificate or a physical 6832 card.</summary>
public sealed class GiftCardSaleRequest
{
    public decimal Amount { get; init; }
    public decimal Bonus { get; init; }
    public string PurchaserName { get; init; } = string.Empty;
    public string PurchaserPhone { get; init; } = string.Empty;
    public string RecipientName { get; init; } = string.Empty;
    public string RecipientPhone { get; init; } = string.Empty;
    public string RecipientEmail { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string PaymentMethod { get; init; } = string.Empty;
    public int? SoldByEmployeeId { get; init; }
    public DateTime? ExpiresAt { get; init; }
    /// <summary>Scanned physical card code; a certificate gets a generated code when empty.</summary>
    public string? Code { get; init; }
    public bool IsPhysicalCard { get; init; }
}
