// Stand-in for the salon cloud (SalonCheckinApi:BaseUrl), the SMS wallet (/api/sms/*) and the
// check-in kiosk's LAN API (/local/*), for runs and tests on this machine. In-memory state only.
// Start: dotnet run --project stubs/SalonCloudStub --urls http://127.0.0.1:5080
// This file: the host, sign-in / registration / device and subscription stand-ins, the SMS wallet,
// AI text and e-mail stand-ins, the side-loaded update manifest, and the test-only routes under /test/.
using System.Text.Json;
using System.Text.Json.Nodes;
using SalonCloudStub;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNameCaseInsensitive = true);
var app = builder.Build();
var s = new StubState();

// ---- sign-in, registration, devices: plain stand-ins ----
// Each OTP is "sent" as a recorded "otp" (read through /test/sent?kind=otp); only that code verifies.
app.MapPost("/api/auth/activation/otp", (AuthBody b) => Program.Locked(s, () =>
{
    if (string.IsNullOrWhiteSpace(b.StoreId)) return Results.BadRequest(new { error = "Salon ID is required." });
    if (s.Accounts.ContainsKey(b.StoreId)) return Results.Conflict(new { error = "That salon ID is already registered." });
    string challengeId = s.NextId("otp"), code = StubState.NewOtp();
    s.Challenges[challengeId] = code;
    s.Record("otp", new { b.StoreId, b.Phone, code });
    return Results.Ok(new { challengeId });
}));
app.MapPost("/api/auth/activation/verify", (AuthBody b) => Program.Locked(s, () =>
    b.ChallengeId is not null && s.Challenges.TryGetValue(b.ChallengeId, out var code) && code == b.Code?.Trim()
        ? Results.Ok(new { verificationToken = "verified-" + b.ChallengeId })
        : Results.BadRequest(new { error = "Code not accepted." })));
app.MapPost("/api/auth/register", (AuthBody b) => Program.Locked(s, () =>
{
    if (string.IsNullOrWhiteSpace(b.StoreId)) return Results.BadRequest(new { error = "Salon ID is required." });
    if (s.Accounts.ContainsKey(b.StoreId)) return Results.Conflict(new { error = "That salon ID is already registered." });
    s.Accounts[b.StoreId] = new Account(b.StoreId, b.Username ?? "", b.Phone ?? "", b.Passcode ?? "");
    if (!string.IsNullOrWhiteSpace(b.SalonName) && !s.Profiles.ContainsKey(b.StoreId))
        s.Profiles[b.StoreId] = new JsonObject { ["salonId"] = b.StoreId, ["salonName"] = b.SalonName };
    return Results.Ok(new { storeId = b.StoreId });
}));
app.MapPost("/api/auth/login", (AuthBody b) => Program.Locked(s, () =>
{
    if (string.IsNullOrWhiteSpace(b.StoreId)) return Results.BadRequest(new { error = "Salon ID is required." });
    // A registered store checks its user name and passcode; any other store signs in (stand-in).
    if (s.Accounts.TryGetValue(b.StoreId, out var account)
        && (!string.Equals(account.Username, b.Username, StringComparison.OrdinalIgnoreCase) || account.Passcode != b.Passcode))
        return Results.Json(new { error = "Wrong user name or passcode." }, statusCode: 401);
    return Results.Ok(new { token = s.IssueToken(b.StoreId) });
}));
app.MapPost("/api/auth/pos-login/otp", (AuthBody b) => Program.Locked(s, () =>
{
    if (b.StoreId is null || !s.Accounts.TryGetValue(b.StoreId, out var account)
        || StubState.PhoneKey(account.Phone) != StubState.PhoneKey(b.Phone))
        return Results.NotFound(new { error = "No account matches that Salon ID and phone." });
    string code = StubState.NewOtp();
    s.Challenges[account.StoreId + "|" + StubState.PhoneKey(b.Phone)] = code;
    s.Record("otp", new { b.StoreId, b.Phone, code });
    return Results.Ok(new { message = "Code sent." });
}));
app.MapPost("/api/auth/pos-login/verify", (AuthBody b) => Program.Locked(s, () =>
    b.StoreId is not null && s.Accounts.TryGetValue(b.StoreId, out var account)
    && s.Challenges.TryGetValue(account.StoreId + "|" + StubState.PhoneKey(b.Phone), out var code) && code == b.Code?.Trim()
        ? Results.Ok(new { storeId = account.StoreId })
        : Results.BadRequest(new { error = "Code not accepted." })));
