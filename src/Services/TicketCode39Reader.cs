/*
 * Finds and decodes a one-dimensional barcode in a packed image with three bytes per pixel in
 * blue, green, red order. TryRead picks scan rows (fixed heights plus the probe row with the most
 * sharp brightness changes) and turns each into a luminance profile. TryLine then tries each
 * profile as is, doubled in length, and reversed. Each attempt thresholds the profile against
 * local contrast, run-length encodes it, removes single-sample noise, then looks for a start
 * marker and reads characters up to a closing marker. A result is returned only if Accept allows
 * the text. If no straight row decodes, two tilted lines through the busiest row are tried.
 */
using System.Text;

namespace SalonManagement.Services;

internal static partial class TicketCode39Reader
{
    public static string? TryRead(byte[] bgr, int width, int height, int stride)
    {
        // Each row needs three bytes per pixel, so a stride below width*3 is rejected, along with
        // empty buffers and images smaller than 48x24.
        if (bgr.Length == 0 || width < 48 || height < 24 || stride < width * 3)
            return null;

        var bestY = new List<(int Y, int Score)>(height / 6);
        // Every 12th row from y=4 is probed, each averaged over five rows and scored by edge
        // count; for height 100 the probes are y=4, 16, ..., 88.
        for (var y = 4; y < height - 4; y += 12)
        {
            var lum = SampleRow(bgr, width, height, stride, y, 2);
            bestY.Add((y, EdgeScore(lum)));
        }

        bestY.Sort((a, b) => b.Score.CompareTo(a.Score));
        // The fixed rows sit at 35%, 50% and 65% of height, e.g. 35, 50 and 65 for height 100. The
        // busiest probe row is added only with at least 8 strong edges, and Distinct drops it if
        // it repeats a fixed row.
        var scanRows = new List<int>
        {
            (int)(height * 0.35),
            (int)(height * 0.50),
            (int)(height * 0.65),
        };

        if (bestY.Count > 0 && bestY[0].Score >= 8)
            scanRows.Add(bestY[0].Y);

        foreach (var y in scanRows.Distinct())
        {
            var lum = SampleRow(bgr, width, height, stride, y, 2);
            if (TryLine(lum) is { } found) return found;

            // The row is retried on its middle part, about 80% of its length, without the outer
            // samples.
            var center = CenterSlice(lum);
            if (TryLine(center) is { } centered) return centered;
        }

        if (bestY.Count == 0)
            return null;

        // The tilted lines, 0.12 rows per column each way, both pass through the busiest probe row
        // whatever its score.
        foreach (var slope in new[] { -0.12, 0.12 })
        {
            var skew = SampleSkew(bgr, width, height, stride, bestY[0].Y, slope);
            if (TryLine(skew) is { } skewed) return skewed;

            var centerSkew = CenterSlice(skew);
            if (TryLine(centerSkew) is { } skewedCenter) return skewedCenter;
        }

        return null;
    }

    private static string? TryLine(byte[] lum)
    {
        // Every later step assumes at least 48 samples, and ToRuns also needs a non-empty array.
        if (lum.Length < 48)
            return null;

        if (Accept(DecodeRow(lum)) is { } decoded) return decoded;
        // Doubling each sample makes every run at least two samples wide, so Cleanup no longer
        // folds single-sample runs into their neighbours.
        if (Accept(DecodeRow(Stretch(lum))) is { } stretched) return stretched;

        // The array is cloned before reversing so the caller's copy stays intact; the reversed
        // pass reads a code that runs right to left.
        var flipped = (byte[])lum.Clone();
        Array.Reverse(flipped);
        return Accept(DecodeRow(flipped)) ?? Accept(DecodeRow(Stretch(flipped)));
    }

    private static string? Accept(string? text)
    {
        // The text must be 4–32 characters of uppercase ASCII letters, ASCII digits or - . space $
        // / + %, with at least one digit; "AB12" passes, while "ABCD" and "ab12" fail.
        if (string.IsNullOrWhiteSpace(text) || text.Length is < 4 or > 32)
            return null;

        var hasDigit = false;
        foreach (var c in text)
        {
            var ok = char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)
                || c is '-' or '.' or ' ' or '$' or '/' or '+' or '%';
            if (!ok) return null;
            if (char.IsDigit(c)) hasDigit = true;
        }

