// Stand-in for the salon cloud's check-in hub (api/saloncheckin/*) and marketing (api/marketing/*):
// desk tickets and their lookups, check-in events, the salon profile/catalog, the staff phone app
// bridge (mobile checkouts, time-clock punches, technician day), the desk's payment rails,
// clock-in security and payroll export (recorded), the client directory, marketing settings,
// birthdays and logs.
// In-memory state only (StubState).
using System.Text.Json.Nodes;

namespace SalonCloudStub;

public static class SalonCheckinRoutes
{
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static void MapSalonCheckin(this WebApplication app, StubState s)
    {
        var hub = app.MapGroup("/api/saloncheckin");

        // A ticket is found under any of its code forms; one held by another salon answers 409.
        hub.MapGet("/{salonId}/ticket/{code}", (string salonId, string code) => Program.Locked(s, () =>
            s.FindTicket(code) is not { } t ? Results.NotFound()
            : Same(t.SalonId, salonId) ? Results.Ok(t)
            : Results.Conflict(new { message = "Ticket belongs to another salon." })));

        hub.MapPost("/{salonId}/ticket/{ticketId}", (string salonId, string ticketId, TicketBody b) => Program.Locked(s, () =>
        {
            var t = s.FindTicket(ticketId);
            if (t is not null && !Same(t.SalonId, salonId)) return Results.Conflict(new { message = "Ticket belongs to another salon." });
            if (t is null) s.Tickets.Add(t = new Ticket { TicketId = ticketId, SalonId = salonId, Timestamp = DateTime.UtcNow });
            // Null fields keep what the ticket already holds.
            if (!string.IsNullOrWhiteSpace(b.Status)) t.Status = b.Status;
            if (b.TechnicianName is not null) t.TechnicianName = b.TechnicianName;
            if (b.ClientName is not null) t.ClientName = b.ClientName;
            if (!string.IsNullOrWhiteSpace(b.ServiceName))
                t.Services = new() { new TicketLine { Name = b.ServiceName, Price = b.Price ?? 0 } };
            else if (b.IsConsultation)
                t.Services = new();
            if (b.Price is decimal price) t.TotalPrice = price;
            return Results.Ok(t);
        }));

        hub.MapGet("/client/{phone}/salons", (string phone) => Program.Locked(s, () => Results.Ok(
            s.Tickets.Where(t => StubState.PhoneKey(t.ClientPhone) == StubState.PhoneKey(phone)).Select(t => t.SalonId)
                .Concat(s.Clients.Where(c => StubState.PhoneKey(c.Phone) == StubState.PhoneKey(phone)).Select(c => c.SalonId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(id => new { salonId = id, salonName = (string?)s.Profiles.GetValueOrDefault(id)?["salonName"] })
                .ToList())));

        hub.MapGet("/{salonId}/visits/{phone}", (string salonId, string phone) => Program.Locked(s, () =>
        {
            string key = StubState.PhoneKey(phone);
            var tickets = s.Tickets.Where(t => Same(t.SalonId, salonId) && StubState.PhoneKey(t.ClientPhone) == key).ToList();
            var client = s.Clients.FirstOrDefault(c => Same(c.SalonId, salonId) && StubState.PhoneKey(c.Phone) == key);
            if (tickets.Count == 0 && client is null) return Results.NotFound();
            return Results.Ok(new
            {
                salonId, clientId = key, name = client?.Name ?? tickets.LastOrDefault()?.ClientName, phone = key,
                points = tickets.Sum(t => t.Points), tickets
            });
        }));

        // A check-in event ties the ticket to the guest's phone and counts a visit in the directory.
        hub.MapPost("/{salonId}/events/checkin", (string salonId, CheckinEvent e) => Program.Locked(s, () =>
        {
            s.Record("checkin", e);
            if (!string.IsNullOrWhiteSpace(e.TicketId) && s.FindTicket(e.TicketId) is { } t && Same(t.SalonId, salonId))
            {
                if (!string.IsNullOrWhiteSpace(e.Phone)) t.ClientPhone = StubState.PhoneKey(e.Phone);
                if (!string.IsNullOrWhiteSpace(e.DisplayName)) t.ClientName = e.DisplayName;
            }
            if (StubState.PhoneKey(e.Phone).Length == 10)
            {
                var c = s.ClientFor(salonId, e.Phone!);
                if (!string.IsNullOrWhiteSpace(e.DisplayName)) c.Name = e.DisplayName;
                c.VisitCount++;
                c.FirstVisitUtc ??= e.Timestamp ?? DateTime.UtcNow;
                c.LastVisitUtc = e.Timestamp ?? DateTime.UtcNow;
            }
            return Results.Ok();
        }));

        hub.MapPost("/{salonId}/turn/complete", (string salonId, JsonObject body) => Program.Locked(s, () =>
        {
            s.Record("turn-complete", body);
            return Results.Ok();
        }));

        // Profile / catalog: the desk publishes it whole; registration seeds the salon name.
        hub.MapGet("/{salonId}/profile", (string salonId) => Program.Locked(s, () =>
            s.Profiles.TryGetValue(salonId, out var p) ? Results.Ok(p) : Results.NotFound()));
        hub.MapPost("/{salonId}/catalog", (string salonId, JsonObject body) => Program.Locked(s, () =>
        {
            body["salonId"] = salonId;
            s.Profiles[salonId] = body;
            return Results.Ok(body);
        }));

        // Staff phone app bridge: pending items until the desk acks them.
        MapPendingQueue(hub, s, "mobile-checkouts", s.MobileCheckouts);
        MapPendingQueue(hub, s, "time-clock", s.TimeClock);

        hub.MapPut("/{salonId}/technician-day/{techKey}/{day}", (string salonId, string techKey, string day, JsonObject body) =>
            Program.Locked(s, () =>
            {
                s.TechnicianDays[$"{salonId}|{techKey}|{day}"] = body;
                return Results.Ok();
            }));
        hub.MapGet("/{salonId}/technician-day/{techKey}/{day}", (string salonId, string techKey, string day) => Program.Locked(s, () =>
            s.TechnicianDays.TryGetValue($"{salonId}|{techKey}|{day}", out var snapshot) ? Results.Ok(snapshot) : Results.NotFound()));

        foreach (string kind in new[] { "payment-rails", "clock-security" })
            hub.MapPut($"/{{salonId}}/{kind}", (string salonId, JsonObject body) => Program.Locked(s, () =>
            {
                body["salonId"] = salonId;
                s.Record(kind, body);
                return Results.Ok();
            }));

        hub.MapPost("/{salonId}/staff-mobile/{action}", (string salonId, string action, JsonObject body) => Program.Locked(s, () =>
        {
            string phone = StubState.PhoneKey((string?)body["phone"]);
            if (phone.Length == 0) return Results.BadRequest(new { message = "phone is required." });
            if (Same(action, "revoke")) s.RevokedStaffPhones.Add($"{salonId}|{phone}");
            else if (Same(action, "restore")) s.RevokedStaffPhones.Remove($"{salonId}|{phone}");
            else return Results.NotFound();
            return Results.Ok(new { phone, revoked = Same(action, "revoke") });
        }));

        hub.MapPost("/{salonId}/staff-inbox", (string salonId, JsonObject body) => Program.Locked(s, () =>
        {
            body["salonId"] = salonId;
            s.Record("staff-inbox", body);
            return Results.Ok();
        }));

        // Cloud payroll: the desk's payroll export (with the owner credentials), recorded as received.
        hub.MapPost("/{salonId}/payroll-export", (string salonId, JsonObject body) => Program.Locked(s, () =>
        {
            body["salonId"] = salonId;
            s.Record("payroll-export", body);
            return Results.Ok(new { ok = true });
        }));

        hub.MapGet("/{salonId}/clients", (string salonId) => Program.Locked(s, () => Results.Ok(ClientDirectory(s, salonId))));

        var marketing = app.MapGroup("/api/marketing");
        marketing.MapGet("/settings", (string salonId) => Program.Locked(s, () => Results.Ok(
            s.MarketingSettings.TryGetValue(salonId, out var saved) ? saved : new JsonObject
            {
                ["salonId"] = salonId, ["salonName"] = (string?)s.Profiles.GetValueOrDefault(salonId)?["salonName"] ?? "",
                ["timeZoneId"] = "Eastern Standard Time", ["reviewSmsEnabled"] = false, ["googleReviewUrl"] = "",
                ["reviewDelayHours"] = 3, ["reviewTemplate"] = "", ["birthdaySmsEnabled"] = false, ["birthdayTemplate"] = ""
            })));
        marketing.MapPut("/settings", (JsonObject body) => Program.Locked(s, () =>
        {
            string? salonId = (string?)body["salonId"];
            if (string.IsNullOrWhiteSpace(salonId)) return Results.BadRequest(new { message = "salonId is required." });
            s.MarketingSettings[salonId] = body;
            return Results.Ok(body);
        }));
        marketing.MapPost("/clients", (MarketingClientBody b) => Program.Locked(s, () =>
        {
            if (string.IsNullOrWhiteSpace(b.SalonId) || StubState.PhoneKey(b.Phone).Length < 10)
                return Results.BadRequest(new { message = "salonId and a phone are required." });
            if (b.BirthdayMonth is < 1 or > 12 || b.BirthdayDay is < 1 or > 31)
                return Results.BadRequest(new { message = "Birthday is not a date." });
            var c = s.ClientFor(b.SalonId, b.Phone!);
            if (!string.IsNullOrWhiteSpace(b.Name)) c.Name = b.Name.Trim();
            c.BirthdayMonth = b.BirthdayMonth ?? c.BirthdayMonth;
            c.BirthdayDay = b.BirthdayDay ?? c.BirthdayDay;
            c.MarketingOptIn = b.MarketingOptIn ?? true;
            c.Source = b.Source ?? c.Source;
            return Results.Ok(c);
        }));
        marketing.MapGet("/birthdays", (string salonId, int? days) => Program.Locked(s, () =>
        {
            var today = DateTime.Today;
            var list = new List<Client>();
            foreach (var c in s.Clients.Where(c => Same(c.SalonId, salonId) && c.BirthdayMonth is not null && c.BirthdayDay is not null))
            {
                // 29 Feb falls on 1 Mar in other years.
                DateTime On(int year) => new DateTime(year, c.BirthdayMonth!.Value, 1).AddDays(c.BirthdayDay!.Value - 1);
                var next = On(today.Year) < today ? On(today.Year + 1) : On(today.Year);
                if ((next - today).TotalDays > (days ?? 30)) continue;
                c.NextBirthday = next;
                list.Add(c);
            }
            return Results.Ok(list.OrderBy(c => c.NextBirthday).ToList());
        }));
        marketing.MapGet("/logs", (string salonId) => Program.Locked(s, () => Results.Ok(
            s.MarketingLogs.Where(l => Same(l.SalonId, salonId)).OrderByDescending(l => l.SentUtc).Take(100).ToList())));
    }

    private static void MapPendingQueue(RouteGroupBuilder hub, StubState s, string name, List<JsonObject> queue)
    {
        hub.MapGet($"/{{salonId}}/{name}", (string salonId, bool? pending) => Program.Locked(s, () => Results.Ok(
            queue.Where(x => Same((string?)x["salonId"], salonId)
                             && (pending != true || Same((string?)x["status"], "PendingDeskImport"))).ToList())));
        hub.MapPost($"/{{salonId}}/{name}/{{id}}/ack", (string salonId, string id, JsonObject body) => Program.Locked(s, () =>
        {
            var item = queue.FirstOrDefault(x => Same((string?)x["salonId"], salonId) && Same((string?)x["id"], id));
            if (item is null) return Results.NotFound();
            item["status"] = "Imported";
            item["ack"] = body;
            return Results.Ok(item);
        }));
    }

    /// <summary>The salon's clients with their visit habits, as worked out from its tickets.</summary>
    public static object ClientDirectory(StubState s, string salonId)
    {
        var tickets = s.Tickets.Where(t => Same(t.SalonId, salonId)).OrderBy(t => t.Timestamp).ToList();
        foreach (var t in tickets.Where(t => StubState.PhoneKey(t.ClientPhone).Length == 10))
        {
            var c = s.ClientFor(salonId, t.ClientPhone!);
            if (string.IsNullOrWhiteSpace(c.Name)) c.Name = t.ClientName ?? "";
        }
        var clients = s.Clients.Where(c => Same(c.SalonId, salonId)).ToList();
        foreach (var c in clients)
        {
            var mine = tickets.Where(t => StubState.PhoneKey(t.ClientPhone) == StubState.PhoneKey(c.Phone)).ToList();
            if (mine.Count == 0) continue;
            c.LastTechnician = mine[^1].TechnicianName;
            c.LastServices = string.Join(", ", mine[^1].Services.Select(x => x.Name));
            c.FavoriteService = Top(mine.SelectMany(t => t.Services.Select(x => x.Name))).FirstOrDefault()?.Name;
            c.FavoriteTechnician = Top(mine.Select(t => t.TechnicianName)).FirstOrDefault()?.Name;
        }
        return new
        {
            salonId,
            clients,
            topServices = Top(tickets.SelectMany(t => t.Services.Select(x => x.Name))),
            topTechnicians = Top(tickets.Select(t => t.TechnicianName))
        };
    }

    private static List<NameCount> Top(IEnumerable<string?> names) =>
        names.Where(n => !string.IsNullOrWhiteSpace(n)).GroupBy(n => n!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new NameCount(g.Key, g.Count())).OrderByDescending(x => x.Count).Take(10).ToList();

    private sealed record NameCount(string Name, int Count);
}

public sealed record TicketBody(string? Status, string? TechnicianName, string? ServiceName, decimal? Price, string? ClientName, bool IsConsultation);

public sealed record CheckinEvent(string? SalonNumber, string? ClientId, string? Type, DateTime? Timestamp, string? Phone, string? DisplayName, string? TicketId);

public sealed record MarketingClientBody(string? SalonId, string? Phone, string? Name, int? BirthdayMonth, int? BirthdayDay, bool? MarketingOptIn, string? Source);
