// Stand-in for the salon cloud, the SMS wallet and the check-in kiosk's LAN API:
// the in-memory state every route works on, and its records. Nothing is persisted.
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SalonCloudStub;

public sealed class StubState
{
    private int _seq;
    public readonly object Gate = new();

    public string NextId(string prefix) => $"{prefix}-{Interlocked.Increment(ref _seq)}";

    public readonly List<Ticket> Tickets = new();
    public readonly List<GiftCard> GiftCards = new();
    public readonly List<Appointment> Appointments = new();
    public readonly Dictionary<string, JsonObject> Schedules = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, JsonObject> Profiles = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<JsonObject> MobileCheckouts = new();
    public readonly List<JsonObject> TimeClock = new();
    public readonly Dictionary<string, JsonObject> TechnicianDays = new(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> RevokedStaffPhones = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<Client> Clients = new();
    public readonly Dictionary<string, JsonObject> MarketingSettings = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<MarketingLog> MarketingLogs = new();
    public readonly Dictionary<string, Wallet> Wallets = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> Tokens = new();            // bearer token -> store id
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> Challenges = new();        // challenge id (or store|phone) -> OTP code
    public readonly Dictionary<string, JsonObject> Subscriptions = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<Recorded> Sent = new();                          // e-mail, SMS, AI, inbox, events
    public KioskConfig Kiosk = new();

    public void Record(string kind, object? body) =>
        Sent.Add(new Recorded(kind, JsonSerializerHelper.ToNode(body), DateTime.UtcNow));

    public Wallet WalletFor(string storeId)
    {
        if (!Wallets.TryGetValue(storeId, out var wallet))
            Wallets[storeId] = wallet = new Wallet { StoreId = storeId };
        return wallet;
    }

    public string IssueToken(string storeId)
    {
        string token = "stub-" + Guid.NewGuid().ToString("N");
        Tokens[token] = storeId;
        return token;
    }

    public static string NewOtp() => Random.Shared.Next(100000, 1000000).ToString();

    public static string PhoneKey(string? phone)
    {
        string digits = new((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length > 10 ? digits[^10..] : digits;
    }

    /// <summary>Ticket codes compare case-insensitively and without dashes or spaces (DH-260513-001 = dh260513001).</summary>
    public static string CompactCode(string? code) =>
        new string((code ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    public Ticket? FindTicket(string code) =>
        Tickets.FirstOrDefault(t => string.Equals(t.TicketId, code, StringComparison.OrdinalIgnoreCase))
        ?? Tickets.FirstOrDefault(t => CompactCode(t.TicketId) == CompactCode(code));

    public Client ClientFor(string salonId, string phone)
    {
        string key = PhoneKey(phone);
        var client = Clients.FirstOrDefault(c => c.SalonId.Equals(salonId, StringComparison.OrdinalIgnoreCase) && PhoneKey(c.Phone) == key);
        if (client is null) Clients.Add(client = new Client { SalonId = salonId, Phone = key });
        return client;
    }
}

public static class JsonSerializerHelper
{
    public static JsonNode? ToNode(object? value) =>
        value as JsonNode ?? System.Text.Json.JsonSerializer.SerializeToNode(value, Program.Json);
}

public sealed record Recorded(string Kind, JsonNode? Body, DateTime Utc);

public sealed class TicketLine
{
    public string? Name { get; set; }
    public decimal Price { get; set; }
}

public sealed class Ticket
{
    public string TicketId { get; set; } = string.Empty;
    [JsonIgnore] public string SalonId { get; set; } = string.Empty;
    public string Status { get; set; } = "Assigned";
    public List<TicketLine> Services { get; set; } = new();
    public string? TechnicianName { get; set; }
    public decimal TotalPrice { get; set; }
    public int Points { get; set; }
    public DateTime Timestamp { get; set; }
    public string? ClientName { get; set; }
    public string? ClientPhone { get; set; }
}

public sealed class GiftCard
{
    public string? Id { get; set; }
    public string? Code { get; set; }
    public decimal Amount { get; set; }
    public decimal Balance { get; set; }
    public string? Status { get; set; }
    public string? RecipientName { get; set; }
    public string? RecipientPhone { get; set; }
    public string? RecipientEmail { get; set; }
    public string? PurchaserName { get; set; }
    public string? PurchaserPhone { get; set; }
    public string? SalonId { get; set; }
    public string? LocalId { get; set; }
    public string? Source { get; set; }
    public string? BarcodeDigits { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? Message { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public DateTime CreatedUtc { get; set; }
    [JsonIgnore] public List<Redeem> Redeems { get; } = new();
}

public sealed class Redeem
{
    public string Id { get; set; } = string.Empty;
    public string? LocalId { get; set; }
    public decimal Amount { get; set; }
    public bool Voided { get; set; }
}

public sealed class Appointment
{
    public string Id { get; set; } = string.Empty;
    public string? LocalId { get; set; }
    public string SalonId { get; set; } = string.Empty;
    public string? ClientName { get; set; }
    public string? ClientPhone { get; set; }
    public string? ServiceId { get; set; }
    public string? ServiceName { get; set; }
    public string? TechnicianId { get; set; }
    public string? TechnicianName { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    public int DurationMinutes { get; set; }
    public string Status { get; set; } = "Scheduled";
    public string? Notes { get; set; }
    public string? Source { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

public sealed class Client
{
    [JsonIgnore] public string SalonId { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool SmsOptIn { get; set; } = true;
    public bool MarketingOptIn { get; set; } = true;
    public int? BirthdayMonth { get; set; }
    public int? BirthdayDay { get; set; }
    public string? Source { get; set; }
    public int VisitCount { get; set; }
    public DateTime? FirstVisitUtc { get; set; }
    public DateTime? LastVisitUtc { get; set; }
    public string? LastTechnician { get; set; }
    public string? LastServices { get; set; }
    public string? FavoriteService { get; set; }
    public string? FavoriteTechnician { get; set; }
    public DateTime? NextBirthday { get; set; }
}

public sealed class MarketingLog
{
    public string Id { get; set; } = string.Empty;
    [JsonIgnore] public string SalonId { get; set; } = string.Empty;
    public string Kind { get; set; } = "sms";
    public string Phone { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Status { get; set; } = "sent";
    public DateTime SentUtc { get; set; }
}

public sealed class Wallet
{
    public string StoreId { get; set; } = string.Empty;
    public int CreditsRemaining { get; set; }
    public int TotalPurchased { get; set; }
    public int TotalSent { get; set; }
    public DateTime? LastPurchaseUtc { get; set; }
    public DateTime? LastSentUtc { get; set; }
    public string PurchaseUrl { get; set; } = string.Empty;
}

public sealed record Account(string StoreId, string Username, string Phone, string Passcode);

public sealed class KioskConfig
{
    public string Pin { get; set; } = "1234";
    public string? SalonId { get; set; }
    public bool LanPullOn { get; set; } = true;
}
