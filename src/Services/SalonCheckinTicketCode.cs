/*
 * Builds, recognizes and compares ticket codes made of a letter prefix, a yyMMdd date and a
 * sequence number. Compact removes an optional CHECKIN: tag and all punctuation, and TryParse then
 * splits the compact form from the right into prefix, date and sequence. Aliases expands one code
 * into its printed, barcode, legacy-prefix and 8-digit-date spellings, which lets SameTicket match
 * differently written codes by set overlap. Bare front-desk numbers are read as sequences for
 * today or yesterday, so the results for short codes depend on the local clock.
 */
using System;
using System.Linq;

namespace SalonManagement.Services;

/// <summary>
/// Salon PC / CheckinAdmin ticket numbers: {BusinessName 2-letter uppercase}-{yyMMdd}-{seq}
/// e.g. DH-260513-001, BB-260513-007.
/// </summary>
public static class SalonCheckinTicketCode
{
    /// <summary>
    /// Used when the business name has no letters. It is also added as an alias for parsed and
    /// short codes, so codes printed with it still match.
    /// </summary>
    public const string LegacyPrefix = "MB";

    public static string PrefixFromBusinessName(string? businessName)
    {
        // char.IsLetter accepts any Unicode letter. Examples: "dh nails" → "DH", "Q" → "QX", and
        // null or "123" → "MB".
        var letters = (businessName ?? string.Empty).Where(char.IsLetter).Take(2).ToArray();
        if (letters.Length >= 2)
        {
            return $"{char.ToUpperInvariant(letters[0])}{char.ToUpperInvariant(letters[1])}";
        }

        if (letters.Length == 1)
        {
            return $"{char.ToUpperInvariant(letters[0])}X";
        }

        return LegacyPrefix;
    }

    /// <summary>
    /// For example, name "Dh", date "260513" and sequence 7 give "DH-260513-007". A sequence above
    /// 999 simply prints wider.
    /// </summary>
    public static string FormatPrinted(string businessName, string date6, int seq) =>
        $"{PrefixFromBusinessName(businessName)}-{date6}-{seq:D3}";

    /// <summary>
    /// The same input gives "DH2605130007": no separators and a four-digit sequence.
    /// </summary>
    public static string FormatBarcode(string businessName, string date6, int seq) =>
        $"{PrefixFromBusinessName(businessName)}{date6}{seq:D4}";

    public static bool IsCheckinTicket(string? code)
    {
        var compact = Compact(code);
        return compact.Length >= 11 && TryParse(compact, out _, out _, out _);
    }

