/*
 * Prints a day ticket slip, optionally to a named printer or with a printer dialog allowed, and
 * renders ticket-number barcode bitmaps (default 280x80).
 */
using System.Windows;
using System.Windows.Media.Imaging;
using System.Printing;
using SalonManagement.Services.Interfaces;
using ZXing;

namespace SalonManagement.Services;

public interface ITicketSlipPrintService
{
    bool Print(DayTicketRow ticket, string salonName, string technicianName, string adjustedService, string? printerName = null, bool allowPrinterDialog = true);
    BitmapSource RenderBarcodeImage(string ticketNumber, int width = 280, int height = 80);
}
