/*
 * Records a checkout analytics event by kind and payload, optionally linked to a transaction or
 * turn.
 */
using System.Text.Json;
using SalonManagement.Data;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Checkout;

namespace SalonManagement.Services.Checkout;

public interface ICheckoutAnalytics
{
    Task TrackAsync(CheckoutAnalyticsKind kind, int? transactionId, int? turnId, string payload);
}
