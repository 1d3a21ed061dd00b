using System.Net.Http.Json;
using System.Text.Json.Nodes;
using SalonManagement.Models;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;

namespace SalonManagement.Tests;

// The cloud client against the stand-in cloud. The session store writes under LocalApplicationData,
// pointed at a temp folder (XDG_DATA_HOME) as in SubscriptionTests.
[Collection("LocalAppData")]
public class CloudClientTests : LocalAppDataTest, IClassFixture<CloudStubFixture>
{
    private readonly CloudStubFixture _stub;

    public CloudClientTests(CloudStubFixture stub) => _stub = stub;

    private SalonCheckinApiClient Api(string salonId) => _stub.Desk(salonId, new CloudSessionStore()).Api;

    [Fact]
    public async Task Desk_ticket_is_found_by_another_station_under_its_barcode()
    {
        await Api("salon-t").PublishDeskTicketAsync("DH-260513-001", "InService", "Anna", "Jane", "Gel manicure", 35m);

        var found = await Api("salon-t").GetTicketAsync("DH2605130001");
        Assert.Equal(CloudTicketLookupKind.Found, found.Kind);
        Assert.Equal("DH-260513-001", found.Ticket!.TicketId);
        Assert.Equal(("Gel manicure", 35m), (found.Ticket.Services.Single().Name, found.Ticket.TotalPrice));
    }

    [Fact]
    public async Task Gift_card_sells_redeems_refuses_past_its_balance_and_voids_a_redeem()
    {
        var api = Api("salon-g");
        var sold = await api.SellGiftCardAsync(new CloudGiftCardDto { Code = "GC1001", Amount = 50m, LocalId = "gc-1" });
        Assert.Equal((CloudWriteKind.Ok, 50m), (sold.Kind, sold.Card!.Balance));

        Assert.Equal(20m, (await api.RedeemGiftCardWriteAsync("GC1001", 30m, "rd-1")).Card!.Balance);
        var refused = await api.RedeemGiftCardWriteAsync("GC1001", 25m, "rd-2");
        Assert.Equal(CloudWriteKind.Conflict, refused.Kind);
        Assert.Contains("20.00", refused.Message);

        Assert.Equal(50m, (await api.VoidGiftCardWriteAsync("GC1001", "rd-1")).Card!.Balance);
        Assert.Equal(50m, (await api.LookupGiftCardAsync("GC1001"))!.ResolvedBalance);
    }

    [Fact]
    public async Task Pushed_appointment_and_its_cancel_come_back_through_the_change_feed()
    {
        var api = Api("salon-a");
        var since = DateTime.UtcNow.AddSeconds(-1);
        var start = DateTime.Today.AddDays(1).AddHours(10);
        var pushed = await api.PushAppointmentWriteAsync(new CloudAppointmentDto
        {
            LocalId = "L-1", ClientName = "Mia", ClientPhone = "5551230000", ServiceName = "Pedicure",
            StartTime = start, DurationMinutes = 45, Source = "LOCAL"
        });
        Assert.Equal(CloudWriteKind.Ok, pushed.Kind);

        var feed = await api.GetChangedAppointmentsAsync(since);
        var row = Assert.Single(feed!.Items!);
        Assert.Equal((pushed.CloudId, "Mia", start, AppointmentStatus.Scheduled), (row.ResolvedId, row.ResolvedName, row.ResolvedStart, row.ResolvedStatus));

        Assert.True(await api.CancelRemoteAppointmentAsync(pushed.CloudId!));
        var next = await api.GetChangedAppointmentsAsync(feed.ServerTime);
        Assert.Equal(AppointmentStatus.Cancelled, Assert.Single(next!.Items!).ResolvedStatus);
    }

    [Fact]
    public async Task Pending_mobile_checkout_is_gone_once_the_desk_acks_it()
    {
        var api = Api("salon-m");
        await _stub.Http.PostAsJsonAsync("test/salon-m/mobile-checkouts",
            new JsonObject { ["ticketId"] = "T-7", ["technicianName"] = "Anna", ["serviceTotal"] = 40 });

        var pending = Assert.Single(await api.GetPendingMobileCheckoutsAsync());
        Assert.Equal(("T-7", 40m), (pending.TicketId, pending.ServiceTotal));

        Assert.True(await api.AckMobileCheckoutAsync(pending.Id, 7, "imported"));
        Assert.Empty(await api.GetPendingMobileCheckoutsAsync());
    }

    [Fact]
    public async Task Sms_goes_through_the_configured_wallet_until_the_credit_runs_out()
    {
        var wallet = await (await _stub.Http.PostAsJsonAsync("test/sms-wallet", new { storeId = "salon-s", credits = 1 }))
            .Content.ReadFromJsonAsync<JsonObject>();
        string token = (string)wallet!["token"]!;
        new CloudSessionStore().SaveAuthToken(token);
        // A new store reads the saved sign-in, as after a restart.
        var (api, sms) = _stub.Desk("salon-s", new CloudSessionStore());

        Assert.True(await api.SendSmsAsync("(555) 123-4567", "Your turn is next."));
        Assert.False(await api.SendSmsAsync("5551234567", "Your turn is next."));
        var refused = await sms.SendAsync(token, "salon-s", "+15551234567", "Promo");
        Assert.True(refused.OutOfCredit);
        Assert.Equal(0, (await sms.GetWalletAsync(token))!.CreditsRemaining);
    }

    [Fact]
    public void Ticket_code_aliases_match_printed_barcode_and_short_forms()
    {
        Assert.True(SalonCheckinTicketCode.SameTicket("DH-260513-001", "DH2605130001"));
        Assert.True(SalonCheckinTicketCode.SameTicket("dh-20260513-001", "MB-260513-001"));
        Assert.False(SalonCheckinTicketCode.SameTicket("DH-260513-001", "DH-260513-002"));
        // A short number matches only today's or yesterday's ticket.
        Assert.True(SalonCheckinTicketCode.SameTicket("001", $"DH-{DateTime.Today:yyMMdd}-001"));
        Assert.False(SalonCheckinTicketCode.SameTicket("001", $"DH-{DateTime.Today.AddDays(-3):yyMMdd}-001"));
    }
}
