/*
 * Prints gift card sale and redeem slips, plus a test slip, on the salon's receipt printer through
 * WPF printing. Each public method loads the salon settings first. Sale and redeem slips are
 * skipped when gift receipt printing is off. Otherwise they are built as plain text lines: Header
 * adds the title, time and masked code, the method adds its own amounts, and Footer adds expiry
 * and staff. The text then goes to Print with the salon name and configured printer. Print reports
 * failure as false and does not throw.
 */
using System.Printing;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// The owner/desk copy of a gift card sale or redeem on the receipt printer
/// (SalonSettings.ReceiptPrinterName), printed like the checkout receipt.
/// </summary>
public sealed class ReceiptTicketPrintService : IReceiptTicketPrintService
{
    private readonly ISalonSettingsRepository _settings;

    public ReceiptTicketPrintService(ISalonSettingsRepository settings) => _settings = settings;

    public async Task<bool> PrintGiftSaleAsync(GiftCard card, string soldBy)
    {
        var s = await _settings.GetAsync();
        // When printing is off, the result is false, the same value a failed print returns.
        if (!s.GiftReceiptPrintEnabled) return false;
        var sb = Header("GIFT CARD SALE", card);
        sb.AppendLine($"Amount  {card.InitialValue:C}");
        // The bonus line appears only for a positive bonus.
        if (card.PromotionBonus > 0) sb.AppendLine($"Bonus  {card.PromotionBonus:C}");
        sb.AppendLine($"Balance  {card.CurrentBalance:C}");
        if (!string.IsNullOrWhiteSpace(card.PaymentMethod)) sb.AppendLine($"Paid by  {card.PaymentMethod}");
        if (!string.IsNullOrWhiteSpace(card.PurchaserName)) sb.AppendLine($"Buyer  {card.PurchaserName}");
        if (!string.IsNullOrWhiteSpace(card.RecipientName)) sb.AppendLine($"For  {card.RecipientName}");
        return Print(Footer(sb, card, soldBy), s.SalonName, s.ReceiptPrinterName);
    }

    public async Task<bool> PrintGiftRedeemAsync(GiftCard card, decimal redeemed, string soldBy)
    {
        var s = await _settings.GetAsync();
        if (!s.GiftReceiptPrintEnabled) return false;
        var sb = Header("GIFT CARD REDEEM", card);
        sb.AppendLine($"Redeemed  {redeemed:C}");
        sb.AppendLine($"Remaining  {card.CurrentBalance:C}");
        return Print(Footer(sb, card, soldBy), s.SalonName, s.ReceiptPrinterName);
    }

    /// <summary>A sample slip that ignores the on/off setting, to check the printer.</summary>
    public async Task<bool> PrintTestAsync()
    {
        var s = await _settings.GetAsync();
        // The test slip bypasses GiftReceiptPrintEnabled but uses the same printer choice as real
        // slips.
        return Print($"TEST RECEIPT\n{DateTime.Now:g}\nReceipt printer OK", s.SalonName, s.ReceiptPrinterName);
    }

    private static StringBuilder Header(string title, GiftCard card)
    {
        var sb = new StringBuilder();
        sb.AppendLine(title);
        // The "g" format is the current culture's short date and time. It is the time of printing,
        // not a time stored on the card.
        sb.AppendLine(DateTime.Now.ToString("g"));
        sb.AppendLine($"Card  {Mask(card.Code)}");
        return sb;
    }

    private static string Footer(StringBuilder sb, GiftCard card, string soldBy)
    {
        if (card.ExpiresAt is { } exp) sb.AppendLine($"Expires  {exp:d}");
        sb.AppendLine($"Staff  {soldBy}");
        return sb.ToString();
    }

    /// <summary>The last four characters only, as the gift screens show a code.</summary>
    private static string Mask(string code)
    {
        var c = (code ?? string.Empty).Trim();
        // The number of dots is the code length minus four, capped at eight. "GC12345" (7 chars)
        // gives 3 dots + "2345", and a 20-character code gives 8 dots + its last four. A code of
        // four or fewer characters shows only "••••".
        return c.Length <= 4 ? "••••" : new string('•', Math.Min(8, c.Length - 4)) + c[^4..];
    }

    private static bool Print(string body, string salonName, string? printerName)
    {
        try
        {
            // A page width of 280 device-independent units keeps the text in a narrow receipt
            // column.
            var fd = new FlowDocument { PageWidth = 280, FontFamily = new FontFamily("Segoe UI"), FontSize = 12 };
            fd.Blocks.Add(new Paragraph(new Run(salonName)) { FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 16 });
            fd.Blocks.Add(new Paragraph(new Run(body)));

            var pd = new PrintDialog();
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                // Looks up the named queue on the local print server. If the lookup throws, the
                // name is cleared so the dialog is shown.
                try { pd.PrintQueue = new LocalPrintServer().GetPrintQueue(printerName.Trim()); }
                catch { printerName = null; } // not installed: ask with the dialog instead
            }

            // When a named printer was found, no dialog appears. Otherwise the user must confirm
            // the dialog, and cancelling returns false.
            if (string.IsNullOrWhiteSpace(printerName) && pd.ShowDialog() != true)
                return false;

            // Uses the printer's printable height, or 600 when the driver reports none.
            fd.PageHeight = pd.PrintableAreaHeight > 0 ? pd.PrintableAreaHeight : 600;
            // "Gift receipt" is the print job name, and the test slip uses it too.
            pd.PrintDocument(((IDocumentPaginatorSource)fd).DocumentPaginator, "Gift receipt");
            return true;
        }
        catch (Exception)
        {
            // A printer problem never fails the sale or redeem it records.
            return false;
        }
    }
}
