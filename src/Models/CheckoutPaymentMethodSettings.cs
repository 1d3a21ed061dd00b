using System.Text.Json;
using SalonManagement.Models.Checkout;

namespace SalonManagement.Models;

/// <summary>
/// Which checkout payment tiles the desk shows (stored as a JSON array of method names).
/// Empty or unreadable stored value means every method is offered.
/// </summary>
public static class CheckoutPaymentMethodSettings
{
    /// <summary>Stable order for the checkout tiles.</summary>
    public static readonly CheckoutPaymentMethod[] All =
    {
        CheckoutPaymentMethod.CreditCard,
        CheckoutPaymentMethod.Cash,
        CheckoutPaymentMethod.Venmo,
        CheckoutPaymentMethod.Zelle,
        CheckoutPaymentMethod.CashApp,
        CheckoutPaymentMethod.GiftCard,
        CheckoutPaymentMethod.HouseAccount,
        CheckoutPaymentMethod.StripePayByLink,
        CheckoutPaymentMethod.StripeTapToPay
    };

    /// <summary>
    /// Always returns a nonempty set; unknown names are skipped and matching ignores case.
    /// </summary>
    public static HashSet<CheckoutPaymentMethod> Parse(string? json)
    {
        var set = new HashSet<CheckoutPaymentMethod>();
        if (string.IsNullOrWhiteSpace(json))
        {
            foreach (var m in All) set.Add(m);
            return set;
        }

        try
        {
            // A JSON null gives no names, which then falls through to offering every method.
            var names = JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
            foreach (var name in names)
            {
                if (Enum.TryParse<CheckoutPaymentMethod>(name, true, out var method))
                {
                    set.Add(method);
                }
            }
        }
        catch
        {
            // Unreadable value: offer everything rather than a dead desk.
        }

        if (set.Count == 0)
        {
            // An empty selection would strand every sale.
            foreach (var m in All) set.Add(m);
        }

        return set;
    }

    /// <summary>
    /// Names are sorted by enum value, not by the tile order in All; an empty input stores every
    /// method.
    /// </summary>
    public static string ToJson(IEnumerable<CheckoutPaymentMethod> methods)
    {
        var names = methods
            .Distinct()
            .OrderBy(m => (int)m)
            .Select(m => m.ToString())
            .ToArray();
        if (names.Length == 0)
        {
            names = All.Select(m => m.ToString()).ToArray();
        }

        return JsonSerializer.Serialize(names);
    }

    /// <summary>
    /// Parses the JSON on every call; parse once when checking several methods.
    /// </summary>
    public static bool IsEnabled(string? json, CheckoutPaymentMethod method) =>
        Parse(json).Contains(method);
}
