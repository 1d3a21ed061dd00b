/*
 * Exercises the desk's appointment book, services page and client directory against a fresh test
 * database and the shared stub server. Each test opens its own salon through OpenAsync, which
 * wires the real services over one database and gate with an API client bound to that salon, then
 * checks both the local rows and what the stub holds. Bookings are made through the service
 * (BookAsync) or written straight into the database (StoredAsync, which calls no API), and
 * RowAsync rereads them untracked. Several tests post to the stub's HTTP routes to play the online
 * side, and two run a pull or sync beside page work on the same gate.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Repositories;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
using SalonManagement.ViewModels;

namespace SalonManagement.Tests;

// Appointments, the services catalogue and the client directory, built as App.xaml.cs builds them,
// with the cloud on the stand-in.
[Collection("LocalAppData")]
public class AppointmentTests : LocalAppDataTest, IClassFixture<CloudStubFixture>
{
    /// <summary>
    /// One stub server is shared by every test in this class through the class fixture, so each
    /// test uses its own salon id to keep its records apart in the stub's lists.
    /// </summary>
    private readonly CloudStubFixture _stub;
    /// <summary>
    /// Evaluated once, when the class is first used: the next local day at 10:00, so the bookings
    /// built on it fall on one date that GetAppointmentsAsync can be asked for.
    /// </summary>
    private static readonly DateTime Tomorrow10 = DateTime.Today.AddDays(1).AddHours(10);

    public AppointmentTests(CloudStubFixture stub) => _stub = stub;

    /// <summary>
    /// Holds what one test needs over a single database; disposing it disposes that database, which
    /// is why each test keeps it in a using declaration.
    /// </summary>
    private sealed record Salon(TestDb T, AppointmentService Book, SalonCheckinApiClient Api, CloudSessionStore Session,
        SalonSettingsRepository Settings, EmployeeRepository Employees, Employee Amy, Service Manicure) : IDisposable
    {
        public void Dispose() => T.Dispose();

        /// <summary>
        /// Goes through CreateAsync with auto-assignment off; the first test expects the given
        /// technician, the seeded one by default, to stay on the row.
        /// </summary>
        public Task<Appointment> BookAsync(string name, DateTime at, int? techId = null) => Book.CreateAsync(new Appointment
        {
            CustomerName = name, CustomerPhone = "5551234567", ServiceId = Manicure.Id, EmployeeId = techId ?? Amy.Id,
            AppointmentTime = at, Lines = { new AppointmentLine { ServiceId = Manicure.Id } }
        }, autoAssign: false);

        /// <summary>
        /// Skips the service: no slot check and no API call, so the row carries no cloud id until
        /// something pushes it.
        /// </summary>
        public async Task<Appointment> StoredAsync(string name, DateTime at, AppointmentStatus status = AppointmentStatus.Scheduled)
        {
            var a = new Appointment { CustomerName = name, CustomerPhone = "5551234567", ServiceId = Manicure.Id, EmployeeId = Amy.Id,
                AppointmentTime = at, Status = status, CheckInQrCode = "APT-" + name, DurationMinutes = 30 };
            T.Db.Appointments.Add(a);
            await T.Db.SaveChangesAsync();
            return a;
        }

        /// <summary>
        /// AsNoTracking makes EF return the stored values rather than the instance the context
        /// already tracks, so assertions see what was saved.
        /// </summary>
        public Task<Appointment> RowAsync(int id) => T.Db.Appointments.AsNoTracking().SingleAsync(a => a.Id == id);
    }

    /// <summary>
    /// Seeds one active technician and a 30-minute manicure whose CloudId, svc-mani, is the service
    /// id the feed test's online booking names.
    /// </summary>
    private async Task<Salon> OpenAsync(string salonId)
    {
        var t = await TestDb.CreateAsync();
        var (db, gate) = (t.Db, t.Gate);
        var amy = new Employee { FullName = "Amy", Role = EmployeeRole.Technician, IsActive = true, SkillLevel = 3 };
        var manicure = new Service { Name = "Manicure", Category = "Nails", Price = 30m, DurationMinutes = 30, CloudId = "svc-mani" };
        db.Employees.Add(amy);
        db.Services.Add(manicure);
        await db.SaveChangesAsync();

        var session = new CloudSessionStore();
        var api = _stub.Desk(salonId, session).Api;
        var employees = new EmployeeRepository(db, gate);
        var services = new ServiceRepository(db, gate);
        var settings = new SalonSettingsRepository(db, gate);
        var audit = new AuditService(db);
        var loc = new LanguageService();
        var book = new AppointmentService(new AppointmentRepository(db, gate), employees, services, new TurnRepository(db, gate),
            settings, new QrCodeService(), audit, new TurnEngine(db, settings, employees, services, audit), db, api,
            new AppointmentScheduleService(loc), new StaffNotifyService(employees, api, loc), new TechnicianSkillService(db), gate);
        return new Salon(t, book, api, session, settings, employees, amy, manicure);
    }

    /// <summary>
    /// Manicure takes 30 minutes, so the first booking holds the technician 10:00 to 10:30; the
    /// second starts at 10:15, inside that span, and must throw.
    /// </summary>
    [Fact]
    public async Task Booking_a_free_slot_is_saved_and_pushed_and_the_same_technician_and_time_is_refused()
    {
        using var s = await OpenAsync("salon-book");

        var booked = await s.BookAsync("Jane", Tomorrow10);

        var row = await s.RowAsync(booked.Id);
        Assert.Equal((AppointmentStatus.Scheduled, s.Amy.Id, "LOCAL"), (row.Status, row.EmployeeId, row.Source));
        Assert.StartsWith("APT-", row.CheckInQrCode);
        // A non-empty external id shows the booking reached the stub and was linked to the id it
        // returned.
        Assert.False(string.IsNullOrWhiteSpace(row.ExternalId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => s.BookAsync("Kim", Tomorrow10.AddMinutes(15)));
    }

    [Fact]
    public async Task An_edited_booking_sends_its_new_services_to_the_cloud_and_its_history_shows_the_time()
    {
        using var s = await OpenAsync("salon-edit");
        var pedicure = new Service { Name = "Pedicure", Category = "Nails", Price = 40m, DurationMinutes = 45 };
        s.T.Db.Services.Add(pedicure);
        await s.T.Db.SaveChangesAsync();
        var booked = await s.BookAsync("Jane", Tomorrow10);

        var edited = await s.Book.UpdateDetailsAsync(booked, new[] { s.Manicure.Id, pedicure.Id }, autoAssign: false, actorName: "Owner");

        // Single shows the edit updated the pushed appointment instead of adding one; the stub
        // matches on id or local id. 75 is the 30 and 45 minutes added.
        var cloud = Assert.Single((await s.Api.GetAppointmentsAsync(Tomorrow10.Date, Tomorrow10.Date))!);
        Assert.Equal(("Manicure · Pedicure", 75), (cloud.ResolvedService, cloud.DurationMinutes));
        // The newest change-log line must be month/day, a 12-hour time with AM or PM, the actor
        // and the message.
        Assert.Matches(@"^\d+/\d+ \d+:\d\d [AP]M Owner: Updated from the desk$", edited.ChangeLog!.Split('\n')[^1]);
    }

    [Fact]
    public async Task Cancel_and_no_show_keep_the_rows_and_cancel_them_on_the_public_book()
    {
        using var s = await OpenAsync("salon-cancel");
        var jane = await s.BookAsync("Jane", Tomorrow10);
        var kim = await s.BookAsync("Kim", Tomorrow10.AddHours(2));

        await s.Book.DeleteAsync(jane.Id);
        await s.Book.MarkNoShowAsync(kim.Id);

        Assert.Equal(AppointmentStatus.Cancelled, (await s.RowAsync(jane.Id)).Status);
        Assert.Equal(AppointmentStatus.NoShow, (await s.RowAsync(kim.Id)).Status);
        var cloud = await s.Api.GetAppointmentsAsync(Tomorrow10.Date, Tomorrow10.Date);
        // Locally the rows keep different statuses, but the cloud is expected to show both
        // cancelled, and a count of two shows neither was removed there.
        Assert.All(cloud!, a => Assert.Equal(AppointmentStatus.Cancelled, a.ResolvedStatus));
        Assert.Equal(2, cloud!.Count);
    }

    [Fact]
    public async Task Qr_check_in_queues_a_ticket_and_the_guest_keeps_the_slot_until_the_visit_is_done()
    {
        using var s = await OpenAsync("salon-qr");
        var booked = await s.BookAsync("Jane", Tomorrow10);

        var arrived = await s.Book.CheckInByQrAsync("CHECKIN:" + booked.CheckInQrCode);

        Assert.Equal(AppointmentStatus.CheckedIn, (await s.RowAsync(booked.Id)).Status);
        var turn = await s.T.Db.Turns.AsNoTracking().SingleAsync(t => t.AppointmentId == booked.Id);
        // One waiting appointment turn is expected for the booked technician at the head of the
        // queue, numbered as the returned appointment's linked ticket.
        Assert.Equal((s.Amy.Id, TicketStatus.Waiting, 1, TurnType.Appointment, arrived!.LinkedTicketNumber),
            (turn.EmployeeId, turn.Status, turn.QueuePosition, turn.TurnType, turn.TicketNumber));
        // A checked-in booking still holds its time, so a new booking then is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => s.BookAsync("Kim", Tomorrow10));

        // Once the visit is done, its code queues no new ticket.
        var done = await s.T.Db.Turns.SingleAsync(t => t.AppointmentId == booked.Id);
        (done.Status, done.IsCompleted) = (TicketStatus.Completed, true);
        await s.T.Db.SaveChangesAsync();
        // The turn is closed directly in the database before the appointment is marked done from
        // its ticket; a second scan must then return null and add no turn.
        await s.Book.MarkCompletedFromTicketAsync(booked.Id);
        Assert.Null(await s.Book.CheckInByQrAsync("CHECKIN:" + booked.CheckInQrCode));
        Assert.Equal(1, await s.T.Db.Turns.CountAsync(t => t.AppointmentId == booked.Id));
    }

    [Fact]
    public async Task Cloud_booking_arrives_through_the_change_feed_and_a_local_one_is_pushed_once_keeping_its_cloud_id()
    {
        using var s = await OpenAsync("salon-feed");
        await s.Book.SyncFromCloudAsync(DateTime.Today, DateTime.Today.AddDays(7)); // the first pull is a full one
        // Tomorrow at 13:00 local, clear of the desk's 10:00 row. The post has no technician id,
        // so the stub skips its overlap check and the technician travels only by name.
        var start = new DateTimeOffset(Tomorrow10.AddHours(3));
        (await _stub.Http.PostAsJsonAsync("api/appointments", new
        {
            salonId = "salon-feed", clientName = "Online Olga", clientPhone = "5559876543", serviceId = "svc-mani",
            technicianName = "Amy", start, durationMinutes = 30, source = "CLIENTAPP"
        })).EnsureSuccessStatusCode();
        // Saved without the service, so this row reaches the stub only through
        // PushPendingLocalAsync.
        var offline = await s.StoredAsync("Desk Dana", Tomorrow10);

        Assert.Equal(1, await s.Book.SyncFromCloudAsync(DateTime.Today, DateTime.Today.AddDays(7)));
        var olga = await s.T.Db.Appointments.AsNoTracking().SingleAsync(a => a.CustomerName == "Online Olga");
        // The cloud's svc-mani id and the technician's name must resolve to the local manicure and
        // technician, and the online source is kept.
        Assert.Equal((s.Manicure.Id, s.Amy.Id, "CLIENTAPP", AppointmentStatus.Scheduled), (olga.ServiceId, olga.EmployeeId, olga.Source, olga.Status));

        // The first push sends the one unlinked row; the second finds nothing left, so a row is
        // pushed once.
        Assert.Equal(1, await s.Book.PushPendingLocalAsync(includeAlreadyLinked: false));
        Assert.Equal(0, await s.Book.PushPendingLocalAsync(includeAlreadyLinked: false));
        var cloudId = (await s.RowAsync(offline.Id)).ExternalId;
        var cloud = await s.Api.GetAppointmentsAsync(Tomorrow10.Date, Tomorrow10.Date);
        // The stub's id for the pushed row must equal the external id stored locally.
        Assert.Equal(cloudId, Assert.Single(cloud!, a => a.ResolvedName == "Desk Dana").ResolvedId);
    }

    [Fact]
    public async Task Reminder_speaks_only_the_bookings_due_within_half_an_hour()
    {
        using var s = await OpenAsync("salon-remind");
        // Times come from the clock at run time: 20 minutes ahead is inside the half-hour window,
        // two hours is outside, and the cancelled one is inside but must be skipped for its
        // status.
        var due = await s.StoredAsync("Due", DateTime.Now.AddMinutes(20));
        var later = await s.StoredAsync("Later", DateTime.Now.AddHours(2));
        var gone = await s.StoredAsync("Gone", DateTime.Now.AddMinutes(10), AppointmentStatus.Cancelled);
        var speech = Null<ISpeechService>.Create();

        await new AppointmentReminderService(s.Book, speech, new LanguageService()).EvaluateAsync();

        Assert.NotNull((await s.RowAsync(due.Id)).ReminderSpokenAt);
        Assert.Null((await s.RowAsync(later.Id)).ReminderSpokenAt);
        Assert.Null((await s.RowAsync(gone.Id)).ReminderSpokenAt);
        Assert.Single(Null<ISpeechService>.Calls(speech), nameof(ISpeechService.SpeakAsync));
    }

    [Fact]
    public async Task Late_technician_alert_texts_the_guest_once()
    {
        using var s = await OpenAsync("salon-late");
        var settings = await s.T.Db.SalonSettings.SingleAsync();
        settings.LateTechClientAlertEnabled = true;
        await s.T.Db.SaveChangesAsync();
        // Two minutes past its start, so the booking is already late when the alert pass runs.
        var booked = await s.StoredAsync("Jane", DateTime.Now.AddMinutes(-2));
        // The stub's test route funds this store's SMS wallet with five credits and returns a
        // token, saved into the session store the API client was built with.
        var token = (string)(await (await _stub.Http.PostAsJsonAsync("test/sms-wallet", new { storeId = "salon-late", credits = 5 }))
            .Content.ReadFromJsonAsync<JsonObject>())!["token"]!;
        s.Session.SaveAuthToken(token);
        var alert = new AppointmentLateTechAlertService(s.Settings, new AppointmentRepository(s.T.Db, s.T.Gate), s.Employees, s.Api, new LanguageService());
        // EvaluateAsync is not public, so reflection runs single passes on demand; two passes over
        // the same late booking must still send one text.
        var pass = typeof(AppointmentLateTechAlertService).GetMethod("EvaluateAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;

        for (int i = 0; i < 2; i++)
            await (Task)pass.Invoke(alert, [CancellationToken.None])!;

        Assert.NotNull((await s.RowAsync(booked.Id)).LateTechAlertSentAt);
        var sent = await _stub.Http.GetFromJsonAsync<JsonArray>("test/sent?kind=sms");
        // The stub records every SMS, so filtering on this store's id keeps other tests' messages
        // out of the count.
        Assert.Single(sent!, x => (string?)x!["body"]!["storeId"] == "salon-late");
    }

    [Fact]
    public async Task Catalogue_pulls_from_the_cloud_and_publishes_categories_and_services_added_renamed_and_retired()
    {
        using var s = await OpenAsync("salon-cat");
        // The cloud starts with one category and one pedicure, neither of which the local database
        // has.
        await s.Api.PushCatalogAsync(new CloudSalonCatalogDto
        {
            Categories = [new CloudSalonCategoryDto { Id = "cat-feet", Name = "Feet", Active = true }],
            Services = [new CloudSalonServiceDto { Id = "svc-pedi", CategoryId = "cat-feet", Name = "Pedicure", Price = 45m, DurationMinutes = 50, Active = true }]
        });
        var catalog = new CatalogSyncService(s.Api, s.T.Db, s.T.Gate, s.Settings, s.Employees);
        var vm = new ServicesViewModel(new ServiceRepository(s.T.Db, s.T.Gate), s.T.Db, s.T.Gate, catalog, new LanguageService(),
            DispatchProxy.Create<IAuthService, Owner>());
        // Polls up to 200 times, 50 ms apart, about ten seconds, until EditCategory is set, taken
        // as the page having finished its first load.
        for (int i = 0; i < 200 && vm.EditCategory is null; i++) await Task.Delay(50);
        // The page opens on the cloud's catalogue; the cloud-linked Manicure it no longer lists is retired.
        Assert.Contains(vm.Services, x => x.Name == "Pedicure" && x.Category == "Feet" && x.Price == 45m && x.IsActive);
        Assert.False(vm.Services.Single(x => x.Name == "Manicure").IsActive);

        vm.ShowCategoriesCommand.Execute(null);
        await vm.AddNewCommand.ExecuteAsync(null);
        vm.EditName = "Hands";
        await vm.SaveSelectedCommand.ExecuteAsync(null);
        vm.SelectedCategory = vm.Categories.Single(c => c.Name == "Feet");
        await vm.DeleteSelectedCommand.ExecuteAsync(null); // still used by Pedicure: switched off
        vm.ShowServicesCommand.Execute(null);
        await vm.AddNewCommand.ExecuteAsync(null);
        vm.EditName = "Gel Manicure";
        await vm.SaveSelectedCommand.ExecuteAsync(null);
        vm.SelectedService = vm.Services.Single(x => x.Name == "Pedicure");
        await vm.ToggleActiveCommand.ExecuteAsync(null);

        Assert.Equal((false, false), (vm.Categories.Single(c => c.Name == "Feet").IsActive, vm.Services.Single(x => x.Name == "Pedicure").IsActive));
        var cloud = (await s.Api.GetCatalogAsync())!;
        // The published catalogue is expected to hold just Hands and Gel Manicure, filed under
        // Hands; the switched-off Feet, Pedicure and retired Manicure are absent.
        Assert.Equal("Hands", Assert.Single(cloud.Categories).Name);
        var gel = Assert.Single(cloud.Services);
        Assert.Equal(("Gel Manicure", cloud.Categories[0].Id), (gel.Name, gel.CategoryId));
    }

    [Fact]
    public async Task A_service_whose_category_has_stray_spaces_is_saved_in_that_category()
    {
        using var s = await OpenAsync("salon-cat-space");
        s.T.Db.Services.AddRange(new Service { Name = "Acrylic Fill", Category = "Acrylic", Price = 35m, DurationMinutes = 40 },
            new Service { Name = "Pedicure", Category = "Nails ", Price = 40m, DurationMinutes = 45 });
        await s.T.Db.SaveChangesAsync();
        var vm = new ServicesViewModel(new ServiceRepository(s.T.Db, s.T.Gate), s.T.Db, s.T.Gate,
            new CatalogSyncService(s.Api, s.T.Db, s.T.Gate, s.Settings, s.Employees), new LanguageService(), DispatchProxy.Create<IAuthService, Owner>());
        for (int i = 0; i < 200 && vm.EditCategory is null; i++) await Task.Delay(50);

        // The page seeds Acrylic and Nails from the services; Pedicure opens and saves in Nails.
        vm.SelectedService = vm.Services.Single(x => x.Name == "Pedicure");
        await vm.SaveSelectedCommand.ExecuteAsync(null);
        // Trim lets the stored value keep or drop its trailing space; what must hold is that it
        // stays in Nails, not in Acrylic.
        Assert.Equal("Nails", (await s.T.Db.Services.AsNoTracking().SingleAsync(x => x.Name == "Pedicure")).Category.Trim());
    }

    [Fact]
    public async Task Client_directory_puller_merges_cloud_and_kiosk_clients_by_phone()
    {
        using var s = await OpenAsync("salon-dir");
        foreach (var (name, phone) in new[] { ("Ann Le", "5552223333"), ("Bao Ho", "(555) 444-5555") })
            (await _stub.Http.PostAsJsonAsync("api/marketing/clients", new { salonId = "salon-dir", name, phone })).EnsureSuccessStatusCode();
        // Points the kiosk LAN address at the stub with 1234, the stub kiosk's default PIN, so the
        // directory can pull from the LAN side too.
        var settings = await s.T.Db.SalonSettings.SingleAsync();
        (settings.KioskLanUrl, settings.KioskLanPin) = (_stub.BaseUrl, "1234");
        await s.T.Db.SaveChangesAsync();
        var directory = new ClientDirectoryService(s.T.Db, s.Api, s.Settings, new SalonCheckinApiOptions { SalonId = "salon-dir" }, s.T.Gate);
        var pulled = new TaskCompletionSource<ClientPullResult>();
        // TrySetResult keeps a second Pulled event from throwing once the first result is set.
        directory.Pulled += (_, r) => pulled.TrySetResult(r);
        var puller = new ClientDirectoryPullService(directory);

        puller.Start();
        // WaitAsync throws TimeoutException after 20 seconds, so a pull that never finishes fails
        // the test instead of hanging it.
        var result = await pulled.Task.WaitAsync(TimeSpan.FromSeconds(20));
        puller.Stop();

        // Both sources must have answered yet the count is two, so the test expects clients
        // sharing a phone to be merged; the formatted phone must come back as its ten digits.
        Assert.Equal((2, true, true), (result.Count, result.FromCloud, result.FromLan));
        var local = await directory.ListLocalAsync();
        Assert.Equal(new[] { ("Ann Le", "5552223333"), ("Bao Ho", "5554445555") }, local.Select(c => (c.Name, c.Phone)).Order().ToArray());
    }

    [Fact]
    public async Task Client_directory_pull_beside_the_appointment_page_reload_finishes_without_an_error()
    {
        using var s = await OpenAsync("salon-dir-race");
        var directory = new ClientDirectoryService(s.T.Db, s.Api, s.Settings, new SalonCheckinApiOptions { SalonId = "salon-dir-race" }, s.T.Gate);
        for (int i = 0; i < 20; i++)
        {
            (await _stub.Http.PostAsJsonAsync("api/marketing/clients", new { salonId = "salon-dir-race", name = $"Client {i}", phone = $"55530{i:D5}" }))
                .EnsureSuccessStatusCode();
            // Each round adds one client, phone 55530 plus the round padded to five digits (round
            // 12 gives 5553000012), then starts a pull without awaiting it.
            var pull = directory.PullAsync();
            // The page's reload inside the gate, as AppointmentViewModel.ReloadAgendaAsync runs it: the day, its hours, the month.
            while (!pull.IsCompleted)
                await s.T.Gate.RunAsync(async () =>
                {
                    await s.Book.GetForDateAsync(DateTime.Today);
                    await s.Settings.GetAsync();
                    await s.Book.GetForMonthAsync(DateTime.Today);
                });
            // Each pull must count every client added so far: one after the first round, twenty
            // after the last.
            Assert.Equal(i + 1, (await pull).Count);
        }
    }

    [Fact]
    public async Task Saving_a_category_beside_a_sync_pass_finishes_without_an_error_and_the_sync_stays_online()
    {
        using var s = await OpenAsync("salon-cat-race");
        var catalog = new CatalogSyncService(s.Api, s.T.Db, s.T.Gate, s.Settings, s.Employees);
        var vm = new ServicesViewModel(new ServiceRepository(s.T.Db, s.T.Gate), s.T.Db, s.T.Gate, catalog, new LanguageService(),
            DispatchProxy.Create<IAuthService, Owner>());
        for (int i = 0; i < 200 && vm.EditCategory is null; i++) await Task.Delay(50);
        // Only the catalogue and appointment parts are real; gift cards, mobile checkout and time
        // clock get Null proxies.
        var sync = new SyncService(new AuditService(s.T.Db), catalog, s.Book, Null<IGiftCardService>.Create(),
            Null<IMobileCheckoutImportService>.Create(), Null<IMobileTimeClockImportService>.Create(), s.T.Gate);
        vm.ShowCategoriesCommand.Execute(null);
        for (int i = 0; i < 10; i++)
        {
            vm.SelectedCategory = vm.Categories.Single();
            vm.EditName = $"Nails {i}";
            await Task.WhenAll(sync.SyncNowAsync(), vm.SaveSelectedCommand.ExecuteAsync(null));
            // The sync's status message is the failure text, so an error in a pass shows in the
            // test output.
            Assert.True(sync.IsOnline, sync.StatusMessage);
        }
        Assert.Equal("Nails 9", (await s.T.Db.ServiceCategories.AsNoTracking().SingleAsync()).Name);
    }

    /// <summary>The signed-in owner: every flag the services page asks is true.</summary>
    public class Owner : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) => true;
    }
}
