/*
 * Stores desk data as one JSON file per record under a per-user local folder, split into tickets,
 * checkouts, punches and forward subfolders. Tickets are written by id, looked up by id or
 * barcode, and turned into SalonCheckinLocalTicket values. Checkouts and punches are saved, listed
 * and deleted by id. Forward entries hold a relative path and a body under random file names and
 * are listed back with their file paths. The file system is the only shared state, and reads skip
 * any file that fails to parse.
 */
using System.IO;
using System.Text.Json;

namespace SalonManagement.Services;

public static class DeskLanInbox
{
    /// <summary>
    /// Computed once when the type is first used; every subfolder and file path is built beneath
    /// it.
    /// </summary>
    public static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalonManagement", "desk-lan");

    /// <summary>
    /// Writes camelCase property names and reads them back whatever their case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static void SaveTicket(DeskLanTicket ticket)
    {
        // A blank id is dropped without error; a repeated id overwrites the earlier file.
        if (string.IsNullOrWhiteSpace(ticket.TicketId)) return;

        var path = TicketPath(ticket.TicketId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(ticket, Json));
    }

    public static SalonCheckinLocalTicket? FindTicket(string code)
    {
        // Null becomes empty and surrounding spaces are removed, so a null or blank code finds
        // nothing.
        var key = (code ?? string.Empty).Trim();
        if (key.Length == 0) return null;

        // The direct hit is tried first, with the code made file-safe the same way SaveTicket
        // names files. If that file exists but fails to read, ToLocal gets null and the method
        // returns null without running the scan below.
        var byId = TicketPath(key);
        if (File.Exists(byId))
            return ToLocal(Read<DeskLanTicket>(byId));

        var folder = Path.Combine(Root, "tickets");
        if (!Directory.Exists(folder)) return null;

        // The slow path reads every ticket and compares the trimmed code, ignoring case, with the
        // stored id or barcode. The first match in enumeration order wins.
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            var row = Read<DeskLanTicket>(file);
            if (row == null) continue;
            if (string.Equals(row.TicketId, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(row.Barcode, key, StringComparison.OrdinalIgnoreCase))
                return ToLocal(row);
        }

        return null;
    }

    public static IReadOnlyList<SalonManagement.Services.Interfaces.CloudMobileCheckoutDto> ReadCheckouts()
        => ReadFolder<SalonManagement.Services.Interfaces.CloudMobileCheckoutDto>("checkouts");

    public static void SaveCheckout(SalonManagement.Services.Interfaces.CloudMobileCheckoutDto row)
    {
        // A missing id is replaced with "lan-" plus 32 hex digits. The row itself is updated, so
        // the caller sees the id used for the file name.
        if (string.IsNullOrWhiteSpace(row.Id)) row.Id = "lan-" + Guid.NewGuid().ToString("N");
        Write("checkouts", row.Id, row);
    }

    public static void DeleteCheckout(string id) => Delete("checkouts", id);

    public static IReadOnlyList<SalonManagement.Services.Interfaces.CloudMobileTimeClockDto> ReadPunches()
        => ReadFolder<SalonManagement.Services.Interfaces.CloudMobileTimeClockDto>("punches");

    public static void SavePunch(SalonManagement.Services.Interfaces.CloudMobileTimeClockDto row)
    {
        if (string.IsNullOrWhiteSpace(row.Id)) row.Id = "lan-" + Guid.NewGuid().ToString("N");
        Write("punches", row.Id, row);
    }

    public static void DeletePunch(string id) => Delete("punches", id);

