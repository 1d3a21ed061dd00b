/*
 * Refunds or voids an amount on a transaction for an employee, with optional reason and approval
 * code, and returns a string.
 */
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Checkout;

namespace SalonManagement.Services.Checkout;

public interface IRefundEngine
{
    Task<string> ProcessAsync(int transactionId, decimal amount, bool isVoid, string? reason,
        string? approvalCode, int employeeId);
}
