/*
 * Each test opens its own salon through OpenAsync: a fresh TestDb seeded with one Manicure service
 * and three employees, a container that builds the checkout services, and a cloud client bound to
 * a per-test salon id on the class's shared cloud process. The Salon record carries the resolved
 * services and seed rows, and it disposes the provider before the database. A test saves a
 * checked-in ticket with TicketAsync and completes it through PayAsync or a hand-built
 * CheckoutDraft. It then reads the stored rows back untracked to check totals, tips, commissions,
 * refunds and imports.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Modules.Checkout;
using SalonManagement.Repositories;
using SalonManagement.Repositories.Checkout;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.Checkout;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
using SalonManagement.ViewModels;

namespace SalonManagement.Tests;

// Checkout through the services CheckoutModule.AddCheckoutModule registers, resolved from a ServiceCollection
// that holds the rest as App.xaml.cs registers it, on a seeded database with the cloud on the stand-in.
// Null<T> doubles: TechnicianDaySyncService (QueuePublish starts a 1.2 s debounced publish on a pool thread
// that reads the day board after the test), and the appointment and time clock services EmployeeDayService takes
// (not the module's; a sale of a walk-in ticket never calls them).
[Collection("LocalAppData")]
public class CheckoutTests : LocalAppDataTest, IClassFixture<CloudStubFixture>
{
    /// <summary>
    /// One fixture instance, and so one cloud process, serves every test in this class; the tests
    /// keep their cloud data apart by passing different salon ids.
    /// </summary>
    private readonly CloudStubFixture _stub;

    public CheckoutTests(CloudStubFixture stub) => _stub = stub;

    /// <summary>
    /// Bundles what a test needs from one opened salon, so each test writes using var s and tears
    /// everything down with it.
    /// </summary>
    private sealed record Salon(TestDb T, ServiceProvider Sp, ICheckoutSessionService Session, ICheckoutTicketAdapter Tickets,
        IRefundEngine Refunds, IGiftCardService Gifts, IMobileCheckoutImportService Mobile, IDeskCheckoutAuditService Audit,
        DualTicketViewModel Dual, ISalonCheckinApiClient Api, Employee Amy, Employee Brian, Employee Desk, Service Manicure) : IDisposable
    {
        public void Dispose()
        {
            // The provider goes first. The db and gate were registered as ready-made instances,
            // which the provider does not dispose, so T stays their one owner.
            Sp.Dispose();
            T.Dispose();
        }

        /// <summary>A checked-in ticket of Amy's, as it stands when service has started.</summary>
        public async Task<CheckoutTicketSnapshot> TicketAsync(string customer = "Jane", decimal price = 40m)
        {
            // The number is "T-" plus the first six hex digits of a new Guid, e.g. "T-3f9a1c", so
            // repeated calls in one test get distinct tickets. Checking in 30 minutes ago makes
            // the service look already started.
            var turn = new Turn { EmployeeId = Amy.Id, ServiceId = Manicure.Id, Price = price, CustomerName = customer,
                Status = TicketStatus.CheckedIn, TicketNumber = $"T-{Guid.NewGuid():N}"[..8], CheckInTime = DateTime.Now.AddMinutes(-30) };
            T.Db.Turns.Add(turn);
            await T.Db.SaveChangesAsync();
            // The turn must be saved first so its Id exists. LoadAsync then builds the snapshot
            // the checkout window would see, with Desk as the loading user.
            return (await Tickets.LoadAsync(turn.Id, Desk.Id))!;
        }

        /// <summary>The draft the checkout window builds: the tip goes to the ticket's technician.</summary>
        public Task<TicketScanResult> PayAsync(CheckoutTicketSnapshot ticket, decimal tip, bool redeemLoyalty, params CheckoutPaymentLine[] payments)
        {
            var draft = new CheckoutDraft { Ticket = ticket, TipTotal = tip, RedeemLoyalty = redeemLoyalty };
            draft.Payments.AddRange(payments);
            // A single share carrying the whole tip at 100% to the ticket's own technician, as for
            // a one-technician sale.
            draft.TipShares.Add(new CheckoutTipShare { EmployeeId = ticket.EmployeeId, EmployeeName = ticket.TechnicianName, Amount = tip, Percent = 100m });
            // The result's Ok, Message and TransactionId are what the tests assert; a rejected
            // draft writes nothing.
            return Session.CompleteAsync(draft, Desk.Id);
        }

        /// <summary>
        /// AsNoTracking reads what is stored rather than entities the shared context already
        /// tracks. SingleAsync throws if a turn has no checkout or more than one.
        /// </summary>
        public Task<CheckoutTransaction> TransactionAsync(int turnId) =>
            T.Db.CheckoutTransactions.AsNoTracking().Include(x => x.Payments).Include(x => x.TipAllocations).SingleAsync(x => x.TurnId == turnId);
    }

    /// <summary>
    /// Cash is the default tender; a gift code is set only on gift-card lines.
    /// </summary>
    private static CheckoutPaymentLine Pay(decimal amount, CheckoutPaymentMethod method = CheckoutPaymentMethod.Cash, string? gift = null) =>
        new() { Method = method, Amount = amount, GiftCardCode = gift };

    private async Task<Salon> OpenAsync(string salonId)
    {
        var t = await TestDb.CreateAsync();
        var (db, gate) = (t.Db, t.Gate);
        var manicure = new Service { Name = "Manicure", Price = 40m, DurationMinutes = 30 };
        db.Services.Add(manicure);
        var amy = new Employee { FullName = "Amy", Role = EmployeeRole.Technician, IsActive = true, CommissionPercent = 40m };
        var brian = new Employee { FullName = "Brian", Role = EmployeeRole.Technician, IsActive = true };
        var desk = new Employee { FullName = "Rita", Role = EmployeeRole.Receptionist, IsActive = true };
        db.Employees.AddRange(amy, brian, desk);
        await db.SaveChangesAsync();

        // Checkout:Enabled is set to "true" through in-memory configuration. The remaining
        // registrations mirror the app's, except for the two Null doubles for appointments and the
        // time clock.
        var sc = new ServiceCollection()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection([new("Checkout:Enabled", "true")]).Build())
            .AddSingleton(db).AddSingleton(gate).AddSingleton(new SalonCheckinApiOptions())
            .AddSingleton<ISalonCheckinApiClient>(_stub.Desk(salonId, new CloudSessionStore()).Api)
            .AddSingleton<ILanguageService, LanguageService>()
            .AddSingleton<IQrCodeService, QrCodeService>()
            .AddSingleton<IEmployeeRepository, EmployeeRepository>()
            .AddSingleton<IGiftCardRepository, GiftCardRepository>()
            .AddSingleton<IServiceRepository, ServiceRepository>()
            .AddSingleton<IKioskLanClient, KioskLanClient>()
            .AddSingleton<ISalonSettingsRepository, SalonSettingsRepository>()
            .AddSingleton<IAuditService, AuditService>()
            .AddSingleton<ITurnEngine, TurnEngine>()
            .AddSingleton<IGiftCardService, GiftCardService>()
            .AddSingleton<IStaffNotifyService, StaffNotifyService>()
            .AddSingleton<ITechnicianStatsService, TechnicianStatsService>()
            .AddSingleton<IPayrollLaborService, PayrollLaborService>()
            .AddSingleton<ITechnicianFloorService, TechnicianFloorService>()
            .AddSingleton<IOvertimeWorkingClearService, OvertimeWorkingClearService>()
            .AddSingleton(Null<IAppointmentService>.Create())
            .AddSingleton(Null<ITimeClockService>.Create())
            .AddCheckoutModule()
            .AddSingleton(Null<ITechnicianDaySyncService>.Create());
        // The Null ITechnicianDaySyncService is registered after AddCheckoutModule, so it is the
        // one a single-service resolve returns even if the module registers its own.
        var sp = sc.BuildServiceProvider();
        // Local shorthand so the Salon construction below stays one expression.
        T Get<T>() where T : notnull => sp.GetRequiredService<T>();
        return new Salon(t, sp, Get<ICheckoutSessionService>(), Get<ICheckoutTicketAdapter>(), Get<IRefundEngine>(), Get<IGiftCardService>(),
            Get<IMobileCheckoutImportService>(), Get<IDeskCheckoutAuditService>(), Get<DualTicketViewModel>(), Get<ISalonCheckinApiClient>(),
            amy, brian, desk, manicure);
    }

    [Fact]
    public async Task Completing_a_sale_closes_the_ticket_with_its_tip_and_records_the_money_but_not_with_a_balance_due()
    {
        using var s = await OpenAsync("salon-co-sale");
        var ticket = await s.TicketAsync();

        // Ticket 40 plus tip 8 makes 48 owed; 30 in cash leaves 18, which the message shows in the
        // current culture's currency format.
        var unpaid = await s.PayAsync(ticket, 8m, false, Pay(30m));
        Assert.Equal((false, $"Balance due is {18m:C}."), (unpaid.Ok, unpaid.Message));
        // A rejected sale must leave no transaction behind.
        Assert.False(await s.T.Db.CheckoutTransactions.AnyAsync());

        // The same snapshot is used again: 30 cash plus 18 card covers the 48.
        var paid = await s.PayAsync(ticket, 8m, false, Pay(30m), Pay(18m, CheckoutPaymentMethod.CreditCard));

        Assert.True(paid.Ok, paid.Message);
        var turn = await s.T.Db.Turns.AsNoTracking().Include(x => x.Tips).SingleAsync(x => x.Id == ticket.TurnId);
        // The Tips on the turn add up to the 8 tip, and the ticket is now Completed.
        Assert.Equal((TicketStatus.Completed, 8m), (turn.Status, turn.Tips.Sum(x => x.Amount)));
        var tx = await s.TransactionAsync(ticket.TurnId);
        Assert.Equal((paid.TransactionId, CheckoutStatus.Completed, 48m, 48m, 8m, true),
            (tx.Id, tx.Status, tx.GrandTotal, tx.AmountPaid, tx.TipTotal, tx.IsDeskCheckout));
        // Ordering by Id gives the order the lines were saved, which matches the order they were
        // tendered.
        Assert.Equal([30m, 18m], tx.Payments.OrderBy(p => p.Id).Select(p => p.Amount));
        Assert.Equal(8m, Assert.Single(tx.TipAllocations).Amount);

        // The desk's ticket and sale reads beside a background import's work in the gate finish without an error.
        var repo = s.Sp.GetRequiredService<ICheckoutRepository>();
        // 300 gate-wrapped reads of Turns on a pool thread, standing in for a background import
        // that holds the gate.
        var busy = Task.Run(async () =>
        {
            for (var i = 0; i < 300; i++) await s.T.Gate.RunAsync(() => s.T.Db.Turns.AsNoTracking().ToListAsync());
        });
        // Loops desk reads on other pool threads until the background loop ends. db is one shared
        // DbContext, and EF Core throws when two operations overlap on one context, so an overlap
        // would surface here as an error.
        while (!busy.IsCompleted)
            await Task.Run(async () => (await s.Tickets.LoadAsync(ticket.TurnId, s.Desk.Id), await repo.GetByTurnAsync(ticket.TurnId)));
        await busy;
    }

    [Fact]
    public async Task Desk_audit_lists_the_days_desk_checkouts()
    {
        using var s = await OpenAsync("salon-co-audit");
        var ticket = await s.TicketAsync("Lee");
        await s.PayAsync(ticket, 0m, false, Pay(40m));

        // The window runs from midnight today to midnight tomorrow, which covers the sale just
        // made.
        var rows = await s.Audit.GetRecentAsync(DateTime.Today, DateTime.Today.AddDays(1));

        var row = Assert.Single(rows);
        // Amounts are formatted with the current culture; the cashier is the Desk employee, Rita.
        Assert.Equal((ticket.TicketNumber, "Lee", "Amy", "Rita", $"{40m:C}", $"Cash {40m:C}"),
            (row.TicketNumber, row.CustomerName, row.TechniciansText, row.CashierName, row.AmountText, row.PaymentsText));
        // Exactly one audit log entry exists, and its details name the cashier.
        Assert.Contains("cashier Rita", Assert.Single(await s.Audit.GetAuditLogsAsync()).Details);
    }

    [Fact]
    public async Task Gift_card_tender_lowers_the_cards_balance_and_a_blank_second_code_charges_no_card()
    {
        using var s = await OpenAsync("salon-co-gift");
        // A 50 card sold for cash; its code is read back from the sale.
        var card = await s.Gifts.SellAsync(new GiftCardSaleRequest { Amount = 50m, PurchaserName = "Lan", PaymentMethod = "Cash" });
        var ticket = await s.TicketAsync();

        // A second card with no code stops the sale before the first card is charged.
        var blank = await s.PayAsync(ticket, 0m, false, Pay(20m, CheckoutPaymentMethod.GiftCard, card.Code), Pay(20m, CheckoutPaymentMethod.GiftCard, ""));
        // The balance is still 50, so the valid first line was not charged when the blank second
        // line rejected the sale.
        Assert.Equal((false, 50m), (blank.Ok, (await s.Gifts.LookupAnywhereAsync(card.Code))!.CurrentBalance));

        // The same ticket can be paid again after the rejected attempt, because the rejection
        // stored nothing.
        var result = await s.PayAsync(ticket, 0m, false, Pay(40m, CheckoutPaymentMethod.GiftCard, card.Code));

        Assert.True(result.Ok, result.Message);
        // 50 on the card minus the 40 ticket leaves 10.
        Assert.Equal(10m, (await s.Gifts.LookupAnywhereAsync(card.Code))!.CurrentBalance);
    }

    [Fact]
    public async Task Loyalty_points_earned_on_one_visit_are_redeemed_on_the_next()
    {
        using var s = await OpenAsync("salon-co-loyalty");
        var first = await s.TicketAsync("Mai Le", 120m);
        // In this run, a 120 sale earns 120 points on the customer's loyalty account.
        await s.PayAsync(first, 0m, false, Pay(120m));
        Assert.Equal(120m, (await s.T.Db.CheckoutLoyaltyAccounts.AsNoTracking().SingleAsync()).CurrentPoints);

        var second = await s.TicketAsync("Mai Le", 40m);
        // The 40 ticket with redemption requested is paid with 35, so the remaining 5 has to come
        // from points.
        var result = await s.PayAsync(second, 0m, true, Pay(35m));

        Assert.True(result.Ok, result.Message);
        var tx = await s.TransactionAsync(second.TurnId);
        Assert.Equal((35m, 5m), (tx.GrandTotal, tx.LoyaltyRedeemed));
        // 120 points, minus 100 spent for the 5 off, plus 35 earned on the amount actually paid,
        // leaves 55.
        Assert.Equal(120m - 100m + 35m, (await s.T.Db.CheckoutLoyaltyAccounts.AsNoTracking().SingleAsync()).CurrentPoints);
    }

    [Fact]
    public async Task Refund_and_void_need_the_manager_code()
    {
        using var s = await OpenAsync("salon-co-refund");
        var ticket = await s.TicketAsync();
        // A paid 40 sale, whose transaction id the refund calls need.
        var txId = (await s.PayAsync(ticket, 0m, false, Pay(40m))).TransactionId;

        // A wrong code returns an error message; a null return means the refund went through.
        Assert.Equal("Manager approval code is incorrect.", await s.Refunds.ProcessAsync(txId, 10m, false, "chipped", "1111", s.Desk.Id));
        // A 10 partial refund with the accepted code moves the sale to PartiallyRefunded.
        Assert.Null(await s.Refunds.ProcessAsync(txId, 10m, false, "chipped", "2468", s.Desk.Id));
        Assert.Equal(CheckoutStatus.PartiallyRefunded, (await s.TransactionAsync(ticket.TurnId)).Status);
        // A void passes 0 as its amount; the stored void row shows 30, the 40 paid less the 10
        // already refunded.
        Assert.Null(await s.Refunds.ProcessAsync(txId, 0m, true, "wrong ticket", "2468", s.Desk.Id));

        Assert.Equal(CheckoutStatus.Voided, (await s.TransactionAsync(ticket.TurnId)).Status);
        // Once a sale is voided it refuses further refunds, even with the right code.
        Assert.Equal("This checkout has already been refunded or voided.", await s.Refunds.ProcessAsync(txId, 5m, false, "again", "2468", s.Desk.Id));
        var refunds = await s.T.Db.RefundTransactions.OrderBy(r => r.Id).ToListAsync();
        // Rows in Id order: the partial refund of 10, then the void of the remaining 30.
        Assert.Equal([(10m, true, false), (30m, false, true)], refunds.Select(r => (r.Amount, r.IsPartial, r.IsVoid)));
    }

    [Fact]
    public async Task Dual_ticket_splits_revenue_and_tip_between_two_technicians()
    {
        using var s = await OpenAsync("salon-co-dual");
        var ticket = await s.TicketAsync();
        // Opens the split panel for the ticket with a 10 tip, as the desk user.
        await s.Dual.PrepareAsync(ticket, 10m, s.Desk.Id);
        // Brian becomes the partner technician next to the ticket's own technician, Amy.
        s.Dual.PickTechnicianCommand.Execute(s.Dual.Technicians.Single(e => e.Id == s.Brian.Id));
        // With two technicians, the 10 tip becomes 5 each.
        s.Dual.ApplyEqualTipsCommand.Execute(null);
        Assert.True(s.Dual.IsActive);

        // As the checkout window completes a split sale: partner and tip shares from the panel.
        var draft = new CheckoutDraft { Ticket = ticket, TipTotal = 10m, PartnerEmployeeId = s.Dual.ResolvePartnerEmployeeId() };
        // 40 service plus 10 tip makes 50.
        draft.Payments.Add(Pay(50m));
        foreach (var (id, name, amount, pct) in s.Dual.BuildTipShares())
            draft.TipShares.Add(new CheckoutTipShare { EmployeeId = id, EmployeeName = name, Amount = amount, Percent = pct });
        Assert.True((await s.Session.CompleteAsync(draft, s.Desk.Id)).Ok);
        // PersistAsync returns null when it succeeds; it runs only after the sale is complete.
        Assert.Null(await s.Dual.PersistAsync());

        var tx = await s.TransactionAsync(ticket.TurnId);
        Assert.Equal((true, s.Brian.Id), (tx.IsDual, tx.PartnerEmployeeId));
        var lines = await s.T.Db.TechnicianRevenueAllocations.OrderBy(a => a.TechnicianId).ToListAsync();
        // The 40 service revenue splits evenly, 20 each, and the tip 5 each, and both rows link to
        // the transaction. The int? cast gives the tuple list the nullable element type of the id
        // column.
        Assert.Equal([(s.Amy.Id, 20m, 5m, (int?)tx.Id), (s.Brian.Id, 20m, 5m, tx.Id)],
            lines.Select(l => (l.TechnicianId, l.ServiceRevenue, l.TipRevenue, l.CheckoutTransactionId)));
        var tips = await s.T.Db.Tips.Where(x => x.TurnId == ticket.TurnId).OrderBy(x => x.EmployeeId).ToListAsync();
        Assert.Equal([(s.Amy.Id, 5m), (s.Brian.Id, 5m)], tips.Select(x => (x.EmployeeId, x.Amount)));
        var commissions = await s.T.Db.CheckoutCommissions.OrderBy(c => c.EmployeeId).ToListAsync();
        // Amy's 40% commission on her 20 share is 8. Brian has no CommissionPercent set, so he
        // earns 0.
        Assert.Equal([(s.Amy.Id, 20m, 8m, 5m), (s.Brian.Id, 20m, 0m, 5m)],
            commissions.Select(c => (c.EmployeeId, c.ServiceRevenue, c.CommissionAmount, c.TipAmount)));
    }

    [Fact]
    public async Task Pending_mobile_checkout_is_imported_closes_its_ticket_and_is_acked()
    {
        using var s = await OpenAsync("salon-co-mobile");
        (await _stub.Http.PostAsJsonAsync("test/salon-co-mobile/mobile-checkouts", new
        {
            ticketId = "M-77", technicianName = "Amy", clientName = "Lee", serviceTotal = 45m, tipTotal = 9m,
            paymentMethod = "Card", receiptDelivery = "None", services = new[] { new { name = "Manicure", price = 45m } },
        })).EnsureSuccessStatusCode();

        // The import reports how many checkouts it imported.
        Assert.Equal(1, await s.Mobile.ImportPendingAsync());

        var turn = await s.T.Db.Turns.AsNoTracking().SingleAsync(x => x.TicketNumber == "M-77");
        // The ticket id becomes the turn's TicketNumber, and the technician name "Amy" is matched
        // to Amy's employee row.
        Assert.Equal((TicketStatus.Completed, s.Amy.Id, "Lee"), (turn.Status, turn.EmployeeId, turn.CustomerName));
        var tx = await s.TransactionAsync(turn.Id);
        // 45 of services plus a 9 tip makes 54. The payment method "Card" is stored as CreditCard.
        Assert.Equal((54m, 9m, "MobileCheckout", CheckoutPaymentMethod.CreditCard),
            (tx.GrandTotal, tx.TipTotal, tx.Notes, Assert.Single(tx.Payments).Method));
        // The import acknowledged the checkout, so the cloud no longer lists it as pending.
        Assert.Empty((await s.Api.GetPendingMobileCheckoutsAsync())!);
    }
}
