/*
 * Exercises gift-card sale, redeem, void, cloud wallet sync, day batching and the PIN balance
 * check through GiftCardService over a seeded temporary database, plus daily tip totals through
 * TipService. DeskAsync builds one desk: a fresh database, a cloud API client from the shared
 * cloud fixture for a given salon id, and the gift service wired to both. Each test passes its own
 * salon id so wallet state held by the fixture, which the whole class shares, does not carry from
 * one test to the next. The one exception is the wallet test, where two desks share an id on
 * purpose.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Repositories;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;

namespace SalonManagement.Tests;

// Gift services through GiftCardService + GiftCardRepository on a seeded database, with the wallet
// on the stand-in cloud (each test its own salon id); tips through TipService.
[Collection("LocalAppData")]
public class GiftAndTipTests : LocalAppDataTest, IClassFixture<CloudStubFixture>
{
    private readonly CloudStubFixture _stub;
    /// <summary>
    /// Every TestDb that DeskAsync opens, kept so Dispose can close them all once the test is done.
    /// </summary>
    private readonly List<TestDb> _dbs = new();

    public GiftAndTipTests(CloudStubFixture stub) => _stub = stub;

    public override void Dispose()
    {
        foreach (var db in _dbs) db.Dispose();
        base.Dispose();
    }

    private async Task<(GiftCardService Gifts, TestDb Db, ISalonCheckinApiClient Api)> DeskAsync(string salonId)
    {
        var t = await TestDb.CreateAsync();
        _dbs.Add(t);
        var api = _stub.Desk(salonId, new CloudSessionStore()).Api;
        return (new GiftCardService(new GiftCardRepository(t.Db, t.Gate), new QrCodeService(), new AuditService(t.Db), api), t, api);
    }

    /// <summary>
    /// Sells a cash-paid card for amount plus an optional bonus to a fixed purchaser; the last four
    /// digits of that phone are what the PIN test enters.
    /// </summary>
    private static Task<GiftCard> SellAsync(GiftCardService gifts, decimal amount, decimal bonus = 0m) =>
        gifts.SellAsync(new GiftCardSaleRequest
        {
            Amount = amount, Bonus = bonus, PurchaserName = "Lan Tran", PurchaserPhone = "(555) 201-4567", PaymentMethod = "Cash"
        });

    [Fact]
    public async Task Selling_a_card_records_the_sale_and_its_cloud_copy()
    {
        var (gifts, t, api) = await DeskAsync("salon-gift-sell");
        var card = await SellAsync(gifts, 50m, 10m);

        var sale = Assert.Single(await t.Db.GiftCardTransactions.Where(x => x.GiftCardId == card.Id).ToListAsync());
        // A 50 sale with a 10 bonus writes one SALE transaction of 60, the amount plus the bonus.
        Assert.Equal(("SALE", 60m), (sale.Kind, sale.AmountUsed));
        // A non-empty ExternalId shows the card reached the cloud at sale time, where its balance
        // is also 60.
        Assert.NotEqual("", card.ExternalId);
        Assert.Equal(60m, (await api.LookupGiftCardAsync(card.Code))!.ResolvedBalance);
    }

    [Fact]
    public async Task Redeem_past_the_balance_is_refused_a_good_redeem_lowers_it_and_void_last_restores_it()
    {
        var (gifts, _, api) = await DeskAsync("salon-gift-redeem");
        var card = await SellAsync(gifts, 50m);

        // Asking for 60 from a 50 card throws and leaves the balance alone, so the following 20
        // redeem yields 30.
        await Assert.ThrowsAsync<InvalidOperationException>(() => gifts.RedeemAsync(card.Code, 60m));
        Assert.Equal(30m, (await gifts.RedeemAsync(card.Code, 20m)).CurrentBalance);
        Assert.Equal(30m, (await api.LookupGiftCardAsync(card.Code))!.ResolvedBalance);

        // Voiding the last redeem adds the 20 back both locally and in the cloud, and afterwards
        // no unvoided redeem is left.
        Assert.Equal(50m, (await gifts.VoidLastRedeemAsync(card.Code)).CurrentBalance);
        Assert.Equal(50m, (await api.LookupGiftCardAsync(card.Code))!.ResolvedBalance);
        Assert.Null(await gifts.GetLastUnvoidedRedeemAsync(card.Code));
    }

    [Fact]
    public async Task Cloud_refusals_undo_the_desks_own_debit_and_leave_nothing_pending()
    {
        var (gifts, t, api) = await DeskAsync("salon-gift-refuse");
        // An options object with no base address leaves this client unable to reach the cloud, so
        // this second service over the same database acts as a desk that is offline.
        var offline = new GiftCardService(new GiftCardRepository(t.Db, t.Gate), new QrCodeService(), new AuditService(t.Db),
            new SalonCheckinApiClient(new HttpClient(), new SalonCheckinApiOptions(), new CloudSessionStore(), new SmsStoreWalletClient()));

        // A redeem queued offline that the cloud refuses on sync (another desk spent the balance).
        var card = await SellAsync(gifts, 50m);
        // Offline, the 40 redeem lowers only the local balance and waits to be sent.
        await offline.RedeemAsync(card.Code, 40m);
        // Straight on the cloud, another desk spends 30 of the 50, leaving 20 there, so the queued
        // 40 no longer fits.
        Assert.Equal(CloudWriteKind.Ok, (await api.RedeemGiftCardWriteAsync(card.Code, 30m, "other-desk")).Kind);
        // On sync the cloud refuses the queued 40; the desk drops its own debit and ends at the
        // cloud's 20, with no transaction still marked pending.
        await gifts.SyncCloudWalletAsync();
        Assert.DoesNotContain(await t.Db.GiftCardTransactions.AsNoTracking().ToListAsync(), x => x.ExternalRef == "pending");
        Assert.Equal(20m, (await gifts.LookupAsync(card.Code))!.CurrentBalance);

        // A card sold offline is uploaded at its first redeem, which the cloud refuses (it expired
        // there at midnight): the desk keeps the card's value.
        var lastDay = await offline.SellAsync(new GiftCardSaleRequest
        {
            Amount = 50m, PurchaserName = "Lan Tran", PurchaserPhone = "(555) 201-4567", PaymentMethod = "Cash", ExpiresAt = DateTime.Today
        });
        // This card exists only locally; the online redeem uploads it first, the cloud refuses it
        // as expired, and the call throws while the full 50 stays on the card.
        await Assert.ThrowsAsync<InvalidOperationException>(() => gifts.RedeemAsync(lastDay.Code, 20m));
        Assert.Equal(50m, (await gifts.LookupAsync(lastDay.Code))!.CurrentBalance);
    }

    [Fact]
    public async Task Day_batch_totals_the_day_and_closes_once()
    {
        var (gifts, t, _) = await DeskAsync("salon-gift-batch");
        var first = await SellAsync(gifts, 50m, 5m);
        await SellAsync(gifts, 25m);
        await gifts.RedeemAsync(first.Code, 15m);

        var report = await gifts.GetDayReportAsync(DateTime.Today);
        // Sales of 50 with a 5 bonus and of 25 give SoldAmount 75, which leaves the bonus out,
        // BonusAmount 5, and one redeem of 15.
        Assert.Equal((2, 75m, 5m, 1, 15m, false), (report.SoldCount, report.SoldAmount, report.BonusAmount, report.RedeemCount, report.RedeemAmount, report.IsClosed));

        await gifts.CloseDayBatchAsync(DateTime.Today, "Owner");
        // Closing the same day a second time still leaves exactly one batch row.
        await gifts.CloseDayBatchAsync(DateTime.Today, "Owner");
        var batch = Assert.Single(await t.Db.GiftCardDayBatches.ToListAsync());
        Assert.Equal((2, 75m, 1), (batch.SoldCount, batch.SoldAmount, batch.RedeemCount));
        Assert.True((await gifts.GetDayReportAsync(DateTime.Today)).IsClosed);
        // Every transaction of the day, both sales and the redeem, carries that batch's id.
        Assert.All(await t.Db.GiftCardTransactions.ToListAsync(), x => Assert.Equal(batch.Id, x.BatchId));
    }

    [Fact]
    public async Task Public_balance_check_needs_the_right_pin()
    {
        var (gifts, _, _) = await DeskAsync("salon-gift-pin");
        var card = await SellAsync(gifts, 40m);

        // The purchaser phone ends in 4567, so that PIN returns the balance while 1234 returns
        // null; the masked code keeps the card code's last four characters.
        Assert.Null(await gifts.CheckPublicBalanceAsync(card.Code, "1234"));
        var ok = await gifts.CheckPublicBalanceAsync(card.Code, "4567");
        Assert.Equal(40m, ok!.Balance);
        Assert.EndsWith(card.Code[^4..], ok.MaskedCode);
    }

    [Fact]
    public async Task Wallet_sync_pulls_a_card_sold_on_another_desk()
    {
        // Both desks share one salon id but each has its own database, so a card sold on one must
        // come through the cloud to reach the other.
        var (front, _, _) = await DeskAsync("salon-gift-wallet");
        var (back, _, _) = await DeskAsync("salon-gift-wallet");
        // This first sync brings the front desk up to date, so the later sync counts only the
        // newly sold card.
        await front.SyncCloudWalletAsync();

        var sold = await SellAsync(back, 30m);
        Assert.Null(await front.LookupAsync(sold.Code));
        // Before syncing the front desk cannot find the card; one sync then pulls exactly one.
        Assert.Equal(1, await front.SyncCloudWalletAsync());

        var pulled = await front.LookupAsync(sold.Code);
        // The pulled card keeps the balance, purchaser name and cloud id that the selling desk
        // gave it.
        Assert.Equal((30m, "Lan Tran", sold.ExternalId), (pulled!.CurrentBalance, pulled.PurchaserName, pulled.ExternalId));
    }

    [Fact]
    public async Task Tip_for_a_technician_counts_today_and_staff_see_only_their_own()
    {
        using var t = await TestDb.CreateAsync();
        var anna = new Employee { FullName = "Anna", Role = EmployeeRole.Technician };
        var bao = new Employee { FullName = "Bao", Role = EmployeeRole.Technician };
        t.Db.Employees.AddRange(anna, bao);
        await t.Db.SaveChangesAsync();
        var tips = new TipService(t.Db, new SalonSettingsRepository(t.Db, t.Gate), new EmployeeRepository(t.Db, t.Gate), new AuditService(t.Db));

        // Two individual tips, 12 and 8, give a day total of 20, and 12 when filtered to the first
        // technician.
        await tips.AddTipAsync(anna.Id, 12m, null, TipRuleType.Individual, 1);
        await tips.AddTipAsync(bao.Id, 8m, null, TipRuleType.Individual, 1);

        Assert.Equal(20m, await tips.GetTotalTipsTodayAsync());
        Assert.Equal(12m, await tips.GetTotalTipsTodayAsync(anna.Id));
        // Filtered by employee, only that technician's own tip comes back, with its Employee
        // loaded.
        var own = Assert.Single(await tips.GetTipsTodayAsync(anna.Id));
        Assert.Equal(("Anna", 12m), (own.Employee.FullName, own.Amount));
        // The end-of-day summary is keyed by employee id, so the second technician's entry holds
        // 8.
        Assert.Equal(8m, (await tips.GetEndOfDaySummaryAsync())[bao.Id]);
    }
}
