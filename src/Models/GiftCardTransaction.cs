using System;
using System.Linq;

namespace SalonManagement.Models;

/// <summary>
/// One append-only money movement on a certificate.
///
/// Kind separates real money changes from bookkeeping rows:
///   SALE     — liability created (balance goes UP)
///   REDEEM   — money consumed at a visit
///   ADJUST   — signed correction (may be positive or negative)
///   VOID     — reverses a single prior redeem by RedeemId
///
/// Balance is ALWAYS recomputed from the full transaction list minus voids —
/// balance_after is audit history, never the running truth.
/// </summary>
public class GiftCardTransaction
{
    public int Id { get; set; }
    public int GiftCardId { get; set; }

    /// <summary>"SALE" | "REDEEM" | "ADJUST" | "VOID".</summary>
    public string Kind { get; set; } = GiftCardKinds.Redeem;

    /// <summary>Absolute value actually moved. Balance effect comes from Kind.</summary>
    public decimal AmountUsed { get; set; }

    public int? ServiceId { get; set; }
    public int? EmployeeId { get; set; }
    public int? BatchId { get; set; }

    public string PaymentMethod { get; set; } = string.Empty;

    /// <summary>"LOCAL" = created on this machine.</summary>
    public string Source { get; set; } = "LOCAL";

    /// <summary>Staff-facing audit line.</summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Cloud bridge row id (Supabase gift_card_redemptions.id) once pushed or linked.
    /// REDEEM rows start empty → "pending". Legacy pre-sync rows use "local-only".
    /// </summary>
    public string ExternalRef { get; set; } = string.Empty;

    /// <summary>
    /// Stable identity for this REDEEM event — the dedup key against cloud rows.
    /// New local rows are "desk-r-{guid}"; legacy rows are backfilled as
    /// "desk-r-txn-{Id}". Empty for non-REDEEM rows.
    /// </summary>
    public string RedeemId { get; set; } = string.Empty;

    public GiftCard? GiftCard { get; set; }
    public Service? Service { get; set; }
    public Employee? Employee { get; set; }

    /// <summary>Running balance AFTER this row. Audit only — recompute, do not trust.</summary>
    public decimal BalanceAfter { get; set; }

    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public static class GiftCardKinds
{
    public const string Sale = "SALE";
    public const string Redeem = "REDEEM";
    public const string Adjust = "ADJUST";
    public const string Void = "VOID";

    /// <summary>RedeemIds that currently have at least one VOID pointing at them.</summary>
    public static System.Collections.Generic.HashSet<string> VoidedRedeemIds(
        System.Collections.Generic.IEnumerable<GiftCardTransaction> rows)
    {
        // A VOID with a blank RedeemId points at nothing, so it is left out. Matching ignores
        // case, so "desk-r-AB" and "desk-r-ab" are the same key.
        return rows
            .Where(r => r.Kind == Void && !string.IsNullOrWhiteSpace(r.RedeemId))
            .Select(r => r.RedeemId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True only for a REDEEM that is NOT voided — i.e. a usable coupon.</summary>
    public static bool IsOpenRedeem(GiftCardTransaction row,
        System.Collections.Generic.ISet<string> voidedRedeemIds)
        => row.Kind == Redeem
           && (string.IsNullOrWhiteSpace(row.RedeemId)
               || !voidedRedeemIds.Contains(row.RedeemId));
}

public static class GiftCardCloud
{
    /// <summary>
    /// These are marker values for ExternalRef. Anything else there is a cloud row id.
    /// </summary>
    public const string PendingRef = "pending";
    public const string LocalOnlyRef = "local-only";
    public const string VoidedRef = "voided";

    /// <summary>
    /// The ":N" format gives 32 hex digits with no dashes, for example "desk-r-" followed by 32 hex
    /// characters.
    /// </summary>
    public static string NewRedeemId() => $"desk-r-{Guid.NewGuid():N}";

    /// <summary>
    /// Deterministic, so the same transaction Id gets the same key if the backfill runs again.
    /// Transaction 42 becomes "desk-r-txn-42".
    /// </summary>
    public static string LegacyRedeemId(int transactionId) => $"desk-r-txn-{transactionId}";
}
