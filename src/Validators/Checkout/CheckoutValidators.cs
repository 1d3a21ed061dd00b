using SalonManagement.Models.Checkout;

namespace SalonManagement.Validators.Checkout;

/// <summary>
/// Validation rules for checkout payments, tip allocation,
/// refunds, and signatures.
/// </summary>
public static class CheckoutValidators
{
    /// <summary>
    /// Lets sums go over by less than a cent. On a 50.00 total, 50.009 passes and 50.01 fails.
    /// </summary>
    private const decimal Tolerance = 0.009m;

    /// <summary>Validates payments against the ticket total.</summary>
    public static string? Payments(decimal grandTotal, IReadOnlyList<decimal> amounts)
    {
        if (amounts.Count == 0) return "Add at least one payment.";
        if (amounts.Any(a => a <= 0)) return "Each payment must be greater than zero.";
        // Only overpayment is rejected. A sum below the total passes, so partial payment is
        // allowed.
        return amounts.Sum() > grandTotal + Tolerance ? "Payments cannot exceed the grand total." : null;
    }

    /// <summary>Validates that allocated tips match the tip total within two cents.</summary>
    public static string? TipAllocations(decimal tipTotal, IReadOnlyList<decimal> shares)
    {
        if (tipTotal < 0) return "Tip cannot be negative.";
        // A zero tip needs no shares at all.
        if (tipTotal == 0) return null;
        if (shares.Count == 0) return "Allocate the tip to at least one stylist.";
        return Math.Abs(shares.Sum() - tipTotal) > 0.02m
            ? "Allocated tips must equal the total tip."
            : null;
    }

    /// <summary>Validates a partial refund, or a full void when <paramref name="isVoid"/> is <c>true</c>.</summary>
    public static string? Refund(decimal original, decimal refund, bool isVoid)
    {
        // A void passes with a zero refund, but it is still checked against the original.
        if (refund <= 0 && !isVoid) return "Enter a refund amount.";
        return refund > original + Tolerance ? "Refund cannot exceed the original total." : null;
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="method"/> requires a signature,
    /// based on the configured payment methods that need a signature.
    /// </summary>
    public static bool RequiresSignature(CheckoutPaymentMethod method, IEnumerable<string> required)
    {
        // Compares against the enum member name, ignoring case. Renaming a member changes which
        // configured names match.
        return required.Any(name => string.Equals(name, method.ToString(), StringComparison.OrdinalIgnoreCase));
    }
}
