using System.Windows.Media.Imaging;
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Prints gift certificates.
/// </summary>
public interface IGiftCertificatePrintService
{
    /// <summary>
    /// Names of the local printer queues.
    /// </summary>
    IReadOnlyList<string> ListPrinters();

    /// <summary>
    /// Print the just-sold certificate.
    /// </summary>
    Task<bool> PrintAfterSaleAsync(GiftCard card);

    /// <summary>Balance-only label after a partial redeem.</summary>
    Task<bool> PrintRemainingAsync(GiftCard card);

    /// <summary>
    /// Print the card right away. <paramref name="remainingBalance"/> selects the
    /// remaining-balance layout over the original-purchase layout.
    /// </summary>
    Task<bool> PrintNowAsync(GiftCard card, bool remainingBalance);

    /// <summary>Verify printer connectivity with a test print.</summary>
    Task<bool> PrintTestAsync();

    /// <summary>
    /// Render a preview of the gift-card label.
    /// </summary>
    BitmapSource RenderPreview(GiftCard card, bool remainingBalance, GiftCertificateDesign design);

    /// <summary>
    /// Composes the validity / policy footer text of the card.
    /// </summary>
    string ComposePolicyFooter(GiftCard card, GiftCertificateDesign design);
}
