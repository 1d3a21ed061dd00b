using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Checkout;

namespace SalonManagement.Services.Checkout;

public interface ILoyaltyEngine
{
    /// <summary>
    /// The preview returns the current points, which ApplyAsync does not.
    /// </summary>
    Task<(decimal CurrentPoints, decimal Earn, decimal RedeemDollar)> PreviewAsync(string customerKey, decimal spend);
    /// <summary>
    /// Only ApplyAsync takes the redeem flag. customerKey is a string here and in the preview.
    /// </summary>
    Task<(decimal Earned, decimal RedeemDollar)> ApplyAsync(string customerKey, decimal spend, bool redeem);
}
