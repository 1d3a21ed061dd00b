/*
 * Builds one list of salon client profiles from three files in the SalonCheckin folder under local
 * application data: a SQLite database of customers and check-ins, a JSON array of check-in
 * records, and a JSON map of birthdays. All three readers merge into one dictionary keyed by
 * PhoneKey, so a person found in several sources ends up as a single profile. Each reader returns
 * quietly when its file is missing, and it swallows any error, which keeps whatever it had already
 * merged. The order of the reads matters: the database goes first, so its names and favorites win,
 * because later sources only fill fields that are still blank.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using SalonManagement.Models;

namespace SalonManagement.Services;

/// <summary>
/// Reads CheckinAdmin3 customer profiles from the salon PC (SQLite + JSON mirrors).
/// </summary>
public static class SalonCheckinLocalClientReader
{
    /// <summary>
    /// Case-insensitive binding lets JSON property names in any casing fill LocalCheckInRow.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<SalonClientProfile> Read()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonCheckin");
        // The keys are digit strings produced by PhoneKey, so "(555) 010-2000" and "555.010.2000"
        // land on the same profile.
        var byPhone = new Dictionary<string, SalonClientProfile>(StringComparer.OrdinalIgnoreCase);

        ReadCustomersAndCheckIns(Path.Combine(root, "saloncheckin.db"), byPhone);
        ReadDailyJson(Path.Combine(root, "CheckInRecords.json"), byPhone);
        ReadBirthdays(Path.Combine(root, "ClientBirthdays.json"), byPhone);

        // A profile with no visit time sorts as DateTime.MinValue and ends up last, for example
        // one created only from a birthday.
        return byPhone.Values
            .OrderByDescending(c => c.LastVisitUtc ?? DateTime.MinValue)
            .ToList();
    }

    /// <summary>
    /// Makes two passes over one open connection: first the Customers table, then every check-in
    /// joined to its customer. A customer row with a parsable LastVisitAt also goes through
    /// TouchVisit, so it adds one to VisitCount on top of each of that customer's check-in rows.
    /// </summary>
    private static void ReadCustomersAndCheckIns(string dbPath, Dictionary<string, SalonClientProfile> byPhone)
    {
        if (!File.Exists(dbPath))
        {
            return;
        }

        try
        {
            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT Name, Phone, LastVisitAt FROM Customers";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var key = PhoneKey(reader.IsDBNull(1) ? null : reader.GetString(1));
                    // Keys shorter than seven digits are skipped, including a null or empty phone,
                    // so such a row never creates a profile.
                    if (key.Length < 7)
                    {
                        continue;
                    }

                    var row = GetOrAdd(byPhone, key, reader.IsDBNull(0) ? string.Empty : reader.GetString(0));
                    // The time is parsed with the invariant culture and read as local time when it
                    // has no offset. A missing or unparsable value calls no TouchVisit, but the
                    // profile still exists through GetOrAdd.
                    if (!reader.IsDBNull(2) && DateTime.TryParse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var last))
                    {
                        TouchVisit(row, last, null, null);
                    }
                }
            }

            using var visitCmd = connection.CreateCommand();
            // The inner join drops check-ins whose customer row is gone. The left joins keep
            // check-ins that have no service or technician, and those come back as null columns 3
            // and 4.
            visitCmd.CommandText = @"SELECT c.Name, c.Phone, i.CheckInTime, s.Name, t.Name
FROM CheckIns i
JOIN Customers c ON c.Id = i.CustomerId
LEFT JOIN Services s ON s.Id = i.ServiceId
LEFT JOIN Technicians t ON t.Id = i.TechnicianId";
            using var visitReader = visitCmd.ExecuteReader();
            while (visitReader.Read())
            {
                var key = PhoneKey(visitReader.IsDBNull(1) ? null : visitReader.GetString(1));
                if (key.Length < 7)
                {
                    continue;
                }

                var row = GetOrAdd(byPhone, key, visitReader.IsDBNull(0) ? string.Empty : visitReader.GetString(0));
                // A check-in with an unparsable time still counts as a visit, but it does not move
                // the first or last visit dates.
                DateTime? at = null;
                if (!visitReader.IsDBNull(2) && DateTime.TryParse(visitReader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                {
                    at = parsed;
                }

                var service = visitReader.FieldCount > 3 && !visitReader.IsDBNull(3) ? visitReader.GetString(3) : null;
                var tech = visitReader.FieldCount > 4 && !visitReader.IsDBNull(4) ? visitReader.GetString(4) : null;
                TouchVisit(row, at, service, tech);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each JSON record counts as one visit. Timestamp is not nullable, so a record without one
    /// arrives as DateTime.MinValue and is passed on as a real time.
    /// </summary>
    private static void ReadDailyJson(string path, Dictionary<string, SalonClientProfile> byPhone)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var rows = JsonSerializer.Deserialize<List<LocalCheckInRow>>(File.ReadAllText(path), Json);
            if (rows is null)
            {
                return;
            }

            foreach (var row in rows)
            {
                var key = PhoneKey(row.CustomerPhone);
                if (key.Length < 7)
                {
                    continue;
                }

                var profile = GetOrAdd(byPhone, key, row.CustomerName ?? string.Empty);
                // The main service and its upsells are joined, with blanks dropped. For example,
                // "Manicure" with upsells ["Gel", ""] becomes "Manicure, Gel".
                var services = string.Join(", ", new[] { row.SelectedService }.Concat(row.SelectedUpsells ?? [])
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                TouchVisit(profile, row.Timestamp, services, row.SelectedTechnician);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads entries of the form "phone:&lt;number&gt;" → "month-day". For example,
    /// "phone:555-010-2000" → "3-14" gives key 5550102000, month 3 and day 14. Month and day are
    /// not range-checked. A number with no other record gets a new profile with an empty name and
    /// no visits.
    /// </summary>
    private static void ReadBirthdays(string path, Dictionary<string, SalonClientProfile> byPhone)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), Json);
            if (map is null)
            {
                return;
            }

            foreach (var (key, value) in map)
            {
                if (!key.StartsWith("phone:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var phoneKey = PhoneKey(key["phone:".Length..]);
                if (phoneKey.Length < 7)
                {
                    continue;
                }

                var parts = (value ?? string.Empty).Split('-');
                if (parts.Length != 2 || !int.TryParse(parts[0], out var month) || !int.TryParse(parts[1], out var day))
                {
                    continue;
                }

                var row = GetOrAdd(byPhone, phoneKey, string.Empty);
                row.BirthdayMonth = month;
                row.BirthdayDay = day;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A new profile starts with SmsOptIn set to true. A name is only filled in while the stored
    /// one is blank, and it is trimmed, so the first non-blank name seen is the one that stays.
    /// </summary>
    private static SalonClientProfile GetOrAdd(Dictionary<string, SalonClientProfile> byPhone, string phone, string name)
    {
        if (!byPhone.TryGetValue(phone, out var row))
        {
            row = new SalonClientProfile { Phone = phone, SmsOptIn = true };
            byPhone[phone] = row;
        }

        if (string.IsNullOrWhiteSpace(row.Name) && !string.IsNullOrWhiteSpace(name))
        {
            row.Name = name.Trim();
        }

        return row;
    }

    /// <summary>
    /// Always adds one to VisitCount. With a time, it widens the first/last range: visits at 10:00
    /// then 09:00 leave first at 09:00 and last at 10:00. Last services and technician change only
    /// when the visit is at or after the current last one, so an equal time from a later source
    /// replaces them. Favorites are the first non-blank values recorded, not a tally, and they are
    /// never replaced.
    /// </summary>
    private static void TouchVisit(SalonClientProfile row, DateTime? at, string? services, string? tech)
    {
        row.VisitCount++;
        if (at.HasValue)
        {
            if (!row.FirstVisitUtc.HasValue || at.Value < row.FirstVisitUtc.Value)
            {
                row.FirstVisitUtc = at.Value;
            }

            if (!row.LastVisitUtc.HasValue || at.Value >= row.LastVisitUtc.Value)
            {
                row.LastVisitUtc = at.Value;
                if (!string.IsNullOrWhiteSpace(services))
                {
                    row.LastServices = services.Trim();
                }

                if (!string.IsNullOrWhiteSpace(tech))
                {
                    row.LastTechnician = tech.Trim();
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(services) && string.IsNullOrWhiteSpace(row.FavoriteService))
        {
            // Keeps only the first comma-separated entry, so "Manicure, Gel" becomes "Manicure".
            row.FavoriteService = services.Split(',', StringSplitOptions.TrimEntries)[0];
        }

        if (!string.IsNullOrWhiteSpace(tech) && string.IsNullOrWhiteSpace(row.FavoriteTechnician))
        {
            row.FavoriteTechnician = tech.Trim();
        }
    }

    /// <summary>
    /// Keeps only digits, drops the leading 1 of an 11-digit number, and keeps the last ten digits
    /// of a longer one. Examples: "+1 (555) 010-2000" → "5550102000", "445550102000" →
    /// "5550102000", and "010-2000" → "0102000", which still passes the seven-digit check.
    /// </summary>
    internal static string PhoneKey(string? phone)
    {
        var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits[0] == '1')
        {
            digits = digits[1..];
        }

        return digits.Length < 10 ? digits : digits[^10..];
    }

    /// <summary>
    /// Shape of one entry in CheckInRecords.json. SelectedService and SelectedUpsells are combined
    /// into a single services string.
    /// </summary>
    private sealed class LocalCheckInRow
    {
        public string? CustomerName { get; set; }

        public string? CustomerPhone { get; set; }

        public DateTime Timestamp { get; set; }

        public string? SelectedService { get; set; }

        public List<string>? SelectedUpsells { get; set; }

        public string? SelectedTechnician { get; set; }
    }
}
