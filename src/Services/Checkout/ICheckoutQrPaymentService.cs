/*
 * Builds a QR payment payload string from payment method, amount and ticket number.
 */
using SalonManagement.Models.Checkout;

namespace SalonManagement.Services.Checkout;

public interface ICheckoutQrPaymentService
{
    string BuildPayload(CheckoutPaymentMethod method, decimal amount, string ticketNumber);
}
