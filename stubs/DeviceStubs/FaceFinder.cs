// Stand-in for a face detector: no face-detection library for Windows is served here. It takes the
// face to be where a person facing the kiosk camera stands, a centred square of 60% of the frame's
// shorter side, and finds none when that square is nearly uniform (camera covered, or pointed at a
// plain wall).
using System.Drawing;

namespace FaceDetection;

public static class CentreFaceFinder
{
    public static Rectangle? Find(Bitmap frame)
    {
        var side = (int)(Math.Min(frame.Width, frame.Height) * 0.6);
        if (side < 32)
            return null;

        var box = new Rectangle((frame.Width - side) / 2, (frame.Height - side) / 2, side, side);
        double sum = 0, squares = 0;
        for (var j = 0; j < 16; j++)
        {
            for (var i = 0; i < 16; i++)
            {
                var c = frame.GetPixel(box.X + i * side / 16, box.Y + j * side / 16);
                var l = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
                sum += l;
                squares += l * l;
            }
        }

        var mean = sum / 256;
        // Under 10 gray levels of spread: nothing stands in front of the camera.
        return squares / 256 - mean * mean < 100 ? null : box;
    }
}
