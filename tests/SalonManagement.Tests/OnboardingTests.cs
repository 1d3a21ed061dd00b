/*
 * Drives salon registration, POS login by SMS code, the marketing page's view model and sample
 * data against the cloud fixture and a seeded temporary database. Registration builds a
 * registration client aimed at the fixture, and LastOtpAsync reads back the newest code the
 * fixture recorded as sent, which tests then submit as if typed from the phone. The marketing test
 * wires view models from the fixture's desk API and wallet, saves settings, adds a client, pulls
 * the client directory into a second view model and sends a promo that spends one SMS credit.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Configuration;
using SalonManagement.Repositories;
using SalonManagement.Services;
using SalonManagement.Services.Onboarding;
using SalonManagement.ViewModels;

namespace SalonManagement.Tests;

// Registration, marketing and sample data against the stand-in cloud and a seeded temp database.
// The session store writes under LocalApplicationData, pointed at a temp folder (XDG_DATA_HOME).
[Collection("LocalAppData")]
public class OnboardingTests : LocalAppDataTest, IClassFixture<CloudStubFixture>
{
    private readonly CloudStubFixture _stub;

    public OnboardingTests(CloudStubFixture stub) => _stub = stub;

    /// <summary>
    /// Each call gives a new client pointed at the fixture's base address.
    /// </summary>
    private CloudRegistrationApiClient Registration() => new(new HttpClient(), new SalonCheckinApiOptions { BaseUrl = _stub.BaseUrl });

    /// <summary>The code the stand-in last texted.</summary>
    private async Task<string> LastOtpAsync()
        => (string)(await _stub.Http.GetFromJsonAsync<JsonArray>("test/sent?kind=otp"))![^1]!["body"]!["code"]!;

    [Fact]
    public async Task Registering_a_salon_and_signing_in_gives_a_token()
    {
        var api = Registration();
        var (sent, _, body) = await api.RequestActivationOtpAsync("salon-new", "dev-1", "5550101234");
        Assert.True(sent);
        // The challenge id from the request's body and the code the fixture recorded must be sent
        // together to get a verification token.
        var verified = await api.VerifyActivationOtpAsync(CloudRegistrationApiClient.ReadJsonString(body, "challengeId")!, await LastOtpAsync());
        Assert.NotNull(CloudRegistrationApiClient.ReadJsonString(verified, "verificationToken", "token"));

        // Registering the owner with PIN 4321 lets that PIN sign in and return a token, while 9999
        // yields null.
        Assert.True((await api.RegisterStoreOwnerAsync("salon-new", "owner", "5550101234", "4321", salonName: "New Nails")).ok);
        var login = await api.LoginAsync("salon-new", "owner", "4321");
        Assert.NotNull(CloudRegistrationApiClient.ReadJsonString(login, "token", "accessToken"));
        Assert.Null(await api.LoginAsync("salon-new", "owner", "9999"));
    }

    [Fact]
    public async Task A_wrong_sms_code_is_refused_and_the_issued_one_links_the_account()
    {
        var api = Registration();
        await api.RegisterStoreOwnerAsync("Salon-Link", "owner", "5550102222", "1357");
        // The store id is given in lower case and the phone formatted, yet the request for the
        // store registered as Salon-Link with digits only still succeeds.
        Assert.True((await api.RequestPosLoginOtpAsync("salon-link", "(555) 010-2222", "owner")).ok);
        var code = await LastOtpAsync();

        // The wrong code is chosen to differ from the issued one: 222222 if the issued code is
        // 111111, otherwise 111111; the expected result is failure with status 400.
        var (ok, status, _) = await api.VerifyPosLoginOtpAsync("salon-link", "5550102222", code == "111111" ? "222222" : "111111");
        Assert.Equal((false, 400), (ok, status));
        var (linked, _, body) = await api.VerifyPosLoginOtpAsync("salon-link", "5550102222", code);
        Assert.True(linked);
        // The linked body reports the store id in its registered casing, not the lower case sent.
        Assert.Equal("Salon-Link", CloudRegistrationApiClient.ReadJsonString(body, "storeId"));
        // No cloud configured reads as offline (status 0).
        Assert.Equal(0, (await new CloudRegistrationApiClient(new HttpClient(), new SalonCheckinApiOptions())
            .RequestPosLoginOtpAsync("salon-link", "5550102222", "owner")).status);
    }

    [Fact]
    public async Task Marketing_settings_load_back_an_added_client_is_listed_and_a_promo_sms_uses_a_credit()
    {
        using var db = await TestDb.CreateAsync();
        var loc = new LanguageService();
        var settings = new SalonSettingsRepository(db.Db, db.Gate);
        var session = new CloudSessionStore();
        // The view models, directory and send all share this session store, so saving the wallet
        // token later makes it visible to the promo send.
        var (api, wallet) = _stub.Desk("salon-mkt", session);
        var options = new SalonCheckinApiOptions { BaseUrl = _stub.BaseUrl, SalonId = "salon-mkt" };
        async Task<MarketingViewModel> OpenAsync(ClientDirectoryService directory)
        {
            // The last constructor argument is left null for this test.
            var vm = new MarketingViewModel(loc, api, settings, directory, session, wallet, null!);
            // The page's load ends by raising PromoPreview.
            var loaded = new TaskCompletionSource();
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.PromoPreview)) loaded.TrySetResult(); };
            // Waits up to ten seconds for that end of load before the test reads or changes the
            // view model.
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            return vm;
        }

        var first = await OpenAsync(new ClientDirectoryService(db.Db, api, settings, options, db.Gate));
        first.GoogleReviewUrl = "https://g.page/r/salon-mkt";
        first.ReviewSmsEnabled = true;
        await first.SaveCommand.ExecuteAsync(null);
        // Saving reports the localized saved message; the second view model later reads these
        // values back from the same settings repository.
        Assert.Equal(loc.T("MktSaved"), first.StatusMessage);

        var birthday = DateTime.Today.AddDays(5);
        (first.AddName, first.AddPhone, first.AddMonth, first.AddDay) = ("Mia Tran", "5550103333", $"{birthday.Month}", $"{birthday.Day}");
        // A birthday five days ahead falls within the upcoming list, so the single new client
        // shows there.
        await first.AddBirthdayCommand.ExecuteAsync(null);
        Assert.Equal("Mia Tran", Assert.Single(first.UpcomingBirthdays).Name);

        // The client directory pull (as the background pull does) brings the client to this desk.
        var directory = new ClientDirectoryService(db.Db, api, settings, options, db.Gate);
        // A new directory service pulls the client just added from the cloud, one client in all.
        Assert.Equal(1, (await directory.PullAsync()).Count);
        var second = await OpenAsync(directory);
        Assert.Equal(("https://g.page/r/salon-mkt", true), (second.GoogleReviewUrl, second.ReviewSmsEnabled));
        second.ClientSearch = "Mia";
        // The search runs after the property is set, so the test polls up to 100 × 50 ms for a
        // result.
        for (int i = 0; i < 100 && second.Clients.Count == 0; i++) await Task.Delay(50);
        var row = Assert.Single(second.Clients);

        // The fixture creates a wallet holding 5 credits for this store and returns its token.
        var token = (string)(await (await _stub.Http.PostAsJsonAsync("test/sms-wallet", new { storeId = "salon-mkt", credits = 5 }))
            .Content.ReadFromJsonAsync<JsonObject>())!["token"]!;
        session.SaveAuthToken(token);
        second.PromoMessage = "{hi}, 10% off at {salon} this week. Reply STOP to opt out.";
        await second.SendOneCommand.ExecuteAsync(row);
        // One promo sent to one client uses one credit, leaving 4 of the 5.
        Assert.Equal(loc.T("MktPromoSent", 1, 1), second.StatusMessage);
        Assert.Equal(4, (await wallet.GetWalletAsync(token))!.CreditsRemaining);
    }

    [Fact]
    public async Task Sample_data_adds_its_staff_and_services_and_removing_it_takes_them_away()
    {
        using var db = await TestDb.CreateAsync();
        var sample = new SampleDataService(db.Db, new AuditService(db.Db));

        // Install adds 3 sample employees, 8 services and 4 categories; the exact totals mean the
        // seeded database starts with no services or categories.
        Assert.True((await sample.InstallAsync()).Success);
        Assert.Equal(3, (await db.Db.Employees.ToListAsync()).Count(SampleDataService.IsSampleEmployee));
        Assert.Equal(8, await db.Db.Services.CountAsync());
        Assert.Equal(4, await db.Db.ServiceCategories.CountAsync());

        // Removal reports a change and leaves no sample employee, service or category behind.
        Assert.True((await sample.RemoveAsync()).Changed);
        Assert.DoesNotContain(await db.Db.Employees.ToListAsync(), SampleDataService.IsSampleEmployee);
        Assert.Equal(0, await db.Db.Services.CountAsync() + await db.Db.ServiceCategories.CountAsync());
        Assert.False(await sample.HasSampleDataAsync());
    }
}
