/*
 * Lowercases the service category and name into one string and adds a fixed-price product for each
 * keyword group found in it. If nothing matches, it returns a single generic aftercare item, so
 * the list is never empty.
 */
namespace SalonManagement.Services.Checkout;

public sealed record RetailUpsellItem(string ProductName, string Reason, decimal Price);

public sealed class RetailUpsellEngine : IRetailUpsellEngine
{
    public IReadOnlyList<RetailUpsellItem> Recommend(string? serviceCategory, string? serviceName)
    {
        // Null inputs interpolate as empty text, so two nulls give a single space and only the
        // fallback item.
        var s = $"{serviceCategory} {serviceName}".ToLowerInvariant();
        var items = new List<RetailUpsellItem>();

        // The checks are independent substring tests, so several items can be added. "pedicure"
        // adds both Cuticle Oil and Foot Cream.
        if (s.Contains("color") || s.Contains("tint") || s.Contains("highlight"))
            items.Add(new RetailUpsellItem("Color Shampoo", "Protects color services", 22m));
        if (s.Contains("keratin") || s.Contains("smoothing") || s.Contains("treatment"))
            items.Add(new RetailUpsellItem("Maintenance Kit", "Extends keratin results", 48m));
        if (s.Contains("manicure") || s.Contains("pedicure") || s.Contains("nail"))
            items.Add(new RetailUpsellItem("Cuticle Oil", "After-care for nail services", 12m));
        if (s.Contains("pedicure"))
            items.Add(new RetailUpsellItem("Foot Cream", "Pairs with pedicure", 16m));
        if (items.Count == 0)
            items.Add(new RetailUpsellItem("Salon Aftercare Spray", "Recommended with today's service", 18m));

        return items;
    }
}
