/*
 * Defines the gift-card records exchanged with the cloud wallet: the full card, a public balance
 * answer, a page of changes since a poll, and the outcome of a write. CloudGiftCardDto reconciles
 * two column namings through its resolved properties. CloudGiftCardWriteResult is built through
 * three factories, each pairing a CloudWriteKind with a card or a message.
 */
#nullable enable

namespace SalonManagement.Services.Interfaces;

public sealed class CloudGiftCardDto
{
    public string? Id { get; set; }
    public string? Code { get; set; }
    public decimal Amount { get; set; }
    public decimal Balance { get; set; }
    public string? Status { get; set; }
    public string? RecipientName { get; set; }
    public string? RecipientPhone { get; set; }
    public string? RecipientEmail { get; set; }
    public string? PurchaserName { get; set; }
    public string? PurchaserPhone { get; set; }

    public string? SalonId { get; set; }

    public string? LocalId { get; set; }

    public string? Source { get; set; }
    public string? BarcodeDigits { get; set; }
    public System.DateTime? ExpiresAt { get; set; }
    public string? Message { get; set; }
    public System.DateTime UpdatedUtc { get; set; }
    public System.DateTime CreatedUtc { get; set; }

    // Compatibility fields for hub builds that named these columns explicitly.
    public decimal CurrentBalance { get; set; }
    public decimal InitialValue { get; set; }

    /// <summary>Set by the desk, never by the hub: true when the lookup itself failed.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsLookupError { get; set; }

    /// <summary>
    /// Falls back to CurrentBalance only when Balance is zero: Balance 0 with CurrentBalance 25
    /// gives 25, while both zero gives 0.
    /// </summary>
    public decimal ResolvedBalance => Balance != 0 ? Balance : CurrentBalance;

    /// <summary>
    /// Tries Amount, then InitialValue, then the resolved balance: Amount 0, InitialValue 0 and
    /// Balance 40 give 40.
    /// </summary>
    public decimal ResolvedValue => Amount != 0 ? Amount : InitialValue != 0 ? InitialValue : ResolvedBalance;
}

/// <summary>Public balance answer; never carries the card's id or code.</summary>
public sealed class CloudGiftCardBalanceDto
{
    public bool Ok { get; set; }
    public string MaskedCode { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal Balance { get; set; }
    public string Status { get; set; } = string.Empty;
    public System.DateTime? ExpiresAt { get; set; }
}

/// <summary>One page of card changes since the previous poll.</summary>
public sealed class CloudGiftCardChangedDto
{
    public System.DateTime ServerTime { get; set; }

    /// <summary>
    /// A timestamp used as the revision marker for this page of changes.
    /// </summary>
    public System.DateTime Revision { get; set; }

    /// <summary>
    /// Nullable, so a page may arrive with no list at all, not just an empty one.
    /// </summary>
    public List<CloudGiftCardDto>? Items { get; set; }
}

/// <summary>Outcome of a wallet write.</summary>
public sealed record CloudGiftCardWriteResult(CloudWriteKind Kind, CloudGiftCardDto? Card, string Message)
{
    /// <summary>
    /// Success carries the card and an empty message.
    /// </summary>
    public static CloudGiftCardWriteResult Ok(CloudGiftCardDto card) =>
        new(CloudWriteKind.Success, card, string.Empty);

    /// <summary>
    /// Conflict carries no card, only the message explaining the clash.
    /// </summary>
    public static CloudGiftCardWriteResult Taken(string message) =>
        new(CloudWriteKind.Conflict, null, message);

    /// <summary>
    /// Offline uses a fixed message and no card.
    /// </summary>
    public static CloudGiftCardWriteResult Down() =>
        new(CloudWriteKind.Offline, null, "Cloud wallet is offline.");
}
