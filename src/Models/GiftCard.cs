namespace SalonManagement.Models;

/// <summary>
/// A gift card. The balance is recomputed from Transactions; CurrentBalance keeps the last
/// result. Source "LOCAL" = sold on this desk; ExternalId is the cloud id once linked.
/// </summary>
public class GiftCard
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    public decimal InitialValue { get; set; }
    public decimal CurrentBalance { get; set; }
    public decimal PromotionBonus { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? ExpiresAt { get; set; }
    public DateTime? SoldAt { get; set; }
    public int? BatchId { get; set; }
    public string PurchaserName { get; set; } = string.Empty;
    public string PurchaserPhone { get; set; } = string.Empty;
    public string RecipientName { get; set; } = string.Empty;
    public string RecipientPhone { get; set; } = string.Empty;
    public string RecipientEmail { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
    public int? SoldByEmployeeId { get; set; }
    public string Source { get; set; } = "LOCAL";

    public ICollection<GiftCardTransaction> Transactions { get; set; } = new List<GiftCardTransaction>();
}
