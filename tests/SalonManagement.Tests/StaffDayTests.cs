/*
 * Exercises the staff-day services on a StaffSalon opened per test under its own salon id. The
 * tests cover walk-in assignment by the turn rule, ticket scanning, cloud ticket import, the live
 * floor, healing stuck tickets and dual-ticket credit. Technicians come from TechAsync, clocked in
 * by a daily status row rather than through the time clock, and past work comes from
 * DoneTurnAsync. Disposing the StaffSalon disposes its TestDb.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Models;

namespace SalonManagement.Tests;

// The staff day: queue, rotation, tickets and the floor, on the StaffSalon; technicians are clocked in
// by their daily status row.
[Collection("LocalAppData")]
public class StaffDayTests : LocalAppDataTest, IClassFixture<CloudStubFixture>
{
    private readonly CloudStubFixture _stub;

    public StaffDayTests(CloudStubFixture stub) => _stub = stub;

    /// <summary>
    /// Each test passes its own salon id to the cloud fixture this class shares.
    /// </summary>
    private Task<StaffSalon> OpenAsync(string salonId) => StaffSalon.OpenAsync(_stub, salonId);

    [Fact]
    public async Task Walk_in_goes_to_the_technician_the_salon_turn_rule_ranks_first()
    {
        using var s = await OpenAsync("salon-rot");
        var amy = await s.TechAsync("Amy", clockedInHour: 9);
        var brian = await s.TechAsync("Brian", clockedInHour: 10);
        // Each technician now has one completed turn: Amy took 60.00, and Brian took 20.00.
        await s.DoneTurnAsync(amy, 60m);
        await s.DoneTurnAsync(brian, 20m);
        // Equal turns: by amount the lower takings go first (by default the earlier login would).
        (await s.T.Db.SalonSettings.SingleAsync()).TurnRuleType = TurnRuleType.TurnByAmount;
        await s.T.Db.SaveChangesAsync();

        var turn = await s.Queue.AddWalkInAsync("Jane", s.Manicure.Id);

        // Brian goes first on his lower 20.00, although Amy logged in earlier. The turn waits at
        // queue position 1.
        Assert.Equal((brian.Id, TicketStatus.Waiting, 1, TurnType.WalkIn), (turn.EmployeeId, turn.Status, turn.QueuePosition, turn.TurnType));
        var history = await s.T.Db.TurnHistories.SingleAsync(h => h.TurnId == turn.Id);
        // The history row records the rule that picked the technician.
        Assert.Equal(TurnRuleType.TurnByAmount, history.ModeUsed);
    }

    [Fact]
    public async Task Scanning_a_ticket_starts_it_and_scanning_again_closes_it_with_its_credit()
    {
        using var s = await OpenAsync("salon-scan");
        var amy = await s.TechAsync("Amy");
        // The third argument assigns the ticket to Amy directly.
        var turn = await s.Queue.AddWalkInAsync("Jane", s.Manicure.Id, amy.Id);

        // The first scan starts the ticket, and the second scan of the same number finishes it.
        var started = await s.Day.ScanAndRecordAsync(turn.TicketNumber, amy.Id);
        Assert.Equal(("Started", TicketStatus.CheckedIn), (started.Action, (await s.TurnAsync(turn.Id)).Status));

        var finished = await s.Day.ScanAndRecordAsync(turn.TicketNumber, amy.Id);
        var closed = await s.TurnAsync(turn.Id);
        Assert.Equal(("Finished", TicketStatus.Completed, true), (finished.Action, closed.Status, closed.IsCompleted));
        var status = await s.T.Db.EmployeeDailyStatuses.AsNoTracking().SingleAsync(d => d.EmployeeId == amy.Id);
        // The credit is one turn and the Manicure's 30.00 price.
        Assert.Equal((1m, 30m), (status.TotalTurns, status.TotalRevenue));
        var board = await s.Day.GetDayBoardAsync(amy.Id);
        // The board counts the finished ticket, and that ticket stays editable.
        Assert.Equal((1, 0, 30m, true), (board.CompletedTickets, board.OpenTickets, board.TotalAmount, board.Tickets[0].CanEditCompleted));
    }

    [Fact]
    public async Task Ticket_found_only_in_the_cloud_is_imported_as_a_local_turn()
    {
        using var s = await OpenAsync("salon-imp");
        var amy = await s.TechAsync("Amy");
        // The ticket exists only in the cloud, naming Amy and Manicure at 35.00.
        await s.Api.PublishDeskTicketAsync("DH-260513-007", "Assigned", "Amy", "Jane", "Manicure", 35m);

        var found = await s.Day.LookupTicketAsync("DH-260513-007", amy.Id);

        Assert.True(found.Ok, found.Message);
        var turn = await s.T.Db.Turns.AsNoTracking().SingleAsync(t => t.TicketNumber == "DH-260513-007");
        // The lookup brings it in as a local turn matched to Amy and the Manicure service. It
        // keeps the cloud price of 35.00, not the catalog's 30.00.
        Assert.Equal((amy.Id, s.Manicure.Id, 35m, TicketStatus.Waiting, "Jane"),
            (turn.EmployeeId, turn.ServiceId, turn.Price, turn.Status, turn.CustomerName));
    }

    [Fact]
    public async Task Floor_lists_who_is_working_who_is_ready_in_turn_order_and_who_is_next()
    {
        using var s = await OpenAsync("salon-floor");
        var amy = await s.TechAsync("Amy");
        // Brian logs in at 8:00 with 1 turn on his status row, plus a completed 30.00 ticket. Cara
        // logs in at 10:00 with none, and Dan's 0 leaves him without a status row.
        var brian = await s.TechAsync("Brian", clockedInHour: 8, turns: 1);
        await s.DoneTurnAsync(brian, 30m);
        var cara = await s.TechAsync("Cara", clockedInHour: 10);
        var dan = await s.TechAsync("Dan", clockedInHour: 0);
        var working = await s.Queue.AddWalkInAsync("Jane", s.Manicure.Id, amy.Id);
        await s.Day.StartServiceAsync(working.Id, amy.Id);

        var floor = await s.Floor.GetLiveFloorAsync();

        Assert.Equal([amy.Id], floor.Working.Select(c => c.EmployeeId));
        // Cara comes ahead of Brian although she logged in later, since Brian carries a turn. Amy
        // is in service, so she is listed only as working.
        Assert.Equal([cara.Id, brian.Id], floor.Ready.Select(c => c.EmployeeId));
        // Two technicians are available (Cara and Brian), one is working (Amy), and Cara is next.
        Assert.Equal(("Cara", "2 available · 1 working · Next: Cara"), (floor.NextUpName, floor.SummaryText));
        // Dan has no clock-in, so he is off the floor.
        Assert.True(floor.Technicians.Single(c => c.EmployeeId == dan.Id).IsOffFloor);
        Assert.Equal(working.TicketNumber, floor.Working[0].CurrentTicketNumber);
    }

    [Fact]
    public async Task Floor_heal_clears_a_ticket_left_working_past_twice_its_service_time()
    {
        using var s = await OpenAsync("salon-heal");
        var amy = await s.TechAsync("Amy");
        var turn = await s.Queue.AddWalkInAsync("Jane", s.Manicure.Id, amy.Id);
        await s.Day.StartServiceAsync(turn.Id, amy.Id);
        var tracked = await s.T.Db.Turns.SingleAsync(t => t.Id == turn.Id);
        // The Manicure lasts 30 minutes, so a check-in 61 minutes ago is past twice that, 60
        // minutes.
        tracked.CheckInTime = DateTime.Now.AddMinutes(-61);
        await s.T.Db.SaveChangesAsync();

        await s.Floor.HealStuckInServiceTurnsAsync();

        Assert.Equal(TicketStatus.Completed, (await s.TurnAsync(turn.Id)).Status);
    }

    [Fact]
    public async Task Dual_ticket_credits_both_technicians_half()
    {
        using var s = await OpenAsync("salon-dual");
        var amy = await s.TechAsync("Amy");
        var brian = await s.TechAsync("Brian");
        var turn = await s.Queue.AddWalkInAsync("Jane", s.Manicure.Id, amy.Id);
        // Brian is set as the partner before the service starts.
        await s.Day.ApplyDualPartnerAsync(turn.Id, brian.Id);
        await s.Day.StartServiceAsync(turn.Id, amy.Id);
        await s.Day.FinishServiceAsync(turn.Id, amy.Id);

        foreach (var tech in new[] { amy, brian })
        {
            var report = await s.Day.SearchReportAsync(tech.Id, null, null, "");
            // Each technician's search and daily status get half the 30.00 price and half a turn.
            Assert.Equal((15m, 0.5m), (report.TotalAmount, report.TotalTurns));
            var status = await s.T.Db.EmployeeDailyStatuses.AsNoTracking().SingleAsync(d => d.EmployeeId == tech.Id);
            Assert.Equal((0.5m, 15m), (status.TotalTurns, status.TotalRevenue));
        }
    }
}
