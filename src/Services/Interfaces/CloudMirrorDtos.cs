/*
 * Plain serializable shapes for a business day's payment mix: day totals, tip total, ticket count
 * and publish time, plus lines that each carry a method, label and amount.
 */
using System.Text.Json;

namespace SalonManagement.Services.Interfaces;

/// <summary>Payment mix row.</summary>
public sealed class CloudPayMixLineDto
{
    public string Method { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}

/// <summary>Payment mix for a business day.</summary>
public sealed class CloudPayMixDto
{
    public string BusinessDate { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public decimal TipTotal { get; set; }
    public int TicketCount { get; set; }
    public DateTime PublishedUtc { get; set; }
    public List<CloudPayMixLineDto> Lines { get; set; } = new();
}
