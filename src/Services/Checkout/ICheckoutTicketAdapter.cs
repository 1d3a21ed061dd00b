/*
 * Loads a checkout ticket snapshot for a turn and employee.
 */
namespace SalonManagement.Services.Checkout;

public interface ICheckoutTicketAdapter
{
    Task<CheckoutTicketSnapshot> LoadAsync(int turnId, int employeeId, CancellationToken cancellationToken = default);
}
