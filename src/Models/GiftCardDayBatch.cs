using System;

namespace SalonManagement.Models;

/// <summary>
/// Local copy of a cloud closeout batch for back-office log lookups (receipt #).
/// </summary>
public class GiftCardDayBatch
{
    /// <summary>
    /// Uses local time in ClosedAt, unlike the UTC timestamps on transactions.
    /// </summary>
    public int Id { get; set; }
    public DateTime BusinessDate { get; set; }
    public int SoldCount { get; set; }
    public decimal SoldAmount { get; set; }
    public decimal BonusAmount { get; set; }
    public int RedeemCount { get; set; }
    public decimal RedeemAmount { get; set; }
    public DateTime ClosedAt { get; set; } = DateTime.Now;
    public string ClosedBy { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
