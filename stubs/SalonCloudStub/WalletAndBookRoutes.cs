// Stand-in for the salon cloud's gift card wallet (api/giftcards/*) and public appointment book
// (api/appointments/*): balances, redeems and voids, appointments with slot checks, check-in and
// cancel, and both change feeds in the {serverTime, revision, items} envelope. In-memory state only.
using System.Text.Json.Nodes;

namespace SalonCloudStub;

public static class WalletAndBookRoutes
{
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static IResult Refuse(int status, string message) => Results.Json(new { message }, statusCode: status);

    public static void MapGiftCardsAndAppointments(this WebApplication app, StubState s)
    {
        var cards = app.MapGroup("/api/giftcards");
        cards.MapGet("/{code}", (string code, string? salonId) => Program.Locked(s, () =>
            s.GiftCards.FirstOrDefault(c => Same(c.Code, code) && (salonId is null || Same(c.SalonId, salonId))) is { } card
                ? Results.Ok(card) : Results.NotFound()));
        cards.MapGet("/", (string salonId) => Program.Locked(s, () => Results.Ok(s.GiftCards.Where(c => Same(c.SalonId, salonId)).ToList())));

        cards.MapPost("/", (GiftCard b) => Program.Locked(s, () =>
        {
            if (string.IsNullOrWhiteSpace(b.SalonId) || b.Amount <= 0) return Refuse(400, "salonId and a positive amount are required.");
            if (string.IsNullOrWhiteSpace(b.Code)) b.Code = "GC" + Random.Shared.Next(10_000_000, 99_999_999);
            if (s.GiftCards.Any(c => Same(c.Code, b.Code))) return Refuse(409, "Gift card code is already issued.");
            b.Id = s.NextId("gc");
            b.Balance = b.Amount;
            b.Status = "Active";
            b.CreatedUtc = b.UpdatedUtc = DateTime.UtcNow;
            s.GiftCards.Add(b);
            return Results.Ok(b);
        }));

        cards.MapPost("/redeem", (RedeemBody b) => Program.Locked(s, () =>
        {
            var card = s.GiftCards.FirstOrDefault(c => Same(c.Code, b.Code?.Trim()));
            if (card is null) return Refuse(404, "Gift card not found.");
            // The local id makes a retried redeem harmless.
            if (!string.IsNullOrWhiteSpace(b.LocalId) && card.Redeems.Any(r => Same(r.LocalId, b.LocalId))) return Results.Ok(card);
            if (b.Amount <= 0) return Refuse(400, "Amount must be positive.");
            if (Same(card.Status, "Void")) return Refuse(409, "Gift card is void.");
            if (card.ExpiresAt is { } exp && exp < DateTime.UtcNow) return Refuse(409, "Gift card has expired.");
            if (b.Amount > card.Balance) return Refuse(409, $"Balance is only {card.Balance:0.00}.");
            card.Redeems.Add(new Redeem { Id = s.NextId("rd"), LocalId = b.LocalId, Amount = b.Amount });
            card.Balance -= b.Amount;
            card.Status = card.Balance == 0 ? "Redeemed" : "Active";
            card.UpdatedUtc = DateTime.UtcNow;
            return Results.Ok(card);
        }));

        cards.MapPost("/redeem/void", (RedeemBody b) => Program.Locked(s, () =>
        {
            var card = s.GiftCards.FirstOrDefault(c => Same(c.Code, b.Code?.Trim()));
            if (card is null) return Refuse(404, "Gift card not found.");
            string? key = b.RedeemId ?? b.LocalId;
            // No redeem id voids the last redeem still standing.
            var redeem = key is null
                ? card.Redeems.LastOrDefault(r => !r.Voided)
                : card.Redeems.FirstOrDefault(r => Same(r.Id, key) || Same(r.LocalId, key));
            if (redeem is null) return Refuse(404, "No such redeem on this card.");
            if (redeem.Voided) return Refuse(409, "That redeem is already void.");
            redeem.Voided = true;
            card.Balance += redeem.Amount;
            card.Status = "Active";
            card.UpdatedUtc = DateTime.UtcNow;
            return Results.Ok(card);
        }));

        cards.MapPost("/changed", (SinceBody b) => Program.Locked(s, () =>
            Results.Ok(Feed(s.GiftCards.Where(c => Same(c.SalonId, b.SalonId) && c.UpdatedUtc > b.Since.ToUniversalTime()).ToList()))));

        // Public balance check: the PIN is the last four digits of the recipient's or purchaser's phone.
        cards.MapPost("/balance", (BalanceBody b) => Program.Locked(s, () =>
        {
            var card = s.GiftCards.FirstOrDefault(c => Same(c.Code, b.Code?.Trim()));
            if (card is null) return Results.NotFound();
            static string Last4(string? phone) { var d = StubState.PhoneKey(phone); return d.Length >= 4 ? d[^4..] : ""; }
            bool ok = b.Pin is { Length: 4 } && (b.Pin == Last4(card.RecipientPhone) || b.Pin == Last4(card.PurchaserPhone));
            if (!ok) return Results.Ok(new { ok = false });
            string code = card.Code ?? "";
            return Results.Ok(new
            {
                ok, maskedCode = code.Length > 4 ? new string('*', code.Length - 4) + code[^4..] : code,
                amount = card.Amount, balance = card.Balance, status = card.Status, expiresAt = card.ExpiresAt
            });
        }));

        var book = app.MapGroup("/api/appointments");
        book.MapPost("/", (AppointmentBody b) => Program.Locked(s, () => Upsert(s, b)));
        book.MapPost("/create", (AppointmentBody b) => Program.Locked(s, () => Upsert(s, b)));

        book.MapPost("/list", (ListBody b) => Program.Locked(s, () =>
        {
            if (!DateOnly.TryParse(b.From, out var from) || !DateOnly.TryParse(b.To, out var to))
                return Refuse(400, "from and to must be yyyy-MM-dd.");
            return Results.Ok(s.Appointments.Where(a => Same(a.SalonId, b.SalonId)
                && DateOnly.FromDateTime(a.StartTime.DateTime) >= from && DateOnly.FromDateTime(a.StartTime.DateTime) <= to)
                .OrderBy(a => a.StartTime).ToList());
        }));

        book.MapPost("/changed", (SinceBody b) => Program.Locked(s, () =>
            Results.Ok(Feed(s.Appointments.Where(a => Same(a.SalonId, b.SalonId) && a.UpdatedUtc > b.Since.ToUniversalTime()).ToList()))));

        book.MapPost("/check-in", (AppointmentBody b) => Program.Locked(s, () => SetStatus(s, b, "CheckedIn")));
        book.MapPost("/cancel", (AppointmentBody b) => Program.Locked(s, () => SetStatus(s, b, "Cancelled")));

        book.MapPut("/schedule/{salonId}", (string salonId, JsonObject body) => Program.Locked(s, () =>
        {
            s.Schedules[salonId] = body;
            return Results.Ok();
        }));
    }

