/*
 * Saves an ink Visual at the given width and height, returning a nullable string.
 */
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;

namespace SalonManagement.Services.Checkout;

public interface ISignatureCaptureService
{
    string? Save(Visual inkSurface, int width, int height);
}