app.MapPost("/api/devices", (HttpRequest r, JsonObject body) => Program.Locked(s, () =>
{
    if (Program.Bearer(r) is null) return Results.Unauthorized();
    s.Record("device", body);
    return Results.Ok(new { ok = true });
}));

// ---- subscription (billing): unpaid unless a test sets it through /test/subscription ----
app.MapGet("/api/saloncheckin/{salonId}/subscription", (string salonId) => Program.Locked(s, () =>
    Results.Ok(s.Subscriptions.TryGetValue(salonId, out var set) ? set : new JsonObject
    {
        ["salonId"] = salonId, ["status"] = "unpaid", ["tier"] = "none", ["isPaused"] = false, ["isTrialActive"] = false,
        ["maxStaff"] = 0, ["unlimitedStaff"] = false, ["devicesAllowed"] = 0, ["billingPortalUrl"] = ""
    })));

// ---- SMS wallet ----
app.MapGet("/api/sms/wallet", (HttpRequest r) => Program.Locked(s, () =>
    Program.Bearer(r) is { } token && s.Tokens.TryGetValue(token, out var store)
        ? Results.Ok(s.WalletFor(store))
        : Results.Unauthorized()));
app.MapPost("/api/sms/send", (HttpRequest r, SmsBody b) => Program.Locked(s, () =>
{
    if (Program.Bearer(r) is not { } token || !s.Tokens.ContainsKey(token))
        return Results.Json(new { success = false, error = "Sign in to send SMS." }, statusCode: 401);
    if (string.IsNullOrWhiteSpace(b.StoreId) || string.IsNullOrWhiteSpace(b.To) || string.IsNullOrWhiteSpace(b.Message))
        return Results.BadRequest(new { success = false, error = "storeId, to and message are required." });
    var wallet = s.WalletFor(b.StoreId);
    var client = s.Clients.FirstOrDefault(c => c.SalonId.Equals(b.StoreId, StringComparison.OrdinalIgnoreCase)
                                               && StubState.PhoneKey(c.Phone) == StubState.PhoneKey(b.To));
    var log = new MarketingLog { Id = s.NextId("log"), SalonId = b.StoreId, Phone = b.To, Name = client?.Name, Message = b.Message, SentUtc = DateTime.UtcNow };
    s.MarketingLogs.Add(log);
    if (wallet.CreditsRemaining <= 0)
    {
        log.Status = "no-credit";
        return Results.Json(new { success = false, error = "Out of SMS credit.", creditsUsed = 0, creditsRemaining = 0 }, statusCode: 402);
    }
    wallet.CreditsRemaining--;
    wallet.TotalSent++;
    wallet.LastSentUtc = DateTime.UtcNow;
    s.Record("sms", b);
    return Results.Ok(new { success = true, creditsUsed = 1, creditsRemaining = wallet.CreditsRemaining });
}));

// ---- AI text and e-mail: plain stand-ins that record the request ----
app.MapPost("/api/ai/chat", (JsonObject body) => Program.Locked(s, () =>
{
    s.Record("ai", body);
    // The draft is the owner's own idea, with the ending the system prompt asks for.
    var ending = System.Text.RegularExpressions.Regex.Match((string?)body["systemPrompt"] ?? "", "End with \"([^\"]+)\"").Groups[1].Value;
    return Results.Ok(new { reply = $"{{hi}} {((string?)body["message"] ?? "").Trim().TrimEnd('.')} at {{salon}}. {ending}".Trim() });
}));
app.MapPost("/api/marketing/generate-template", (JsonObject body) => Program.Locked(s, () =>
{
    s.Record("ai", body);
    var offer = string.Join(": ", new[] { (string?)body["occasion"], (string?)body["prompt"] }.Where(t => !string.IsNullOrWhiteSpace(t)));
    return Results.Ok(new { text = $"{{hi}} {offer.Trim().TrimEnd('.')} at {{salon}}. Reply STOP to opt out.", fromAi = false });
}));
app.MapPost("/api/email/send", (JsonObject body) => Program.Locked(s, () =>
{
    if (string.IsNullOrWhiteSpace((string?)body["to"])) return Results.BadRequest(new { error = "to is required." });
    s.Record("email", body);
    return Results.Ok(new { ok = true });
}));

