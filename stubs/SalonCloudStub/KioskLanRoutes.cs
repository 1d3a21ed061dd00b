// Stand-in for the check-in kiosk's LAN API (/local/*), which the desk reaches through
// SalonSettings.KioskLanUrl with the kiosk's PIN. It answers from the same in-memory tickets and
// client directory as the cloud stand-in. PIN, bound salon and "LAN pull on" are set by PUT /test/kiosk.
namespace SalonCloudStub;

public static class KioskLanRoutes
{
    public static void MapKioskLan(this WebApplication app, StubState s)
    {
        app.MapGet("/local/health", () => Program.Locked(s, () =>
            s.Kiosk.LanPullOn ? Results.Ok(new { ok = true }) : Results.StatusCode(503)));

        app.MapGet("/local/clients", (HttpRequest r, string? salonId) => Program.Locked(s, () =>
            Check(s, r, salonId) ?? Results.Ok(SalonCheckinRoutes.ClientDirectory(s, s.Kiosk.SalonId ?? salonId ?? ""))));

        app.MapGet("/local/ticket", (HttpRequest r, string? code, string? salonId) => Program.Locked(s, () =>
        {
            if (Check(s, r, salonId) is { } refused) return refused;
            string? salon = s.Kiosk.SalonId ?? salonId;
            var t = s.FindTicket(code ?? "");
            if (t is null || (!string.IsNullOrWhiteSpace(salon) && !t.SalonId.Equals(salon, StringComparison.OrdinalIgnoreCase)))
                return Results.NotFound();
            string services = string.Join(", ", t.Services.Select(x => x.Name));
            return Results.Ok(new
            {
                ticketNumber = t.TicketId, barcodeValue = StubState.CompactCode(t.TicketId), customerName = t.ClientName,
                customerPhone = t.ClientPhone, serviceName = t.Services.FirstOrDefault()?.Name, servicesText = services,
                technicianName = t.TechnicianName, status = t.Status, totalPrice = t.TotalPrice, timestamp = t.Timestamp
            });
        }));
    }

    /// <summary>503 when LAN pull is off, 401 on a wrong PIN (query or X-Lan-Pin), 403 for another salon's id.</summary>
    private static IResult? Check(StubState s, HttpRequest r, string? salonId)
    {
        if (!s.Kiosk.LanPullOn) return Results.StatusCode(503);
        string pin = r.Headers["X-Lan-Pin"].ToString();
        if (pin.Length == 0) pin = r.Query["pin"].ToString();
        if (pin != s.Kiosk.Pin) return Results.Unauthorized();
        if (!string.IsNullOrWhiteSpace(s.Kiosk.SalonId) && !string.IsNullOrWhiteSpace(salonId)
            && !s.Kiosk.SalonId.Equals(salonId, StringComparison.OrdinalIgnoreCase))
            return Results.StatusCode(403);
        return null;
    }
}
