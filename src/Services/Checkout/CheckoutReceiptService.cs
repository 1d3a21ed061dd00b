/*
 * Builds a plain-text checkout receipt from a transaction, its ticket snapshot and the salon
 * settings, then either saves it through the checkout repository or prints it as a WPF flow
 * document. StoreAsync calls BuildAsync, so a stored body carries the salon name and the time at
 * which it was stored. Print takes an already built body and a separately supplied salon name, and
 * sends them to a named print queue or to the printer the user picks in the print dialog.
 */
using System;
using System.Linq;
using System.Printing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Media;
using SalonManagement.Models.Checkout;
using SalonManagement.Repositories.Checkout;
using SalonManagement.Repositories.Interfaces;

namespace SalonManagement.Services.Checkout;

public sealed class CheckoutReceiptService : ICheckoutReceiptService
{
    private readonly ICheckoutRepository _repo;
    private readonly ISalonSettingsRepository _settings;

    public CheckoutReceiptService(ICheckoutRepository repo, ISalonSettingsRepository settings)
    {
        _repo = repo;
        _settings = settings;
    }

    public async Task<string> BuildAsync(CheckoutTransaction tx, CheckoutTicketSnapshot ticket)
    {
        var salon = await _settings.GetAsync();
        var sb = new StringBuilder();
        // The mobile banner appears when the notes are flagged or when any single payment
        // reference is flagged by MobileCheckoutMarkers.
        if (MobileCheckoutMarkers.IsMobileNotes(tx.Notes)
            || tx.Payments.Any(p => MobileCheckoutMarkers.IsMobileReference(p.ReferenceNumber)))
        {
            sb.AppendLine("*** CHECKOUT BY MOBILE ***");
            sb.AppendLine("Checkout by mobile");
            sb.AppendLine("------------------------------");
        }
        sb.AppendLine(salon.SalonName);
        // The timestamp is the moment the text is built, not a value from the transaction, in the
        // current culture's short date and time pattern.
        sb.AppendLine(DateTime.Now.ToString("g"));
        sb.AppendLine($"Ticket {tx.TicketNumber}");
        sb.AppendLine($"Customer {tx.CustomerName}");
        sb.AppendLine($"Tech {ticket.TechnicianName}");
        if (!string.IsNullOrWhiteSpace(ticket.PartnerName))
            sb.AppendLine($"Partner {ticket.PartnerName}");
        // Money uses the current culture's currency format, and discount and deposit lines get a
        // literal minus in front of it.
        sb.AppendLine($"Services {ticket.ServiceName}  {tx.ServiceTotal:C}");
        if (tx.RetailTotal > 0) sb.AppendLine($"Retail  {tx.RetailTotal:C}");
        if (tx.DiscountTotal > 0) sb.AppendLine($"Discounts  -{tx.DiscountTotal:C}");
        if (tx.TaxTotal > 0) sb.AppendLine($"Tax  {tx.TaxTotal:C}");
        if (tx.TipTotal > 0) sb.AppendLine($"Tip  {tx.TipTotal:C}");
        if (tx.DepositPaid > 0) sb.AppendLine($"Deposit paid  -{tx.DepositPaid:C}");
        sb.AppendLine($"Total  {tx.GrandTotal:C}");
        foreach (var p in tx.Payments)
            sb.AppendLine($"{FormatPaymentMethod(p.Method)}  {p.Amount:C}  {p.ReferenceNumber}".TrimEnd());
        // Earned loyalty is a whole number formatted with "0", while redeemed loyalty is shown as
        // currency.
        if (tx.LoyaltyEarned > 0) sb.AppendLine($"Loyalty earned  {tx.LoyaltyEarned:0}");
        if (tx.LoyaltyRedeemed > 0) sb.AppendLine($"Loyalty redeemed  {tx.LoyaltyRedeemed:C}");
        if (tx.MembershipJoined) sb.AppendLine("VIP membership enrolled today");
        // The rebook date is always 28 days after today; a receipt built on 1 March suggests 29
        // March.
        sb.AppendLine($"Rebook by {DateTime.Today.AddDays(28):d}");
        sb.AppendLine("Thank you");
        return sb.ToString();
    }

    /// <summary>
    /// Any method without a label here falls back to its enum member name.
    /// </summary>
    private static string FormatPaymentMethod(CheckoutPaymentMethod method) => method switch
    {
        CheckoutPaymentMethod.StripeTapToPay => "Tap to Pay",
        CheckoutPaymentMethod.StripePayByLink => "Pay by Link",
        CheckoutPaymentMethod.CreditCard => "Card",
        CheckoutPaymentMethod.CashApp => "Cash App",
        CheckoutPaymentMethod.GiftCard => "Gift card",
        CheckoutPaymentMethod.HouseAccount => "House account",
        _ => method.ToString()
    };

    /// <summary>
    /// The body is rebuilt here rather than passed in, and the record is saved with the given
    /// channel and destination.
    /// </summary>
    public async Task StoreAsync(CheckoutTransaction tx, CheckoutTicketSnapshot ticket, string channel = "Print", string? destination = null)
    {
        var body = await BuildAsync(tx, ticket);
        await _repo.AddReceiptAsync(new ReceiptRecord
        {
            CheckoutTransactionId = tx.Id,
            Channel = channel,
            Body = body,
            Destination = destination
        });
    }

    public void Print(string body, string salonName, string? printerName = null)
    {
        // A PageWidth of 280 device-independent units (1/96 inch each) suits a narrow receipt
        // roll. The height is set only after a printer is chosen.
        var fd = new FlowDocument
        {
            PageWidth = 280,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12
        };
        fd.Blocks.Add(new Paragraph(new Run(salonName)) { FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 16 });
        fd.Blocks.Add(new Paragraph(new Run(body)));

        var pd = new System.Windows.Controls.PrintDialog();
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            try
            {
                // If the queue lookup throws, for example for an unknown name, printerName is
                // cleared so the dialog is shown instead.
                var server = new LocalPrintServer();
                pd.PrintQueue = server.GetPrintQueue(printerName.Trim());
            }
            catch
            {
                printerName = null;
            }
        }

        // A named queue that was found skips the dialog; otherwise cancelling the dialog returns
        // without printing.
        if (string.IsNullOrWhiteSpace(printerName) && pd.ShowDialog() != true)
            return;

        // The page falls back to 600 units high when the dialog reports no printable height.
        fd.PageHeight = pd.PrintableAreaHeight > 0 ? pd.PrintableAreaHeight : 600;
        pd.PrintDocument(((IDocumentPaginatorSource)fd).DocumentPaginator, "Checkout receipt");
    }
}
