/*
 * Finds 1D barcodes and QR codes in camera frames passed as BGR byte arrays whose rows lie stride
 * bytes apart. Each public entry point first packs the rows tightly, because every helper here
 * indexes pixels as (y * width + x) * 3. Read tries a fixed series of crops, each turned into
 * stretched grey, and hands them to ZXing with rising effort; it returns the first text found.
 * ReadQr tries the whole frame shrunk to 800 px wide, then a central crop shown at double size.
 * Linear results pass through Accept, which trims them and rejects short reads; QR text is only
 * trimmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;

namespace SalonManagement.Services;

/// <summary>CPU decoder (ZXing) for 1D barcodes and QR codes in BGR camera frames.</summary>
internal static class CameraBarcodeDecoder
{
    /// <summary>
    /// Formats for DecodeLinear. ITF is not in this list; it is tried only through DecodeItf, which
    /// also limits its lengths.
    /// </summary>
    private static readonly BarcodeFormat[] LinearFormats =
    {
        BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.CODE_128, BarcodeFormat.CODE_39,
        BarcodeFormat.CODE_93, BarcodeFormat.UPC_A, BarcodeFormat.UPC_E,
    };

    /// <summary>
    /// Returns null when nothing decodes. Each crop is a full-width band: the middle 30–70% of the
    /// height gets a thorough pass, then the upper band (12–40%) and the lower band (58–86%). After
    /// that comes the sharpened close-range read of the centre, and finally the middle band again
    /// with inverted grey.
    /// </summary>
    public static string? Read(byte[] bgr, int width, int height, int stride)
    {
        // The 32 px minimum keeps width - 8 and height - 8 positive, so the Math.Clamp calls in
        // TryCrop get valid ranges. It also keeps crops big enough for the 24 px check in the
        // decoders.
        if (bgr.Length == 0 || width < 32 || height < 32 || stride < width * 3)
        {
            return null;
        }

        var frame = Pack(bgr, width, height, stride);
        // For a 1280x720 frame the first crop starts at left 12 and top 216 and measures 1254x288.
        // The fractions are x, y, width, height.
        return ReadNative(frame, width, height, 0.01, 0.30, 0.98, 0.40, thorough: true)
            ?? ReadNative(frame, width, height, 0.01, 0.12, 0.98, 0.28)
            ?? ReadNative(frame, width, height, 0.01, 0.58, 0.98, 0.28)
            ?? ReadClose(frame, width, height, 0.04, 0.32, 0.92, 0.36)
            // Inverted print (white bars on black).
            ?? ReadNative(frame, width, height, 0.01, 0.30, 0.98, 0.40, thorough: true, invert: true);
    }

    /// <summary>
    /// Same input rules as Read. The result is the raw trimmed QR text, without digit normalising.
    /// </summary>
    public static string? ReadQr(byte[] bgr, int width, int height, int stride)
    {
        if (bgr.Length == 0 || width < 32 || height < 32 || stride < width * 3)
        {
            return null;
        }

        // A 1920x1080 frame is reduced to 800x450 for the first attempt. Frames 800 px wide or
        // less are used as they are.
        var frame = Pack(bgr, width, height, stride);

        // 1) Whole frame (code may be close too — modules are large relative to pixels after downscale).
        var text = DecodeQr(Downscale(frame, width, height, 800, out var dw, out var dh), dw, dh);
        if (text != null)
        {
            return text;
        }

        // 2) Main area at medium upscale.
        if (!TryCrop(frame, width, height, 0.18, 0.12, 0.64, 0.76, out var main, out var mw, out var mh))
        {
            return null;
        }

        // On a 1920x1080 frame the crop is 1228x820 at (345, 129). Because it is under 1400 px
        // wide, the forced Enlarge doubles it to 2456x1640.
        return DecodeQr(Enlarge(main, mw, mh, out var bw, out var bh, force: true), bw, bh);
    }

    /// <summary>
    /// The HybridBinarizer runs first at normal effort, then with TRY_HARDER. Only thorough calls
    /// add a GlobalHistogramBinarizer pass after the harder hybrid pass fails.
    /// </summary>
    private static string? ReadNative(
        byte[] bgr, int width, int height, double x, double y, double w, double h,
        bool thorough = false, bool invert = false)
    {
        if (!TryCrop(bgr, width, height, x, y, w, h, out var crop, out var cw, out var ch))
        {
            return null;
        }

        var gray = Contrast(crop, cw, ch, invert);
        return DecodeLinear(gray, cw, ch, false)
            ?? (thorough ? DecodeLinear(gray, cw, ch, true, histogramToo: true) : DecodeLinear(gray, cw, ch, true));
    }

    /// <summary>
    /// The grey is sharpened along rows. ITF is tried first, then the linear formats with both
    /// binarizers. If both fail, the grey is doubled and the same two readers run in reverse order.
    /// </summary>
    private static string? ReadClose(byte[] bgr, int width, int height, double x, double y, double w, double h)
    {
        if (!TryCrop(bgr, width, height, x, y, w, h, out var crop, out var cw, out var ch))
        {
            return null;
        }

        var gray = SharpenRows(Contrast(crop, cw, ch, false), cw, ch);
        var text = DecodeItf(gray, cw, ch) ?? DecodeLinear(gray, cw, ch, true, histogramToo: true);
        if (text != null)
        {
            return text;
        }

        // For a 1280-wide frame the crop is 1177 px wide, so force doubles it to 2354.
        var big = Enlarge(gray, cw, ch, out var bw, out var bh, force: true);
        return DecodeLinear(big, bw, bh, true, histogramToo: true) ?? DecodeItf(big, bw, bh);
    }

    /// <summary>
    /// Only a 13-character all-digit string beginning with '0' is shortened. "0012345678905"
    /// becomes "012345678905", while text from CODE_39 or CODE_128 with letters passes through
    /// unchanged apart from trimming.
    /// </summary>
    private static string? NormalizeDigits(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var t = text.Trim();
        // UPC-A is identical to EAN-13 with a leading '0'; one reading can yield either form.
        if (t.Length == 13 && t[0] == '0' && t.All(char.IsDigit))
        {
            t = t[1..];
        }

        return t.Length == 0 ? null : t;
    }

    /// <summary>
    /// The same luminance source serves both binarizer passes. A result rejected by Accept counts
    /// as a miss, so the histogram pass is still tried.
    /// </summary>
    private static string? DecodeLinear(byte[] bgr, int width, int height, bool harder, bool histogramToo = false)
    {
        if (width < 24 || height < 24)
        {
            return null;
        }

        var source = new RGBLuminanceSource(bgr, width, height, RGBLuminanceSource.BitmapFormat.BGR24);
        var text = Accept(DecodeCore(source, LinearFormats, harder, false));
        return text ?? (histogramToo ? Accept(DecodeCore(source, LinearFormats, harder, true)) : null);
    }

    /// <summary>
    /// Always uses TRY_HARDER with the hybrid binarizer and the fixed ITF length list.
    /// </summary>
    private static string? DecodeItf(byte[] bgr, int width, int height)
    {
        if (width < 24 || height < 24)
        {
            return null;
        }

        return Accept(DecodeCore(
            new RGBLuminanceSource(bgr, width, height, RGBLuminanceSource.BitmapFormat.BGR24),
            new[] { BarcodeFormat.ITF }, harder: true, histogram: false, itfLengths: true));
    }

    // '*' can survive at the end; very short reads are noise (barcodes are at least 4 digits).
    private static string? Accept(string? text)
    {
        // Trimming '*' comes after normalising, and the 4-character minimum is applied to the
        // trimmed text. For example, "*12*" becomes "12" and is rejected.
        var digits = NormalizeDigits(text);
        if (digits == null)
        {
            return null;
        }

        digits = digits.Trim('*').Trim();
        return digits.Length >= 4 ? digits : null;
    }

    /// <summary>
    /// A new reader and hint set are built on every call, so calls share no state. Any exception
    /// from ZXing or from the binarizers turns into null.
    /// </summary>
    private static string? DecodeCore(
        RGBLuminanceSource source, BarcodeFormat[] formats, bool harder, bool histogram,
        bool itfLengths = false)
    {
        try
        {
            var hints = new Dictionary<DecodeHintType, object>
            {
                [DecodeHintType.POSSIBLE_FORMATS] = formats,
                [DecodeHintType.TRY_HARDER] = harder,
            };
            if (itfLengths)
            {
                // Retail ITF is a set of fixed lengths; without this the reader accepts any even length.
                hints[DecodeHintType.ALLOWED_LENGTHS] = new[] { 6, 8, 10, 12, 14, 16 };
            }

            var reader = new MultiFormatReader { Hints = hints };
            // The histogram option uses one global threshold for the whole crop. The hybrid option
            // thresholds locally by blocks, which copes better with uneven light.
            BinaryBitmap bitmap = histogram ? new(new GlobalHistogramBinarizer(source)) : new(new HybridBinarizer(source));
            var result = reader.decode(bitmap);
            // Text that is empty or only whitespace is treated as no read.
            return string.IsNullOrWhiteSpace(result?.Text) ? null : result!.Text;
        }
        catch
        {
            return null; // NotFoundException and the rest — this crop simply has no code
        }
    }

    /// <summary>
    /// Reads only QR_CODE, with TRY_HARDER and the hybrid binarizer. Decode failures return null in
    /// the same way as DecodeCore.
    /// </summary>
    private static string? DecodeQr(byte[] bgr, int width, int height)
    {
        if (width < 24 || height < 24)
        {
            return null;
        }

        try
        {
            var source = new RGBLuminanceSource(bgr, width, height, RGBLuminanceSource.BitmapFormat.BGR24);
            var reader = new MultiFormatReader
            {
                Hints = new Dictionary<DecodeHintType, object>
                {
                    [DecodeHintType.POSSIBLE_FORMATS] = new[] { BarcodeFormat.QR_CODE },
                    [DecodeHintType.TRY_HARDER] = true,
                },
            };
            var result = reader.decode(new BinaryBitmap(new HybridBinarizer(source)));
            return string.IsNullOrWhiteSpace(result?.Text) ? null : result!.Text.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Histogram contrast stretch to grey (optionally inverted) for reading bars in poor light.</summary>
    private static byte[] Contrast(byte[] bgr, int width, int height, bool invert)
    {
        // The weights 29, 150 and 77 (for B, G and R) add up to 256, so the shift by 8 keeps the
        // value in 0–255. A pure red pixel gives 77*255 >> 8 = 76.
        var total = width * height;
        var hist = new int[256];
        var gray = new byte[total];

        for (var i = 0; i < total; i++)
        {
            var o = i * 3;
            var value = (bgr[o] * 29 + bgr[o + 1] * 150 + bgr[o + 2] * 77) >> 8;
            gray[i] = (byte)value;
            hist[value]++;
        }

        // Darkest/brightest share left out of the histogram — sensor noise and glare would stretch
        // the scale too wide, while bar contrast matters and pure black/white cannot occur in print.
        var cut = Math.Max(1, total / 200);
        // The cut is 0.5% of the pixels, with a minimum of 1. A 640x480 crop gives 1536, so lo is
        // the first level at which the running count from black reaches 1536.
        var lo = 0;
        var sum = 0;
        for (var i = 0; i < 256; i++)
        {
            sum += hist[i];
            if (sum >= cut)
            {
                lo = i;
                break;
            }
        }

        var hi = 255;
        sum = 0;
        for (var i = 255; i >= 0; i--)
        {
            sum += hist[i];
            if (sum >= cut)
            {
                hi = i;
                break;
            }
        }

        // When the spread is 8 levels or less, the full scale is used instead. This avoids
        // amplifying a nearly flat crop, and it keeps span from being zero in the division below.
        if (hi <= lo + 8)
        {
            lo = 0;
            hi = 255;
        }

        var span = hi - lo;
        var output = new byte[total * 3];
        for (var i = 0; i < total; i++)
        {
            // With lo 40 and hi 200, a grey of 120 maps to 80*255/160 = 127. Greys under 40 or
            // over 200 clamp to 0 or 255.
            var v = (gray[i] - lo) * 255 / span;
            if (v < 0)
            {
                v = 0;
            }
            else if (v > 255)
            {
                v = 255;
            }

            if (invert)
            {
                v = 255 - v;
            }

            var o = i * 3;
            // The same value goes into all three channels, because the decoders read this buffer
            // as BGR24.
            output[o] = output[o + 1] = output[o + 2] = (byte)v;
        }

        return output;
    }

    /// <summary>Horizontal edge sharpening for nearby codes: crisper bar edges.</summary>
    private static byte[] SharpenRows(byte[] bgr, int width, int height)
    {
        // Only channel 0 is read, since the input is already grey from Contrast. The first and
        // last columns are copied without change.
        var output = new byte[bgr.Length];
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                var value = bgr[(row + x) * 3];
                var sharp = (int)value;
                if (x > 0 && x < width - 1)
                {
                    // This is a [-1, 3, -1] kernel. A pixel of 100 between neighbours of 50
                    // becomes 200, and between neighbours of 200 it falls to -100, which clamps to
                    // 0.
                    sharp = value * 3 - bgr[(row + x - 1) * 3] - bgr[(row + x + 1) * 3];
                    if (sharp < 0)
                    {
                        sharp = 0;
                    }
                    else if (sharp > 255)
                    {
                        sharp = 255;
                    }
                }

                var o = (row + x) * 3;
                output[o] = output[o + 1] = output[o + 2] = (byte)sharp;
            }
        }

        return output;
    }

    /// <summary>Downscale a wide frame before QR search: matrix modules must be ≥3px, while on a 1080p frame a printed-from-screen phone code is only 4–5px.</summary>
    private static byte[] Downscale(byte[] bgr, int width, int height, int maxWidth, out int scaledWidth, out int scaledHeight)
    {
        // Returns the same array, not a copy, when no shrinking is needed.
        if (width <= maxWidth)
        {
            scaledWidth = width;
            scaledHeight = height;
            return bgr;
        }

        scaledWidth = maxWidth;
        // Keeps the aspect ratio; 1920x1080 to 800 wide gives 1080*800/1920 = 450.
        scaledHeight = Math.Max(1, height * maxWidth / width);
        var output = new byte[scaledWidth * scaledHeight * 3];
        for (var y = 0; y < scaledHeight; y++)
        {
            // This is nearest-neighbour sampling: output row 100 of 450 reads source row
            // 100*1080/450 = 240.
            var sy = y * height / scaledHeight;
            for (var x = 0; x < scaledWidth; x++)
            {
                var sx = x * width / scaledWidth;
                var s = (sy * width + sx) * 3;
                var d = (y * scaledWidth + x) * 3;
                output[d] = bgr[s];
                output[d + 1] = bgr[s + 1];
                output[d + 2] = bgr[s + 2];
            }
        }

        return output;
    }

    /// <summary>Removes BitmapSource Stride alignment (some cameras require row length aligned to 4 bytes).</summary>
    private static byte[] Pack(byte[] bgr, int width, int height, int stride)
    {
        // An already packed buffer is returned as is, so callers may get back their own array.
        if (stride == width * 3)
        {
            return bgr;
        }

        var packed = new byte[width * height * 3];
        var rowBytes = width * 3;
        for (var y = 0; y < height; y++)
        {
            // Only width*3 bytes of each source row are copied, which drops the padding at the end
            // of every row.
            System.Buffer.BlockCopy(bgr, y * stride, packed, y * rowBytes, rowBytes);
        }

        return packed;
    }

    /// <summary>
    /// The fractions are scaled to pixels and truncated. Left and top are clamped so at least 8 px
    /// remain, and the size is clamped between 8 and what is left of the frame. It always returns
    /// true and gives a new packed buffer.
    /// </summary>
    private static bool TryCrop(byte[] bgr, int width, int height, double x, double y, double w, double h, out byte[] crop, out int cw, out int ch)
    {
        var left = Math.Clamp((int)(width * x), 0, width - 8);
        var top = Math.Clamp((int)(height * y), 0, height - 8);
        cw = Math.Clamp((int)(width * w), 8, width - left);
        ch = Math.Clamp((int)(height * h), 8, height - top);

        crop = new byte[cw * ch * 3];
        var rowBytes = cw * 3;
        for (var row = 0; row < ch; row++)
        {
            // The source offset is counted in the packed frame, which is why Pack must run first.
            System.Buffer.BlockCopy(bgr, ((top + row) * width + left) * 3, crop, row * rowBytes, rowBytes);
        }

        return true;
    }

    private static byte[] Enlarge(byte[] bgr, int width, int height, out int scaledWidth, out int scaledHeight, bool force = false)
    {
        // The factor is 2 below 700 px wide, or below 1400 px when force is set; otherwise it is 1
        // and the input array is returned. Enlarging repeats each pixel into a 2x2 block.
        var factor = width < 700 || (force && width < 1400) ? 2 : 1;
        if (factor == 1)
        {
            scaledWidth = width;
            scaledHeight = height;
            return bgr;
        }

        scaledWidth = width * factor;
        scaledHeight = height * factor;
        var output = new byte[scaledWidth * scaledHeight * 3];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var source = (y * width + x) * 3;
                for (var fy = 0; fy < factor; fy++)
                {
                    var destRow = ((y * factor + fy) * scaledWidth + x * factor) * 3;
                    for (var fx = 0; fx < factor; fx++)
                    {
                        var dest = destRow + fx * 3;
                        output[dest] = bgr[source];
                        output[dest + 1] = bgr[source + 1];
                        output[dest + 2] = bgr[source + 2];
                    }
                }
            }
        }

        return output;
    }
}
