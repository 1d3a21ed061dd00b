using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Checkout;

namespace SalonManagement.Services.Checkout;

public interface IMembershipEngine
{
    /// <summary>
    /// Returns Qualifies, DiscountAmount and AlreadyMember together for the given spend.
    /// </summary>
    Task<(bool Qualifies, decimal DiscountAmount, bool AlreadyMember)> EvaluateAsync(string customerKey, decimal serviceTotal);
    /// <summary>
    /// discountPercent is a decimal. Nothing is returned.
    /// </summary>
    Task EnrollAsync(string customerKey, decimal discountPercent);
}
