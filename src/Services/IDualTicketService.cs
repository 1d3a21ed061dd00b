/*
 * Persists a dual-ticket request in a cancellable call that returns a string, and builds receipt
 * add-on text from dual revenue lines.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Services.Checkout;

namespace SalonManagement.Services;

public interface IDualTicketService
{
    Task<string> PersistAsync(DualTicketPersistRequest request, CancellationToken cancellationToken = default);
    string BuildReceiptAddon(IReadOnlyList<DualRevenueLine> lines);
}
