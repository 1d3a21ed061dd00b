/*
 * Returns the first failing rule's message for a split ticket, or null when all rules pass or
 * splitting is off.
 */
namespace SalonManagement.Validators;

/// <summary>Validates dual-artist revenue and tip allocation before persistence.</summary>
public static class DualTicketValidator
{
    /// <summary>Validates split ticket inputs.</summary>
    public static string? Validate(bool splitEnabled, decimal tipTotal, IReadOnlyList<decimal> serviceAmounts,
        IReadOnlyList<decimal> tipAmounts)
    {
        if (!splitEnabled) return null;
        if (serviceAmounts.Count < 2) return "Select at least two technicians to split revenue.";
        if (serviceAmounts.Any(a => a < 0) || tipAmounts.Any(a => a < 0))
            return "Revenue and tips cannot be negative.";
        // Checked only for a positive tip: 10.00 split as 6.00 and 3.97 misses by 0.03 and fails.
        return tipTotal > 0 && Math.Abs(tipAmounts.Sum() - tipTotal) > 0.02m
            ? "Allocated tips must equal the total tip."
            : null;
    }
}