    /// <summary>Front-desk short code: digits only, no dash/MB/ticket prefix (001, 1, 1001…).</summary>
    public static bool IsShortSequence(string? code)
    {
        var t = (code ?? string.Empty).Trim();
        if (t.Length == 0)
        {
            return false;
        }

        // Tagged codes are never short, even when all the rest is digits.
        if (t.StartsWith("CHECKIN:", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("T-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (IsCheckinTicket(t))
        {
            return false;
        }

        // Non-digit characters are dropped, so "#001" counts as 1. "0" and "000" are rejected
        // because the number must be positive, and more than six digits is too long.
        var digits = new string(t.Where(char.IsDigit).ToArray());
        if (digits.Length == 0 || digits.Length > 6)
        {
            return false;
        }

        if (digits.Length is >= 7 and <= 11 && digits.Length == t.Count(char.IsDigit))
        {
            return false;
        }

        return digits.All(char.IsDigit) && int.TryParse(digits, out var n) && n > 0;
    }

    public static bool TryGetShortSequence(string? code, out int sequence)
    {
        sequence = 0;
        if (!IsShortSequence(code))
        {
            return false;
        }

        // Uses the same digit filtering, so "001" → 1 and "1001" → 1001.
        var digits = new string((code ?? string.Empty).Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out sequence) && sequence > 0;
    }

    public static string Compact(string? code)
    {
        var t = (code ?? string.Empty).Trim();
        if (t.StartsWith("CHECKIN:", StringComparison.OrdinalIgnoreCase))
        {
            t = t["CHECKIN:".Length..];
        }

        // "checkin: dh-260513-001" loses its tag, its space and its dashes, and becomes
        // "DH260513001".
        return new string(t.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// True when left and right are the same ticket (printed DH-260515-001 / barcode / short 1 / 001 / MB aliases).
    /// </summary>
    public static bool SameTicket(string? left, string? right)
    {
        // Tries the cheap tests first: exact text, then compact form, then alias overlap, then
        // short number against full ticket. For example, "DH-260515-001" and "MB2605150001" match
        // because the left code's aliases include the MB barcode form.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        if (left.Equals(right, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var l = Compact(left);
        var r = Compact(right);
        if (l.Length == 0 || r.Length == 0)
        {
            return false;
        }

        if (l.Equals(r, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var leftAliases = Aliases(left);
        var rightAliases = Aliases(right);
        if (leftAliases.Overlaps(rightAliases))
        {
            return true;
        }

        return MatchesShortAgainstFull(left, right) || MatchesShortAgainstFull(right, left);
    }

    /// <summary>
    /// For a parsed code, adds spellings for the parsed prefix, for MB and for the businessName
    /// prefix; with no name, that prefix is MB. For a short number such as "7", adds the prefix and
    /// MB forms for today and yesterday. An input that is neither only yields itself and its
    /// compact form.
    /// </summary>
    public static HashSet<string> Aliases(string? code, string? businessName = null)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var raw = (code ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return set;
        }

        set.Add(raw);
        var compact = Compact(raw);
        if (compact.Length > 0)
        {
            set.Add(compact);
        }

        var prefix = PrefixFromBusinessName(businessName);
        if (TryParse(compact, out var parsedPrefix, out var date6, out var seq))
        {
            AddSequenceAliases(set, parsedPrefix, date6, seq);
            if (!string.Equals(parsedPrefix, LegacyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                AddSequenceAliases(set, LegacyPrefix, date6, seq);
            }

            if (!string.Equals(prefix, parsedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                AddSequenceAliases(set, prefix, date6, seq);
            }

            return set;
        }

        if (TryGetShortSequence(raw, out var shortSeq))
        {
            var today = DateTime.Today;
            AddSequenceAliases(set, prefix, today.ToString("yyMMdd"), shortSeq);
            AddSequenceAliases(set, LegacyPrefix, today.ToString("yyMMdd"), shortSeq);
            AddSequenceAliases(set, prefix, today.AddDays(-1).ToString("yyMMdd"), shortSeq);
            AddSequenceAliases(set, LegacyPrefix, today.AddDays(-1).ToString("yyMMdd"), shortSeq);
        }

        return set;
    }

    public static string DisplayNumber(string? code)
    {
        var aliases = Aliases(code);
        // Prefers an alias with exactly two dashes and a six-character middle part (the printed
        // yyMMdd form), then any dashed alias, then the trimmed input. When several aliases
        // qualify, the set's enumeration order decides which one is returned.
        return aliases.FirstOrDefault(a => a.Count(c => c == '-') == 2 && a.Split('-') is { Length: 3 } p && p[1].Length == 6)
            ?? aliases.FirstOrDefault(a => a.Contains('-'))
            ?? (code ?? string.Empty).Trim();
    }

    /// <summary>
    /// Match typed short number (001) or compact (001048 on yyMMdd) to a stored ticket for a business day.
    /// </summary>
    public static bool MatchesSequenceOnDate(string? typed, string? ticketNumber, DateTime businessDate)
    {
        if (!TryGetShortSequence(typed, out var wantSeq))
        {
            return false;
        }

        var compact = Compact(ticketNumber);
        if (!TryParse(compact, out _, out var date6, out var haveSeq))
        {
            return false;
        }

        // The ticket must carry exactly this business day. A typed value of up to three digits is
        // compared as a number, so "7" and "007" both match sequence 7.
        var expectedDay = businessDate.ToString("yyMMdd");
        if (!string.Equals(date6, expectedDay, StringComparison.Ordinal))
        {
            return false;
        }

        var typedDigits = new string((typed ?? string.Empty).Where(char.IsDigit).ToArray());
        if (typedDigits.Length <= 3)
        {
            return wantSeq == haveSeq;
        }

        // A longer typed value matches on numeric equality, or when the ticket's sequence, plain
        // or zero-padded to the typed length, ends with the typed digits. For example, "001048"
        // matches sequence 1048.
        var haveStr = haveSeq.ToString();
        if (wantSeq != haveSeq && !haveStr.EndsWith(typedDigits, StringComparison.Ordinal))
        {
            return haveSeq.ToString("D" + Math.Max(3, typedDigits.Length)).EndsWith(typedDigits, StringComparison.Ordinal);
        }

        return true;
    }

    public static bool TryParse(string compact, out string prefix, out string date6, out int seq)
    {
        prefix = string.Empty;
        date6 = string.Empty;
        seq = 0;
        if (string.IsNullOrWhiteSpace(compact) || compact.Length < 11)
        {
            return false;
        }

        // Tries a four-digit sequence before a three-digit one. "DH2605130007" splits into DH,
        // 260513 and 7. For "DHX260513001", the four-digit attempt fails on the non-digit date
        // "X26051", so the split falls back to DHX, 260513 and 1.
        foreach (var tail in new[] { 4, 3 })
        {
            // Requiring the length to be at least tail + 8 leaves room for a prefix of two or more
            // characters.
            if (compact.Length < tail + 8)
            {
                continue;
            }

            var seqPart = compact[^tail..];
            var date = compact[^(tail + 6)..^tail];
            var mid = compact[..^(tail + 6)];
            if (mid.Length == 0
                || !seqPart.All(char.IsDigit)
                || !date.All(char.IsDigit)
                || !int.TryParse(seqPart, out var s)
                || s <= 0
                || !IsLikelyDate(date))
            {
                continue;
            }

            prefix = mid;
            date6 = date;
            seq = s;
            return true;
        }

        return false;
    }

    private static bool MatchesShortAgainstFull(string maybeShort, string maybeFull)
    {
        if (!TryGetShortSequence(maybeShort, out var seq))
        {
            return false;
        }

        // A short number matches a full ticket dated today or yesterday.
        var today = DateTime.Today;
        return MatchesSequenceOnDate(maybeShort, maybeFull, today)
               || MatchesSequenceOnDate(maybeShort, maybeFull, today.AddDays(-1));
    }

    private static void AddSequenceAliases(HashSet<string> set, string prefix, string date6, int seq)
    {
        if (date6.Length != 6 || seq <= 0 || string.IsNullOrWhiteSpace(prefix))
        {
            return;
        }

        // Yields ten spellings: dashed and undashed; yyMMdd and 20yyMMdd; and sequences padded to
        // three digits, four digits and natural width. For example, MB, 260513 and 7 give
        // "MB-260513-007", "MB-20260513-007", "MB2605130007", "MB202605130007", and more.
        var yyyymmdd = "20" + date6;
        var wide = Math.Max(3, seq.ToString().Length);
        var seqStr = seq.ToString("D" + wide);
        set.Add($"{prefix}-{date6}-{seq:D3}");
        set.Add($"{prefix}-{date6}-{seqStr}");
        set.Add($"{prefix}-{yyyymmdd}-{seq:D3}");
        set.Add($"{prefix}-{yyyymmdd}-{seqStr}");
        set.Add($"{prefix}{date6}{seq:D3}");
        set.Add($"{prefix}{date6}{seq:D4}");
        set.Add(prefix + date6 + seqStr);
        set.Add($"{prefix}{yyyymmdd}{seq:D3}");
        set.Add($"{prefix}{yyyymmdd}{seq:D4}");
        set.Add(prefix + yyyymmdd + seqStr);
    }

    private static bool IsLikelyDate(string date6)
    {
        if (date6.Length != 6 || !date6.All(char.IsDigit))
        {
            return false;
        }

        // Checks only that the month is 1–12 and the day is 1–31, so "260231" passes.
        var mm = int.Parse(date6.Substring(2, 2));
        var dd = int.Parse(date6.Substring(4, 2));
        return mm is >= 1 and <= 12 && dd is >= 1 and <= 31;
    }
}
