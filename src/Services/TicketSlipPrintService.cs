/*
 * Builds a narrow flow document for a client's ticket slip and sends it to a printer, returning
 * whether it printed. Print picks the service text, lays out the salon name, the ticket number,
 * the barcode image from RenderBarcodeImage and a details paragraph, then targets a named print
 * queue or asks through the print dialog. RenderBarcodeImage encodes the trimmed, upper-cased
 * ticket number as Code 39 pixels with ZXing and wraps them in a frozen bitmap.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SalonManagement.Services.Interfaces;
using ZXing;
using ZXing.Common;

namespace SalonManagement.Services;

/// <summary>
/// The ticket slip handed to the client: salon, ticket number as a Code 39 barcode (the form the
/// ticket scanner reads), client, technician and service, printed like the checkout receipt.
/// </summary>
public sealed class TicketSlipPrintService : ITicketSlipPrintService
{
    public bool Print(DayTicketRow ticket, string salonName, string technicianName, string adjustedService,
        string? printerName = null, bool allowPrinterDialog = true)
    {
        try
        {
            // Service text falls back in order: the adjusted service, then the ticket's services
            // text, then its single service name; blank or whitespace values are skipped.
            var service = !string.IsNullOrWhiteSpace(adjustedService) ? adjustedService
                : !string.IsNullOrWhiteSpace(ticket.ServicesText) ? ticket.ServicesText : ticket.ServiceName;
            var fd = new FlowDocument { PageWidth = 280, FontFamily = new FontFamily("Segoe UI"), FontSize = 12 };
            fd.Blocks.Add(new Paragraph(new Run(salonName)) { FontWeight = FontWeights.SemiBold, FontSize = 16 });
            fd.Blocks.Add(new Paragraph(new Run(ticket.TicketNumber)) { FontSize = 20, FontWeight = FontWeights.Bold });
            fd.Blocks.Add(new BlockUIContainer(new Image { Source = RenderBarcodeImage(ticket.TicketNumber), Width = 240, Height = 70 }));
            // A default activity time prints the current time instead, in short date and time
            // form.
            fd.Blocks.Add(new Paragraph(new Run(
                $"{ticket.CustomerName}\nTech {technicianName}\n{service}\n{(ticket.ActivityTime == default ? DateTime.Now : ticket.ActivityTime):g}")));

            var pd = new PrintDialog();
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                // A failed queue lookup clears printerName, so the check below treats it as no
                // printer chosen.
                try { pd.PrintQueue = new LocalPrintServer().GetPrintQueue(printerName.Trim()); }
                catch { printerName = null; } // not installed: the dialog, when allowed
            }

            // Returns false without printing when no usable printer name is left and the dialog is
            // either not allowed or not confirmed; a queue found by name never shows the dialog.
            if (string.IsNullOrWhiteSpace(printerName) && (!allowPrinterDialog || pd.ShowDialog() != true))
                return false;

            // Page height follows the printable area the dialog reports, or 600 when it reports
            // none.
            fd.PageHeight = pd.PrintableAreaHeight > 0 ? pd.PrintableAreaHeight : 600;
            pd.PrintDocument(((IDocumentPaginatorSource)fd).DocumentPaginator, "Ticket " + ticket.TicketNumber);
            return true;
        }
        catch (Exception)
        {
            // Any failure while laying out, encoding or printing ends as false rather than an
            // exception.
            return false;
        }
    }

    public BitmapSource RenderBarcodeImage(string ticketNumber, int width = 280, int height = 80)
    {
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.CODE_39,
            Options = new EncodingOptions { Width = width, Height = height, Margin = 4, PureBarcode = true }
        };
        // Code 39 carries upper-case letters, digits and - . $ / + % and space.
        var pixels = writer.Write((ticketNumber ?? string.Empty).Trim().ToUpperInvariant());
        // Stride is width times 4 because Bgra32 uses four bytes per pixel; a 280-pixel-wide image
        // gives 1120 bytes per row.
        var image = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, PixelFormats.Bgra32, null,
            pixels.Pixels, pixels.Width * 4);
        image.Freeze();
        return image;
    }
}