    private static object Feed<T>(List<T> items)
    {
        var now = DateTime.UtcNow;
        return new { serverTime = now, revision = now, items };
    }

    private static Appointment? Find(StubState s, AppointmentBody b)
    {
        string? id = b.AppointmentId ?? b.Id;
        return s.Appointments.FirstOrDefault(a => (b.SalonId is null || Same(a.SalonId, b.SalonId))
            && ((!string.IsNullOrWhiteSpace(id) && Same(a.Id, id)) || (!string.IsNullOrWhiteSpace(b.LocalId) && Same(a.LocalId, b.LocalId))));
    }

    private static IResult SetStatus(StubState s, AppointmentBody b, string status)
    {
        if (Find(s, b) is not { } a) return Refuse(404, "Appointment not found.");
        a.Status = status;
        a.UpdatedUtc = DateTime.UtcNow;
        return Results.Ok(a);
    }

    /// <summary>Creates or updates by id or local id; a technician's overlapping booking answers 409.</summary>
    private static IResult Upsert(StubState s, AppointmentBody b)
    {
        if (string.IsNullOrWhiteSpace(b.SalonId)) return Refuse(400, "salonId is required.");
        var start = b.Start ?? b.ScheduledTime;
        if (start is null) return Refuse(400, "start is required.");
        int minutes = b.DurationMinutes > 0 ? b.DurationMinutes : b.End is { } e ? (int)(e - start.Value).TotalMinutes : 60;
        var end = start.Value.AddMinutes(Math.Max(minutes, 1));
        var existing = Find(s, b);
        if (!string.IsNullOrWhiteSpace(b.TechnicianId)
            && s.Appointments.Any(a => a != existing && Same(a.SalonId, b.SalonId) && Same(a.TechnicianId, b.TechnicianId)
                                       && a.Status is not ("Cancelled" or "NoShow") && a.StartTime < end && start < a.EndTime))
            return Refuse(409, "That time was just booked online. Pick another opening.");

        var appt = existing ?? new Appointment { Id = string.IsNullOrWhiteSpace(b.AppointmentId ?? b.Id) ? s.NextId("apt") : (b.AppointmentId ?? b.Id)! };
        if (existing is null) s.Appointments.Add(appt);
        appt.SalonId = b.SalonId;
        appt.LocalId = b.LocalId ?? appt.LocalId;
        appt.ClientName = b.ClientName ?? b.Name;
        appt.ClientPhone = b.ClientPhone ?? b.Phone;
        appt.ServiceId = b.ServiceId;
        appt.ServiceName = b.ServiceName ?? b.Service;
        appt.TechnicianId = b.TechnicianId;
        appt.TechnicianName = b.TechnicianName;
        appt.StartTime = start.Value;
        appt.EndTime = end;
        appt.DurationMinutes = (int)(end - start.Value).TotalMinutes;
        appt.Notes = b.Notes;
        appt.Source = b.Source ?? appt.Source;
        appt.UpdatedUtc = DateTime.UtcNow;
        return Results.Ok(appt);
    }
}

public sealed record RedeemBody(string? Code, decimal Amount, string? SalonId, string? LocalId, string? RedeemId);

public sealed record SinceBody(string? SalonId, DateTime Since);

public sealed record BalanceBody(string? SalonId, string? Code, string? Pin);

public sealed record ListBody(string? SalonId, string? From, string? To);

public sealed record AppointmentBody(string? AppointmentId, string? Id, string? LocalId, string? SalonId,
    string? ClientName, string? Name, string? ClientPhone, string? Phone, string? ServiceId, string? ServiceName, string? Service,
    string? TechnicianId, string? TechnicianName, DateTimeOffset? ScheduledTime, DateTimeOffset? Start, DateTimeOffset? End,
    int DurationMinutes, string? Notes, string? Source);
