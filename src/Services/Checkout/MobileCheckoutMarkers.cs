/*
 * Fixed strings that mark a checkout as made from mobile, with checks for them. A note matches if
 * the value appears anywhere in it, and a payment reference matches only if it starts with the
 * prefix, ignoring case in both.
 */
namespace SalonManagement.Services.Checkout;

/// <summary>
/// Shared markers for checkout created from mobile.
/// </summary>
public static class MobileCheckoutMarkers
{
    public const string NotesValue = "MobileCheckout";
    public const string PaymentReferencePrefix = "mobile:";
    public const string ReceiptBanner = "*** CHECKOUT BY MOBILE ***";
    public const string CashierLabel = "Checkout by mobile";

    /// <summary>
    /// Null, empty or whitespace notes never count as mobile.
    /// </summary>
    public static bool IsMobileNotes(string? notes) =>
        !string.IsNullOrWhiteSpace(notes)
        && notes.Contains(NotesValue, StringComparison.OrdinalIgnoreCase);

    public static bool IsMobileReference(string? reference) =>
        !string.IsNullOrWhiteSpace(reference)
        && reference.StartsWith(PaymentReferencePrefix, StringComparison.OrdinalIgnoreCase);
}
