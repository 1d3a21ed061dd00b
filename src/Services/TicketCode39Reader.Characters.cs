namespace SalonManagement.Services;

internal static partial class TicketCode39Reader
{
    /// <summary>
    /// Reads the nine runs from <paramref name="start"/> (bar, space, … bar) as one character: the
    /// three widest are the wide elements, and they must be clearly wider than the other six.
    /// </summary>
    private static bool TryChar(List<(bool Dark, int Width)> runs, int start, out char ch)
    {
        ch = '\0';
        if (start < 0 || start + 9 > runs.Count)
            return false;

        var widths = new int[9];
        for (var i = 0; i < 9; i++)
            widths[i] = runs[start + i].Width;
        var sorted = (int[])widths.Clone();
        Array.Sort(sorted);
        // A wide element is nominally 2-3 times a narrow one; under 1.5 the read is too blurred.
        if (sorted[6] * 2 < sorted[5] * 3)
            return false;

        var cut = (sorted[5] + sorted[6]) / 2.0;
        var key = new string(widths.Select(w => w > cut ? '1' : '0').ToArray());
        return Patterns.TryGetValue(key, out ch);
    }
}
