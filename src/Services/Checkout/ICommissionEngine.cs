/*
 * Stores commission data for a checkout transaction together with its tip allocation records.
 */
using SalonManagement.Data;
using SalonManagement.Models.Checkout;
using SalonManagement.Services;

namespace SalonManagement.Services.Checkout;

public interface ICommissionEngine
{
    Task StoreAsync(CheckoutTransaction tx, IReadOnlyList<TipAllocationRecord> tips);
}
