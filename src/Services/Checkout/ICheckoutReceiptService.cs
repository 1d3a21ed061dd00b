/*
 * Receipt handling: build the text from a transaction and ticket snapshot, store it under a
 * channel (default "Print") and an optional destination, and print a body.
 */
using SalonManagement.Data;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Checkout;

namespace SalonManagement.Services.Checkout;

public interface ICheckoutReceiptService
{
    Task<string> BuildAsync(CheckoutTransaction tx, CheckoutTicketSnapshot ticket);
    Task StoreAsync(CheckoutTransaction tx, CheckoutTicketSnapshot ticket, string channel = "Print", string? destination = null);
    void Print(string body, string salonName, string? printerName = null);
}
