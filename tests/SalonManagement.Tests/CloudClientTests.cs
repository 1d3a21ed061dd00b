/*
 * Drives the real SalonCheckinApiClient against the cloud process, and checks
 * SalonCheckinTicketCode matching on its own. A ticket published by one client is looked up
 * through a new client by its dashless barcode form. The alias checks show that dashes, case, date
 * width and prefix don't prevent a match, while a different sequence or an old short number does.
 */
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

    /// <summary>
    /// Each call builds a new client with its own session store, so publish and lookup run as
    /// separate stations.
    /// </summary>
    private SalonCheckinApiClient Api(string salonId) => _stub.Desk(salonId, new CloudSessionStore()).Api;

    [Fact]
    public async Task Desk_ticket_is_found_by_another_station_under_its_barcode()
    {
        await Api("salon-t").PublishDeskTicketAsync("DH-260513-001", "InService", "Anna", "Jane", "Gel manicure", 35m);

        // The barcode form has no dashes and a four-digit sequence, yet it finds the dashed
        // ticket.
        var found = await Api("salon-t").GetTicketAsync("DH2605130001");
        Assert.Equal(CloudTicketLookupKind.Found, found.Kind);
        Assert.Equal("DH-260513-001", found.Ticket!.TicketId);
        Assert.Equal(("Gel manicure", 35m), (found.Ticket.Services.Single().Name, found.Ticket.TotalPrice));
    }

    [Fact]
    public void Ticket_code_aliases_match_printed_barcode_and_short_forms()
    {
        Assert.True(SalonCheckinTicketCode.SameTicket("DH-260513-001", "DH2605130001"));
        // An eight-digit date and a different prefix still match the same day and sequence.
        Assert.True(SalonCheckinTicketCode.SameTicket("dh-20260513-001", "MB-260513-001"));
        Assert.False(SalonCheckinTicketCode.SameTicket("DH-260513-001", "DH-260513-002"));
        // A short number matches only today's or yesterday's ticket.
        Assert.True(SalonCheckinTicketCode.SameTicket("001", $"DH-{DateTime.Today:yyMMdd}-001"));
        // Three days back is outside the short form's today-or-yesterday range.
        Assert.False(SalonCheckinTicketCode.SameTicket("001", $"DH-{DateTime.Today.AddDays(-3):yyMMdd}-001"));
    }
}
