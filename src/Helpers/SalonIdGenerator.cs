using System.Globalization;
using System.Text;

namespace SalonManagement.Helpers;

/// <summary>
/// Suggests a Salon ID from the salon's name: lower-case letters and digits, words joined by a
/// dash, accents dropped ("Lucky Nails &amp; Spa" gives "lucky-nails-spa").
/// </summary>
public static class SalonIdGenerator
{
    public static string FromSalonName(string salonName)
    {
        var id = new StringBuilder();
        var plain = (salonName ?? string.Empty).Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
        foreach (var ch in plain)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsAsciiLetterOrDigit(ch)) id.Append(char.ToLowerInvariant(ch));
            else if (id.Length > 0 && id[^1] != '-') id.Append('-');
        }

        var slug = id.ToString().Trim('-');
        return slug.Length > 40 ? slug[..40].TrimEnd('-') : slug;
    }
}