    public static void QueueCloudForward(string relativePath, string body)
    {
        var dir = Path.Combine(Root, "forward");
        Directory.CreateDirectory(dir);
        // Each call gets a fresh GUID name, so identical requests are queued as separate files.
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(new DeskLanForward { Path = relativePath, Body = body }, Json));
    }

    /// <summary>
    /// Each entry keeps its file path next to the parsed row. Files that fail to parse or have a
    /// blank Path are left out.
    /// </summary>
    public static IReadOnlyList<(string Path, DeskLanForward Row)> ReadForwards()
    {
        var dir = Path.Combine(Root, "forward");
        if (!Directory.Exists(dir)) return Array.Empty<(string, DeskLanForward)>();
        var list = new List<(string, DeskLanForward)>();
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            var row = Read<DeskLanForward>(file);
            if (row != null && !string.IsNullOrWhiteSpace(row.Path))
                list.Add((file, row));
        }

        return list;
    }

    private static SalonCheckinLocalTicket? ToLocal(DeskLanTicket? row)
    {
        if (row == null || string.IsNullOrWhiteSpace(row.TicketId)) return null;
        // The service name comes from the first line with a non-blank Name, then falls back to
        // ServiceName, then to empty.
        var service = row.Services.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Name))?.Name ?? row.ServiceName ?? string.Empty;
        // Defaults fill the gaps: a blank barcode reuses the trimmed id, a blank name becomes
        // "Guest", a blank status becomes "CheckedIn", and an unset timestamp becomes local now.
        // The phone keeps only digits, so "+1 (555) 010-2000" becomes "15550102000".
        return new SalonCheckinLocalTicket
        {
            TicketNumber = row.TicketId.Trim(),
            BarcodeValue = string.IsNullOrWhiteSpace(row.Barcode) ? row.TicketId.Trim() : row.Barcode.Trim(),
            CustomerName = string.IsNullOrWhiteSpace(row.ClientName) ? "Guest" : row.ClientName.Trim(),
            CustomerPhone = new string((row.ClientPhone ?? string.Empty).Where(char.IsDigit).ToArray()),
            ServiceName = service,
            TechnicianName = row.TechnicianName ?? string.Empty,
            Status = string.IsNullOrWhiteSpace(row.Status) ? "CheckedIn" : row.Status,
            TotalPrice = row.TotalPrice,
            Timestamp = row.Timestamp == default ? DateTime.Now : row.Timestamp,
        };
    }

    private static string TicketPath(string code) => Path.Combine(Root, "tickets", Safe(code) + ".json");

    private static void Write<T>(string folderName, string id, T value)
    {
        var path = Path.Combine(Root, folderName, Safe(id) + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
    }

    private static void Delete(string folderName, string id)
    {
        // A missing file and any delete error are both ignored, so deleting an unknown id does
        // nothing.
        var path = Path.Combine(Root, folderName, Safe(id) + ".json");
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // best effort
        }
    }

    private static List<T> ReadFolder<T>(string folderName)
    {
        var dir = Path.Combine(Root, folderName);
        if (!Directory.Exists(dir)) return new List<T>();
        var list = new List<T>();
        // A file that fails to read is skipped and does not stop the listing.
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            var row = Read<T>(file);
            if (row != null) list.Add(row);
        }

        return list;
    }

    private static T? Read<T>(string path)
    {
        try
        {
            // Any failure, from a vanished file to malformed JSON, returns default, which every
            // caller here treats as "skip this file".
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// After trimming, every character other than a letter, a digit, '-' or '_' becomes '_'. Ids
    /// that differ only in such characters therefore share a file: "A 1" and "A/1" both map to
    /// "A_1". An empty result becomes "item".
    /// </summary>
    private static string Safe(string value)
    {
        var chars = (value ?? string.Empty).Trim().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] is not ('-' or '_'))
                chars[i] = '_';
        }

        var safe = new string(chars);
        return safe.Length == 0 ? "item" : safe;
    }
}

/// <summary>
/// This is the stored ticket shape; when converted, names in Services take priority over
/// ServiceName.
/// </summary>
public sealed class DeskLanTicket
{
    public string TicketId { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Status { get; set; } = "CheckedIn";
    public string? ClientName { get; set; }
    public string? ClientPhone { get; set; }
    public string? ServiceName { get; set; }
    public string? TechnicianName { get; set; }
    public decimal TotalPrice { get; set; }
    public DateTime Timestamp { get; set; }
    public List<DeskLanTicketLine> Services { get; set; } = new();
}

public sealed class DeskLanTicketLine
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public bool IsUpsell { get; set; }
    public int DurationMinutes { get; set; }
}

/// <summary>
/// A queued forward request: a relative path plus the raw body text, stored as given.
/// </summary>
public sealed class DeskLanForward
{
    public string Path { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
}
