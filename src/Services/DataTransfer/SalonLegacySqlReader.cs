/*
 * Reads customer and gift-card data straight from legacy SQL Server tables into a transfer package
 * and returns a flag pair saying which sections it filled. TryFillAsync checks which tables the
 * login asks for, probes each with OBJECT_ID, and reads the ones present. Customer rows are shaped
 * by SalonDataTransferService.ReadCustomerRows and then merged with visit history from
 * tblCustomerDetail when that table exists. Gift-card rows from one or both gift tables become
 * GiftLine records, are grouped by code and replayed in time order through Apply to rebuild
 * balances, and come out as cards plus per-event transactions. Each table read stops at 20,000
 * rows.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace SalonManagement.Services.DataTransfer;

/// <summary>
/// Direct read-only reader for the legacy SQL Server tables.
/// </summary>
internal static class SalonLegacySqlReader
{
    /// <summary>
    /// ParseWhen parses with this culture, so legacy day and time text is read in US month/day
    /// order whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");
    /// <summary>
    /// Matches notes such as "(Add 10)" or "(add 12.50)" inside amount text, and group 1 captures
    /// the number. NormalizeKind and AddNoteMoney both use it.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AddNote = new(
        @"\(\s*Add\s+([0-9]+(?:\.[0-9]+)?)\s*\)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Tells the caller which package sections this reader overwrote. The default value, with both
    /// flags false, means the package was not touched.
    /// </summary>
    public readonly record struct Fill(bool Customers, bool GiftCards);

    public static async Task<Fill> TryFillAsync(
        System.Data.Common.DbConnection conn,
        SalonSqlLogin login,
        SalonTransferPackage package,
        CancellationToken cancellationToken)
    {
        // MySQL logins get default (nothing filled), because every query below relies on OBJECT_ID
        // and the dbo schema, which are SQL Server features.
        if (SalonTransferEngines.IsMySql(login.Engine))
            return default;

        bool customers = false;
        bool gifts = false;

        // A blank request or one naming tblCustomerData (schema prefix ignored) triggers the read.
        // A missing table is only an error when it was named explicitly. A blank request just
        // leaves the section unfilled.
        if (WantsCustomers(login.CustomerTable))
        {
            if (await ExistsAsync(conn, "tblCustomerData", cancellationToken).ConfigureAwait(false))
            {
                package.Customers = await ReadCustomersAsync(conn, cancellationToken).ConfigureAwait(false);
                customers = true;
            }
            else if (Names(login.CustomerTable, "tblCustomerData"))
                throw new InvalidOperationException("tblCustomerData was not found.");
        }

        if (WantsGiftCards(login.GiftCardTable))
        {
            // Either gift table is enough. When both exist, ReadGiftCardsAsync prefers the details
            // rows for each code.
            bool hasDetails = await ExistsAsync(conn, "tblGiftCardDetails", cancellationToken).ConfigureAwait(false);
            bool hasData = await ExistsAsync(conn, "tblGiftCardData", cancellationToken).ConfigureAwait(false);
            if (hasDetails || hasData)
            {
                var (cards, txns) = await ReadGiftCardsAsync(conn, hasDetails, hasData, cancellationToken)
                    .ConfigureAwait(false);
                package.GiftCards = cards;
                package.GiftCardTransactions = txns;
                gifts = true;
            }
            else if (Names(login.GiftCardTable, "tblGiftCardData", "tblGiftCardDetails"))
                throw new InvalidOperationException("tblGiftCardData was not found.");
        }

        return new Fill(customers, gifts);
    }

    /// <summary>
    /// Returns true for a blank request or one whose last dotted part is tblCustomerData, compared
    /// case-insensitively.
    /// </summary>
    private static bool WantsCustomers(string requested)
    {
        string name = Leaf(requested);
        return name.Length == 0 || name.Equals("tblCustomerData", StringComparison.OrdinalIgnoreCase);
    }

    private static bool WantsGiftCards(string requested)
    {
        string name = Leaf(requested);
        return name.Length == 0
            || name.Equals("tblGiftCardData", StringComparison.OrdinalIgnoreCase)
            || name.Equals("tblGiftCardDetails", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true only for an explicit match. A blank request reduces to an empty leaf, which
    /// equals none of the options.
    /// </summary>
    private static bool Names(string requested, params string[] options)
    {
        string name = Leaf(requested);
        return options.Any(option => name.Equals(option, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keeps only the last dot-separated part, so "dbo.tblGiftCardData" gives "tblGiftCardData" and
    /// whitespace gives "". Brackets are not stripped, so "[tblCustomerData]" matches nothing.
    /// </summary>
    private static string Leaf(string requested)
    {
        string t = (requested ?? string.Empty).Trim();
        if (t.Length == 0) return string.Empty;
        string[] p = t.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return p.Length == 0 ? string.Empty : p[^1];
    }

    private static async Task<bool> ExistsAsync(System.Data.Common.DbConnection conn, string table, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        // OBJECT_ID with type 'U' yields NULL unless a user table with that name exists. The name
        // goes in as a parameter, always prefixed with dbo.
        cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@name, N'U') IS NULL THEN 0 ELSE 1 END";
        var p = cmd.CreateParameter();
        p.ParameterName = "@name";
        p.Value = "dbo." + table;
        cmd.Parameters.Add(p);
        object? value = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
    }

    private static async Task<List<SalonTransferCustomer>> ReadCustomersAsync(
        System.Data.Common.DbConnection conn,
        CancellationToken cancellationToken)
    {
        // Each row becomes a case-insensitive dictionary handed to ReadCustomerRows. The
        // cust_Phone and cust_Name columns are relabelled "Phone" and "Name".
        var raw = new List<Dictionary<string, string>>();
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT cust_Phone, cust_Name, cust_Birthday, VisitCount, Employee, Date
                FROM dbo.tblCustomerData
                """;
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                raw.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Phone"] = Text(reader, 0),
                    ["Name"] = Text(reader, 1),
                    ["cust_Birthday"] = Text(reader, 2),
                    ["VisitCount"] = Text(reader, 3),
                    ["Employee"] = Text(reader, 4),
                    ["Date"] = Text(reader, 5)
                });
                // Rows beyond 20,000 are silently dropped.
                if (raw.Count >= 20_000) break;
            }
        }

        var customers = SalonDataTransferService.ReadCustomerRows(raw);
        if (!await ExistsAsync(conn, "tblCustomerDetail", cancellationToken).ConfigureAwait(false))
            return customers;

        // Visit lists are keyed by normalized phone, the same normalization applied to customers
        // below, so the two sides line up.
        var visits = new Dictionary<string, List<(DateTime When, string Services)>>(StringComparer.Ordinal);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Phone, Services, Date, TimeIn FROM dbo.tblCustomerDetail";
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string phone = SalonDataTransferService.NormalizePhone(Text(reader, 0));
                // Phones shorter than seven characters after normalization, and rows whose date
                // cannot be parsed, are ignored.
                if (phone.Length < 7) continue;
                DateTime? when = ParseWhen(Text(reader, 2), Text(reader, 3));
                if (when is null) continue;
                if (!visits.TryGetValue(phone, out var list))
                {
                    list = new List<(DateTime, string)>();
                    visits[phone] = list;
                }
                list.Add((when.Value, Text(reader, 1)));
            }
        }

        // Detail data only widens what ReadCustomerRows produced. For example, a stored VisitCount
        // of 3 with 5 detail rows becomes 5, the earlier first visit wins, and the later last
        // visit wins.
        foreach (var customer in customers)
        {
            string phone = SalonDataTransferService.NormalizePhone(customer.Phone);
            if (!visits.TryGetValue(phone, out var detail) || detail.Count == 0) continue;
            customer.VisitCount = Math.Max(customer.VisitCount, detail.Count);
            DateTime first = detail.Min(v => v.When);
            // OrderBy is stable, so when timestamps tie, the row read last supplies LastServices.
            var latest = detail.OrderBy(v => v.When).Last();
            customer.FirstVisitUtc = customer.FirstVisitUtc is null || customer.FirstVisitUtc.Value > first
                ? first : customer.FirstVisitUtc.Value;
            customer.LastVisitUtc = customer.LastVisitUtc is null || customer.LastVisitUtc.Value < latest.When
                ? latest.When : customer.LastVisitUtc.Value;
            // Blank services text leaves any existing LastServices in place.
            if (!string.IsNullOrWhiteSpace(latest.Services)) customer.LastServices = latest.Services.Trim();
        }

        return customers;
    }

    private static async Task<(List<SalonTransferGiftCard> Cards, List<SalonTransferGiftTxn> Txns)> ReadGiftCardsAsync(
        System.Data.Common.DbConnection conn,
        bool hasDetails,
        bool hasData,
        CancellationToken cancellationToken)
    {
        // Details lines are added before data lines, though the grouping below never mixes the two
        // origins within one code.
        var lines = new List<GiftLine>();
        if (hasDetails) lines.AddRange(await ReadGiftLinesAsync(conn, "dbo.tblGiftCardDetails", "details", cancellationToken).ConfigureAwait(false));
        if (hasData) lines.AddRange(await ReadGiftLinesAsync(conn, "dbo.tblGiftCardData", "data", cancellationToken).ConfigureAwait(false));

        var cards = new List<SalonTransferGiftCard>();
        var txns = new List<SalonTransferGiftTxn>();

        foreach (var codeGroup in lines.GroupBy(l => l.Code, StringComparer.OrdinalIgnoreCase))
        {
            // If a code (compared case-insensitively) has any details rows, only those are used,
            // with no deduplication. Otherwise its data rows are used after dropping duplicates by
            // DedupeKey.
            var ordered = codeGroup.Any(l => l.Origin == "details")
                ? codeGroup.Where(l => l.Origin == "details")
                : codeGroup.Where(l => l.Origin == "data").DistinctBy(l => l.DedupeKey);
            // Undated lines sort last via DateTime.MaxValue. Lines with the same time are ordered
            // by Priority: activation, sale, add, then redeem.
            var events = ordered.OrderBy(l => l.When ?? DateTime.MaxValue).ThenBy(l => l.Priority).ToList();
            if (events.Count == 0) continue;

            decimal balance = 0;
            decimal initial = 0;
            decimal bonus = 0;
            DateTime? soldAt = null;
            string payment = string.Empty;
            DateTime? last = null;

            foreach (var line in events)
            {
                // Because events are sorted, this ends up holding the earliest dated event. It is
                // the CreatedAt fallback.
                last ??= line.When;
                // Lines Apply rejects produce no transaction: zero amounts, ACTIVATED and unknown
                // kinds. Undated lines may still change the balance but are not recorded.
                if (!Apply(line, ref balance, ref initial, ref bonus, ref soldAt, ref payment)) continue;
                if (line.When is not { } when) continue;
                // Apply accepts only SALE, ADD and REDEEM, so the fallback arm here only ever
                // receives SALE.
                string txnKind = line.Kind switch { "ADD" => "ADJUST", "REDEEM" => "REDEEM", _ => "SALE" };
                // Adjustments record the same amount Apply added, recomputed through Added.
                decimal amountUsed = txnKind == "ADJUST" ? Added(line) : line.Amount;
                txns.Add(new SalonTransferGiftTxn
                {
                    Code = line.Code,
                    AmountUsed = amountUsed,
                    Timestamp = when,
                    Kind = txnKind,
                    PaymentMethod = Trim(line.Pay, 32),
                    Source = "LOCAL",
                    Note = NoteFor(line),
                    BalanceAfter = balance,
                    ExternalRef = "legacy",
                    RedeemId = RedeemId(line, txnKind, balance)
                });
            }

            // When no sale contributed a value, for example a card seen only through adds, the
            // final balance stands in as the initial value.
            if (initial <= 0) initial = balance;
            // Creation time is the first sale time, else the earliest dated event, else the
            // current UTC time.
            DateTime created = soldAt ?? last ?? DateTime.UtcNow;
            cards.Add(new SalonTransferGiftCard
            {
                Code = codeGroup.Key.Trim(),
                InitialValue = initial,
                CurrentBalance = balance < 0 ? 0 : balance,
                CreatedAt = created,
                IsActive = balance > 0,
                PromotionBonus = bonus,
                PaymentMethod = Trim(payment, 32),
                Source = "LOCAL",
                SoldAt = soldAt
            });
        }

        return (cards, txns);
    }

    private static async Task<List<GiftLine>> ReadGiftLinesAsync(
        System.Data.Common.DbConnection conn,
        string table,
        string origin,
        CancellationToken cancellationToken)
    {
        var lines = new List<GiftLine>();
        await using var cmd = conn.CreateCommand();
        // The table name is interpolated rather than parameterized. It only ever receives the two
        // constant names passed from ReadGiftCardsAsync.
        cmd.CommandText = $"""
            SELECT GiftType, GiftNumber, GiftAmount, GiftPayBy, GiftSaleBy, GiftSaleDay, GiftSaleTime,
                   GiftAddValue, GiftRedeemAmount, GiftOldAmount
            FROM {table}
            """;
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string code = Text(reader, 1);
            if (code.Length == 0) continue;
            // Codes are cut to 64 characters, so codes sharing their first 64 characters fall into
            // one group later.
            if (code.Length > 64) code = code[..64];
            string amountText = Text(reader, 2);
            string kind = NormalizeKind(Text(reader, 0), amountText);
            lines.Add(new GiftLine(
                Code: code,
                Kind: kind,
                Amount: LeadingMoney(amountText),
                BonusNote: AddNoteMoney(amountText),
                AddValue: LeadingMoney(Text(reader, 7)),
                RedeemAfter: LeadingMoney(Text(reader, 8)),
                OldAmount: LeadingMoney(Text(reader, 9)),
                When: ParseWhen(Text(reader, 5), Text(reader, 6)),
                Pay: Text(reader, 3),
                Seller: Text(reader, 4),
                Origin: origin));
            // The 20,000-line cap applies separately to each table.
            if (lines.Count >= 20_000) break;
        }
        return lines;
    }

    /// <summary>
    /// Folds one line into the running card state and returns whether it should become a
    /// transaction. A SALE with amount text "50 (Add 10)" adds 60 to balance, 50 to initial and 10
    /// to bonus. A REDEEM sets the balance from RedeemAfter when positive, else from OldAmount
    /// minus Amount, else from the running balance minus Amount, floored at 0. For example,
    /// OldAmount 60 with Amount 25 gives 35.
    /// </summary>
    private static bool Apply(
        GiftLine line,
        ref decimal balance,
        ref decimal initial,
        ref decimal bonus,
        ref DateTime? soldAt,
        ref string payment)
    {
        switch (line.Kind)
        {
            case "SALE":
                balance += line.Amount + line.BonusNote;
                initial += line.Amount;
                bonus += line.BonusNote;
                soldAt ??= line.When;
                if (payment.Length == 0 && line.Pay.Length > 0) payment = line.Pay;
                return line.Amount > 0 || line.BonusNote > 0;
            case "ADD":
                decimal added = Added(line);
                balance += added;
                bonus += added;
                return added > 0;
            case "REDEEM":
                if (line.Amount <= 0) return false;
                balance = line.RedeemAfter > 0 ? line.RedeemAfter
                    : line.OldAmount > 0 ? line.OldAmount - line.Amount
                    : balance - line.Amount;
                if (balance < 0) balance = 0;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Prefers an explicit AddValue. Otherwise it treats Amount as the new total when it is at
    /// least OldAmount, so old 20 and amount 50 give 30. Failing both, it uses Amount plus any
    /// "(Add n)" bonus.
    /// </summary>
    private static decimal Added(GiftLine line)
    {
        if (line.AddValue > 0) return line.AddValue;
        if (line.OldAmount > 0 && line.Amount >= line.OldAmount) return line.Amount - line.OldAmount;
        return line.Amount + line.BonusNote;
    }

    private static string NoteFor(GiftLine line) => line.Kind switch
    {
        "ADD" => "Add",
        "REDEEM" => "Redeem",
        _ when !string.IsNullOrWhiteSpace(line.Seller) => "Sold by " + line.Seller.Trim(),
        _ => "Sale"
    };

    /// <summary>
    /// Hashes code, kind, second-precision time, amount and balance-after with SHA-256 and keeps 24
    /// hex characters. Re-reading the same data therefore reproduces the same ids.
    /// </summary>
    private static string RedeemId(GiftLine line, string kind, decimal balance)
    {
        string stable = $"{line.Code}|{kind}|{line.When:yyyyMMddHHmmss}|{line.Amount}|{balance}";
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stable)))[..24];
        return "leg-" + hash.ToLowerInvariant();
    }

    /// <summary>
    /// Checks run in order after stripping surrounding asterisks, so a type containing both REDEEM
    /// and ADD counts as REDEEM. A blank type is a SALE. ACTIV types become ACTIVATED, which Apply
    /// ignores but which sorts first. Any other type is decided by whether the amount text has an
    /// "(Add n)" note.
    /// </summary>
    private static string NormalizeKind(string type, string amountText)
    {
        string raw = type.Trim().Trim('*').ToUpperInvariant();
        if (raw.Contains("REDEEM", StringComparison.Ordinal)) return "REDEEM";
        if (raw.Contains("ADD", StringComparison.Ordinal)) return "ADD";
        if (raw.Contains("SALE", StringComparison.Ordinal) || raw.Length == 0) return "SALE";
        if (raw.Contains("ACTIV", StringComparison.Ordinal)) return "ACTIVATED";
        return AddNote.IsMatch(amountText) ? "ADD" : "SALE";
    }

    /// <summary>
    /// Takes the first signed number in the text and treats a comma as the decimal point. "$25.00
    /// (Add 5)" gives 25.00, "12,5" gives 12.5, and text without digits gives 0.
    /// </summary>
    private static decimal LeadingMoney(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var match = System.Text.RegularExpressions.Regex.Match(text.Trim(), @"[-+]?\d+(?:[.,]\d+)?");
        if (!match.Success) return 0;
        return decimal.TryParse(match.Value.Replace(',', '.'), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>
    /// Returns the number in an "(Add n)" note, so "50 (Add 10)" gives 10. It returns 0 when there
    /// is no note.
    /// </summary>
    private static decimal AddNoteMoney(string text)
    {
        var match = AddNote.Match(text ?? string.Empty);
        return match.Success && decimal.TryParse(match.Groups[1].Value, NumberStyles.Number,
            CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    /// <summary>
    /// Joins day and time when both are present. A result with no zone is assumed to be local time
    /// and then converted to UTC. The ISO text that Text produces for DateTime columns also parses
    /// here.
    /// </summary>
    private static DateTime? ParseWhen(string day, string time)
    {
        if (string.IsNullOrWhiteSpace(day) && string.IsNullOrWhiteSpace(time)) return null;
        string text = string.IsNullOrWhiteSpace(time) ? day.Trim() : day.Trim() + " " + time.Trim();
        if (!DateTime.TryParse(text, Us, DateTimeStyles.AllowWhiteSpaces, out var value)) return null;
        if (value.Kind == DateTimeKind.Unspecified) value = DateTime.SpecifyKind(value, DateTimeKind.Local);
        return value.ToUniversalTime();
    }

    /// <summary>
    /// Maps NULL to an empty string and formats DateTime values in round-trip "o" form. Everything
    /// else is converted with the invariant culture and trimmed.
    /// </summary>
    private static string Text(System.Data.Common.DbDataReader reader, int index)
    {
        if (reader.IsDBNull(index)) return string.Empty;
        object value = reader.GetValue(index);
        return value is DateTime dt
            ? dt.ToString("o", CultureInfo.InvariantCulture)
            : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    private static string Trim(string value, int max)
    {
        string t = value.Trim();
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>
    /// One row from either gift table with its money fields already parsed. Origin is "details" or
    /// "data" and decides which rows a code keeps.
    /// </summary>
    private sealed record GiftLine(
        string Code,
        string Kind,
        decimal Amount,
        decimal BonusNote,
        decimal AddValue,
        decimal RedeemAfter,
        decimal OldAmount,
        DateTime? When,
        string Pay,
        string Seller,
        string Origin)
    {
        /// <summary>
        /// Only breaks ties between lines with the same timestamp. Unknown kinds sort alongside
        /// sales.
        /// </summary>
        public int Priority => Kind switch { "ACTIVATED" => 0, "SALE" => 1, "ADD" => 2, "REDEEM" => 3, _ => 1 };
        /// <summary>
        /// Covers every field except Code, BonusNote and Origin. Code and Origin are already fixed
        /// within a deduplicated group, so two data rows equal on these fields count once.
        /// </summary>
        public string DedupeKey => $"{Kind}|{Amount}|{When:O}|{Pay}|{Seller}|{RedeemAfter}|{OldAmount}|{AddValue}";
    }
}
