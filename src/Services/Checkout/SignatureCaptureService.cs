/*
 * Renders the signature surface to a PNG file under the user's local application data folder and
 * returns the file's path.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services.Checkout;

public sealed class SignatureCaptureService : ISignatureCaptureService
{
    public string Save(Visual inkSurface, int width, int height)
    {
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonManagement", "Signatures");
        Directory.CreateDirectory(baseDir);
        // A timestamp plus a new GUID keeps file names distinct even when two saves happen in the
        // same second.
        var path = Path.Combine(baseDir, $"sig-{DateTime.Now:yyyyMMddHHmmss}-{Guid.NewGuid():N}.png");

        // Each dimension is at least 1 pixel, and the bitmap is rendered at 96 DPI.
        var rtb = new RenderTargetBitmap(Math.Max(width, 1), Math.Max(height, 1), 96, 96, PixelFormats.Pbgra32);
        rtb.Render(inkSurface);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(path);
        encoder.Save(fs);
        return path;
    }
}
