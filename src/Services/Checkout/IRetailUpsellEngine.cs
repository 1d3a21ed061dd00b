/*
 * Synchronously recommends retail upsell items for a service category and service name.
 */
using System.Text.Json;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Checkout;

namespace SalonManagement.Services.Checkout;

public interface IRetailUpsellEngine
{
    IReadOnlyList<RetailUpsellItem> Recommend(string serviceCategory, string serviceName);
}