// ---- side-loaded update manifest (point AppUpdate:SideloadUpdateManifestUrl here); its version is the
// stand-in's setting UpdateManifest:Version (e.g. --UpdateManifest:Version 9.0.0.0 to see the prompt) ----
app.MapGet("/downloads/salonmanagement-update.json", (HttpRequest r) => Results.Ok(new
{
    version = app.Configuration["UpdateManifest:Version"] ?? "1.0.0.0",
    downloadPageUrl = $"{r.Scheme}://{r.Host}/downloads/salon-management.html"
}));
app.MapGet("/downloads/salon-management.html", () =>
    Results.Content("<html><body><h1>Salon Management</h1><p>Update download (stand-in).</p></body></html>", "text/html"));

// ---- test-only routes ----
app.MapPut("/test/subscription/{salonId}", (string salonId, JsonObject body) => Program.Locked(s, () =>
{
    body["salonId"] = salonId;
    s.Subscriptions[salonId] = body;
    return Results.Ok(body);
}));
app.MapPost("/test/sms-wallet", (SmsBody b) => Program.Locked(s, () =>
{
    if (string.IsNullOrWhiteSpace(b.StoreId)) return Results.BadRequest();
    var wallet = s.WalletFor(b.StoreId);
    if (b.Credits is int credits) wallet.CreditsRemaining = credits;
    return Results.Ok(new { storeId = b.StoreId, wallet.CreditsRemaining, token = s.IssueToken(b.StoreId) });
}));
app.MapPost("/test/{salonId}/mobile-checkouts", (string salonId, JsonObject body) =>
    Program.Locked(s, () => Results.Ok(Program.Queue(s, s.MobileCheckouts, salonId, body, "mc"))));
app.MapPost("/test/{salonId}/time-clock", (string salonId, JsonObject body) =>
    Program.Locked(s, () => Results.Ok(Program.Queue(s, s.TimeClock, salonId, body, "tc"))));
app.MapPut("/test/kiosk", (KioskConfig k) => Program.Locked(s, () => { s.Kiosk = k; return Results.Ok(k); }));
app.MapGet("/test/sent", (string? kind) => Program.Locked(s, () =>
    Results.Ok(s.Sent.Where(x => kind is null || x.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase)).ToList())));

app.MapSalonCheckin(s);
app.MapGiftCardsAndAppointments(s);
app.MapKioskLan(s);
app.Run();

public partial class Program
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Every handler runs under one lock: the state is plain collections.</summary>
    public static IResult Locked(StubState s, Func<IResult> handler)
    {
        lock (s.Gate) return handler();
    }

    public static string? Bearer(HttpRequest r)
    {
        string header = r.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header.Length > 7 ? header[7..].Trim() : null;
    }

    /// <summary>Queues a mobile checkout or punch as the staff phone app would: pending until the desk acks it.</summary>
    public static JsonObject Queue(StubState s, List<JsonObject> list, string salonId, JsonObject body, string prefix)
    {
        if (string.IsNullOrWhiteSpace((string?)body["id"])) body["id"] = s.NextId(prefix);
        body["salonId"] = salonId;
        body["status"] = "PendingDeskImport";
        body["createdUtc"] ??= DateTime.UtcNow;
        list.Add(body);
        return body;
    }
}

public sealed record AuthBody(string? StoreId, string? DeviceId, string? Phone, string? ChallengeId, string? Code,
    string? Username, string? Passcode, string? SalonName);

public sealed record SmsBody(string? StoreId, string? To, string? Message, int? Credits);
