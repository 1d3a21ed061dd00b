/*
 * Completes a checkout draft on behalf of a cashier employee and returns a ticket scan result; it
 * also exposes an IsInternalClose flag.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Interfaces;
using SalonManagement.Views;

namespace SalonManagement.Services.Checkout;

public interface ICheckoutSessionService
{
    bool IsInternalClose { get; }
    Task<TicketScanResult> CompleteAsync(CheckoutDraft draft, int cashierEmployeeId);
}
