using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SalonManagement.Services;

/// <summary>
/// The scanner's last try on a frame ZXing's reader found nothing in: the frame's BGR pixels go to
/// the program's own decoders, 1D codes first, then QR, then the Code 39 ticket reader.
/// </summary>
internal static class CheckinModuleBarcodeDecoder
{
    public static string? TryDecode(Bitmap bitmap)
    {
        int width = bitmap.Width, height = bitmap.Height;
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var stride = Math.Abs(data.Stride);
        var bgr = new byte[stride * height];
        try
        {
            for (var y = 0; y < height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, bgr, y * stride, stride);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return CameraBarcodeDecoder.Read(bgr, width, height, stride)
            ?? CameraBarcodeDecoder.ReadQr(bgr, width, height, stride)
            ?? TicketCode39Reader.TryRead(bgr, width, height, stride);
    }
}
