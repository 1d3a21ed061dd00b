// Stand-in for ZXing.Windows.Compatibility.BarcodeReader (the ZXing.Net.Bindings.Windows.Compatibility
// package is not served here): the generic ZXing.Net reader over System.Drawing.Bitmap, reading the
// bitmap's pixels as 24-bit BGR luminance.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZXing.Windows.Compatibility;

public class BarcodeReader : BarcodeReader<Bitmap>
{
    public BarcodeReader() : base(ToLuminance)
    {
    }

    private static LuminanceSource ToLuminance(Bitmap bitmap)
    {
        int width = bitmap.Width, height = bitmap.Height, row = width * 3;
        var bgr = new byte[row * height];
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height),
            ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            for (int y = 0; y < height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, bgr, y * row, row);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return new RGBLuminanceSource(bgr, width, height, RGBLuminanceSource.BitmapFormat.BGR24);
    }
}
