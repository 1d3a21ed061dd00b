/*
 * Synchronous checkout math that combines service, retail, deposit, discount, tip and tax-rate
 * percent into one totals object.
 */
using SalonManagement.Models.Checkout;

namespace SalonManagement.Services.Checkout;

public interface ICheckoutCalculator
{
    CheckoutTotals Compute(decimal serviceTotal, decimal retailTotal, decimal depositPaid,
        decimal discount, decimal tip, decimal taxRatePercent);
}