        return hasDigit ? text : null;
    }

    private static byte[] CenterSlice(byte[] lum)
    {
        var pad = lum.Length / 10;
        // About 10% is trimmed from each end, but never below 48 samples. For a short row, pad
        // shrinks so the copy stays inside the row.
        var len = Math.Max(48, lum.Length - pad * 2);
        pad = Math.Min(pad, (lum.Length - len) / 2);
        var center = new byte[len];
        Buffer.BlockCopy(lum, pad, center, 0, len);
        return center;
    }

    private static string? DecodeRow(byte[] lum)
    {
        // Dark bars on a light ground are tried first, then light bars on a dark ground.
        return DecodePolarity(lum, darkIsLow: true) ?? DecodePolarity(lum, darkIsLow: false);
    }

    private static string? DecodePolarity(byte[] lum, bool darkIsLow)
    {
        var dark = AdaptiveDark(lum, darkIsLow);
        var runs = Cleanup(ToRuns(dark));
        // Fewer than ten runs cannot hold a nine-run marker plus anything after it.
        if (runs.Count < 10)
            return null;

        // Each dark run is a candidate start. If a '*' found there is followed by a payload that
        // cannot be read, the search moves on to the next run.
        for (var start = 0; start < runs.Count - 9; start++)
        {
            if (!runs[start].Dark || !TryChar(runs, start, out var marker) || marker != '*')
                continue;

            if (ReadPayload(runs, start) is { } body)
                return body;
        }

        return null;
    }

    private static string? ReadPayload(List<(bool Dark, int Width)> runs, int start)
    {
        // Each character takes nine runs, and one light run after it is treated as the gap between
        // characters.
        var pos = SkipGap(runs, start + 9);
        var sb = new StringBuilder();

        // Returns null if the runs end before a closing '*' or once 40 characters have been read.
        // A closing marker straight after the start also gives null.
        while (pos + 9 <= runs.Count && sb.Length < 40)
        {
            if (!runs[pos].Dark || !TryChar(runs, pos, out var ch))
                return null;

            pos = SkipGap(runs, pos + 9);
            if (ch == '*')
                return sb.Length > 0 ? sb.ToString() : null;

            sb.Append(ch);
        }

        return null;
    }

    /// <summary>
    /// Skips at most one light run; a dark run at pos is left as the start of the next character.
    /// </summary>
    private static int SkipGap(List<(bool Dark, int Width)> runs, int pos)
        => pos < runs.Count && !runs[pos].Dark ? pos + 1 : pos;

    /// <summary>
    /// This is run-length encoding: dark, dark, light, dark gives (dark,2), (light,1), (dark,1).
    /// </summary>
    private static List<(bool Dark, int Width)> ToRuns(bool[] dark)
    {
        var runs = new List<(bool Dark, int Width)>(64);
        var cur = dark[0];
        var width = 1;
        for (var i = 1; i < dark.Length; i++)
        {
            if (dark[i] == cur)
            {
                width++;
                continue;
            }

            runs.Add((cur, width));
            cur = dark[i];
            width = 1;
        }

        runs.Add((cur, width));
        return runs;
    }

    /// <summary>
    /// A one-sample run between runs of the same colour is merged with the next run into the
    /// previous one: (dark,5), (light,1), (dark,4), (light,6) becomes (dark,10), (light,6). A
    /// one-sample run at either end is kept.
    /// </summary>
    private static List<(bool Dark, int Width)> Cleanup(List<(bool Dark, int Width)> runs)
    {
        var clean = new List<(bool Dark, int Width)>(runs.Count);
        for (var i = 0; i < runs.Count; i++)
        {
            var run = runs[i];
            if (run.Width == 1 && clean.Count > 0 && i + 1 < runs.Count && runs[i + 1].Dark == clean[^1].Dark)
            {
                var last = clean[^1];
                var next = runs[i + 1];
                clean[^1] = (last.Dark, last.Width + run.Width + next.Width);
                i++;
                continue;
            }

            // Any same-coloured runs left next to each other are joined, so colours keep
            // alternating.
            if (clean.Count > 0 && clean[^1].Dark == run.Dark)
            {
                var last = clean[^1];
                clean[^1] = (last.Dark, last.Width + run.Width);
            }
            else
                clean.Add(run);
        }

        return clean;
    }

    private static bool[] AdaptiveDark(byte[] lum, bool darkIsLow)
    {
        // The window half-width is length/24, held to 12..72; 640 samples give 26, so each point
        // is judged against about 53 samples around it.
        var window = Math.Clamp(lum.Length / 24, 12, 72);
        var dark = new bool[lum.Length];
        for (var i = 0; i < lum.Length; i++)
        {
            var from = Math.Max(0, i - window);
            var to = Math.Min(lum.Length - 1, i + window);
            byte min = 255;
            byte max = 0;
            for (var j = from; j <= to; j++)
            {
                var v = lum[j];
                if (v < min) min = v;
                if (v > max) max = v;
            }

            // Less than 18 levels of local contrast counts as blank background, so flat areas
            // never become bars.
            if (max - min < 18)
            {
                dark[i] = false;
                continue;
            }

            // The threshold is the middle of the local range, and the comparison is flipped for
            // light bars.
            var threshold = (min + max) / 2;
            dark[i] = darkIsLow ? lum[i] < threshold : lum[i] > threshold;
        }

        return dark;
    }

    private static byte[] SampleRow(
        byte[] bgr,
        int width,
        int height,
        int stride,
        int y,
        int radius)
    {
        var sums = new int[width];
        var rows = 0;
        // Averages rows y-2 to y+2, clipped at the image edges, so fewer rows are averaged near
        // the top or bottom.
        for (var dy = Math.Max(0, y - radius); dy <= Math.Min(height - 1, y + radius); dy++)
        {
            var row = dy * stride;
            rows++;
            for (var x = 0; x < width; x++)
            {
                var i = row + x * 3;
                var b = bgr[i];
                var g = bgr[i + 1];
                var r = bgr[i + 2];
                // Luma uses integer weights of 30/59/11 per hundred and is truncated for each
                // pixel before summing.
                sums[x] += (r * 30 + g * 59 + b * 11) / 100;
            }
        }

        var lum = new byte[width];
        for (var x = 0; x < width; x++)
            lum[x] = (byte)(sums[x] / rows);

        // A three-tap box blur, in which the two end samples average only two values.
        var blurred = new byte[width];
        for (var x = 0; x < width; x++)
        {
            var from = Math.Max(0, x - 1);
            var to = Math.Min(width - 1, x + 1);
            var sum = 0;
            for (var i = from; i <= to; i++) sum += lum[i];
            blurred[x] = (byte)(sum / (to - from + 1));
        }

        return blurred;
    }

    private static byte[] SampleSkew(
        byte[] bgr,
        int width,
        int height,
        int stride,
        int y,
        double slope)
    {
        var sums = new int[width];
        var rows = 0;
        for (var drift = -1; drift <= 1; drift++)
        {
            rows++;
            for (var x = 0; x < width; x++)
            {
                // The line passes through the horizontal centre at height y. With width 640 and
                // slope 0.12, x=0 samples row y-38 and the last column row y+38, each shifted by
                // the drift of -1, 0 or +1 and clamped to the image.
                var sy = (int)Math.Round(y + (x - width / 2.0) * slope) + drift;
                sy = Math.Clamp(sy, 0, height - 1);
                var i = sy * stride + x * 3;
                var b = bgr[i];
                var g = bgr[i + 1];
                var r = bgr[i + 2];
                sums[x] += (r * 30 + g * 59 + b * 11) / 100;
            }
        }

        var lum = new byte[width];
        for (var x = 0; x < width; x++)
            lum[x] = (byte)(sums[x] / rows);

        return lum;
    }

    /// <summary>
    /// Counts neighbouring samples that differ by more than 28 levels.
    /// </summary>
    private static int EdgeScore(byte[] lum)
    {
        var score = 0;
        for (var x = 1; x < lum.Length; x++)
        {
            if (Math.Abs(lum[x] - lum[x - 1]) > 28)
                score++;
        }

        return score;
    }

    private static byte[] Stretch(byte[] lum)
    {
        var stretched = new byte[lum.Length * 2];
        for (var i = 0; i < lum.Length; i++)
        {
            stretched[i * 2] = lum[i];
            stretched[i * 2 + 1] = lum[i];
        }

        return stretched;
    }

    /// <summary>
    /// Maps a nine-character key of 0s and 1s to its character; '*' is the marker that
    /// DecodePolarity needs at the start and that ReadPayload stops on.
    /// </summary>
    private static readonly Dictionary<string, char> Patterns = new()
    {
        ["000110100"] = '0',
        ["100100001"] = '1',
        ["001100001"] = '2',
        ["101100000"] = '3',
        ["000110001"] = '4',
        ["100110000"] = '5',
        ["001110000"] = '6',
        ["000100101"] = '7',
        ["100100100"] = '8',
        ["001100100"] = '9',
        ["100001001"] = 'A',
        ["001001001"] = 'B',
        ["101001000"] = 'C',
        ["000011001"] = 'D',
        ["100011000"] = 'E',
        ["001011000"] = 'F',
        ["000001101"] = 'G',
        ["100001100"] = 'H',
        ["001001100"] = 'I',
        ["000011100"] = 'J',
        ["100000011"] = 'K',
        ["001000011"] = 'L',
        ["101000010"] = 'M',
        ["000010011"] = 'N',
        ["100010010"] = 'O',
        ["001010010"] = 'P',
        ["000000111"] = 'Q',
        ["100000110"] = 'R',
        ["001000110"] = 'S',
        ["000010110"] = 'T',
        ["110000001"] = 'U',
        ["011000001"] = 'V',
        ["111000000"] = 'W',
        ["010010001"] = 'X',
        ["110010000"] = 'Y',
        ["011010000"] = 'Z',
        ["010000101"] = '-',
        ["110000100"] = '.',
        ["011000100"] = ' ',
        ["010010100"] = '*',
        ["010101000"] = '$',
        ["010100010"] = '/',
        ["010001010"] = '+',
        ["000101010"] = '%',
    };
}
