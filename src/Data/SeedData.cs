/*
 * Brings the salon's SQLite database up to the current schema on every launch and inserts starter
 * rows on first run. EnsureSeededAsync probes a few columns with throwaway SELECTs and deletes the
 * database when a probe reports an absent table or column. It then lets EF Core create the schema
 * and runs ALTER TABLE and CREATE ... IF NOT EXISTS steps, most through TryAlterAsync, which
 * discards any error so every step can rerun. When a SalonSettings row exists, it repairs existing
 * rows: roles and QR tokens, shared or demo passcodes, stale logins, payroll fields and sample
 * queue tickets. Otherwise it adds one settings row, one owner and an audit entry.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Models;
using System.Security.Cryptography;
using System.Text;

namespace SalonManagement.Data;

/// <summary>
/// Keeps no state of its own. Every step receives the context, and the schema steps are written so
/// that running them again on the next launch leaves an up-to-date database as it was.
/// </summary>
public static class SeedData
{
    /// <summary>
    /// Unsalted SHA-256 over the UTF-8 bytes, returned as 64 uppercase hex characters. Equal PINs
    /// always give equal hashes, and the passcode pass relies on this to spot shared PINs and to
    /// test a candidate PIN against stored ones. Comparisons there ignore case, so a lowercase hex
    /// value stored elsewhere would still count as the same hash.
    /// </summary>
    public static string HashPasscode(string passcode)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(passcode)));

    /// <summary>
    /// The order is required. The column probes must run before EnsureCreatedAsync so an outdated
    /// layout can be dropped. All schema upgrades must finish before the EF queries below, because
    /// loading whole employee rows reads every mapped column and a column not yet added would make
    /// that query fail. Some exceptions propagate to the caller: a probe error with a message other
    /// than the two matched ones, and failures of the Language ALTER or any unwrapped CREATE
    /// statement.
    /// </summary>
    public static async Task EnsureSeededAsync(SalonDbContext db)
    {
        // Fresh databases ship without demo employees or appointments.
        try
        {
            // The results are discarded; these statements exist only to raise an error when a
            // listed table or column is absent. LIMIT 1 keeps each probe to at most one row. A
            // brand-new file has no Employees table, so it takes the same delete-and-create path
            // as an outdated layout.
            await db.Database.ExecuteSqlRawAsync("SELECT Role, LoginQrToken, FaceEnrolled FROM Employees LIMIT 1");
            // The Turns probe lists seven columns. If an older Turns table lacks any one of them,
            // the whole database is rebuilt, not just that table.
            await db.Database.ExecuteSqlRawAsync("SELECT TicketNumber, Status, CheckInTime, CheckOutTime, PartnerEmployeeId, IsDualTicket, TurnCredit FROM Turns LIMIT 1");
            // EmployeeDailyStatuses must already carry TotalTurns for existing data to survive
            // this check.
            await db.Database.ExecuteSqlRawAsync("SELECT TotalTurns FROM EmployeeDailyStatuses LIMIT 1");
        }
        catch (Exception ex) when (ex.Message.Contains("no such column", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the whole database, every row included, not just the outdated table. Only
            // errors whose message contains "no such column" or "no such table", compared ignoring
            // case, lead here. Any other probe error escapes the filter and stops the launch.
            await db.Database.EnsureDeletedAsync();
        }

        // Creates the database and the full model schema only when none exists; on an existing
        // database it changes nothing. That is why any column added to the model after an install
        // must also appear in the ALTER steps below.
        await db.Database.EnsureCreatedAsync();
        await SalonSqlite.ApplyAsync(db);

        try
        {
            // Any failure at all triggers the ALTER, not only an absent column. The ALTER is not
            // wrapped in TryAlterAsync, so if it fails too the exception leaves EnsureSeededAsync.
            // Existing rows get 'en', the same value the first-run seed writes.
            await db.Database.ExecuteSqlRawAsync("SELECT Language FROM SalonSettings LIMIT 1");
        }
        catch
        {
            // SQLite allows ADD COLUMN with NOT NULL only when a non-null DEFAULT is given. The
            // same rule explains the DEFAULT on every NOT NULL column added below.
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE SalonSettings ADD COLUMN Language TEXT NOT NULL DEFAULT 'en'");
        }

        // Runtime upgrades for existing installs — runs on development and every normal launch.
        await EnsurePayrollSchemaAsync(db);
        // Each Ensure step below only adds columns, tables or indexes, or fills NULL settings, so
        // running them on an up-to-date database changes nothing. A failed ADD COLUMN for a column
        // that already exists is discarded by TryAlterAsync.
        await EnsureEmployeeNotifySchemaAsync(db);
        // Existing employees get 0 here, so after the upgrade nobody is marked as working the
        // floor until the value is changed. The first-run owner is also saved with WorksOnFloor
        // false.
        await TryAlterAsync(db, "ALTER TABLE Employees ADD COLUMN WorksOnFloor INTEGER NOT NULL DEFAULT 0");
        // The column is nullable with no default, so existing employees start with no stored
        // schedule.
        await TryAlterAsync(db, "ALTER TABLE Employees ADD COLUMN WorkScheduleJson TEXT");
        // Its REAL defaults match the weights the first-run seed writes, so upgraded and new
        // installs start with the same turn scoring values.
        await EnsureTurnEngineSchemaAsync(db);
        await EnsureCheckoutSchemaAsync(db);
        await EnsureDualTicketSchemaAsync(db);
        await EnsureCatalogSchemaAsync(db);
        await EnsureShiftCloseSchemaAsync(db);
        await EnsurePayrollLaborSchemaAsync(db);
        await EnsurePcPowerSchemaAsync(db);
        // Gift cards are handled before appointments and the client directory, but none of these
        // steps reads another's columns, so their relative order carries no dependency.
        await EnsureGiftCardSchemaAsync(db);
        await EnsureAppointmentSchemaAsync(db);
        await EnsureClientDirectorySchemaAsync(db);

        // Only the settings table decides the branch. An existing database with employees but no
        // settings row takes the first-run path and gains the seeded owner and settings alongside
        // its current staff. With a settings row present, nothing new is seeded.
        if (await db.SalonSettings.AnyAsync())
        {
            // Migrate back-office roles.
            foreach (var employee in await db.Employees.ToListAsync())
            {
                // The checks run in this order and the first match wins. Only employees still
                // holding the default role are migrated. A full name or position
                // containing "Owner" is checked next, so that match comes before a position
                // containing "Manager". An employee whose text matches none of these keeps the
                // role they already have.
                if (employee.Role != default(EmployeeRole))
                {
                    // A role that is already set is kept.
                }
                else if (employee.FullName.Contains("Owner", StringComparison.OrdinalIgnoreCase)
                    || employee.Position.Contains("Owner", StringComparison.OrdinalIgnoreCase))
                    employee.Role = EmployeeRole.Owner;
                else if (employee.Position.Contains("Manager", StringComparison.OrdinalIgnoreCase))
                    employee.Role = EmployeeRole.Manager;
                else if (employee.Position.Contains("Reception", StringComparison.OrdinalIgnoreCase))
                    employee.Role = EmployeeRole.Receptionist;
                else if (employee.Position.Contains("Helper", StringComparison.OrdinalIgnoreCase))
                    employee.Role = EmployeeRole.Helper;

                // Blank or whitespace tokens are replaced with a new GUID in the 32-hex-digit "N"
                // format. A token already present is never changed, so QR codes issued earlier
                // keep matching.
                if (string.IsNullOrWhiteSpace(employee.LoginQrToken))
                    employee.LoginQrToken = Guid.NewGuid().ToString("N");
            }
            // Roles and tokens are saved first. The passes that follow reload employees through
            // the same context, which hands back these tracked instances. The payroll pass reads
            // Role, so it must come after the role migration; an employee just given Owner or
            // Helper then gets W2 instead of Form1099.
            await db.SaveChangesAsync();
            // Repairs passcodes and clears today's logins stamped 09:00:00, saving its own changes
            // before the payroll pass starts.
            await ApplyFloorStaffFixesAsync(db);
            await ApplyPayrollProfilesAsync(db);
            await SeedTechnicianServiceProfilesAsync(db);
            // Runs last and saves only when a sample ticket is still open.
            await ClearSampleOpenQueueAsync(db);
            // Existing installs end here, so they never receive a second settings row, owner or
            // seed audit entry.
            return;
        }

        // The local calendar date, used as the owner's start date.
        var today = DateTime.Today;
        // The four turn weights add up to 1.0 (0.4 + 0.3 + 0.2 + 0.1). Like the late-penalty and
        // fraud flags, they equal the column defaults in EnsureTurnEngineSchemaAsync, so a new
        // install and an upgraded one begin with the same values. Opening hours run from 09:00 to
        // 19:00.
        db.SalonSettings.Add(new SalonSettings
        {
            SalonName = "My Salon",
            Address = null,
            Phone = null,
            CloudSalonId = null,
            OpenTime = TimeSpan.FromHours(9),
            CloseTime = TimeSpan.FromHours(19),
            TurnRuleType = TurnRuleType.HybridSmartMode,
            WeightTurnCount = 0.4,
            WeightRevenue = 0.3,
            WeightCategoryMatch = 0.2,
            WeightSpeed = 0.1,
            EnableLatePenalty = false,
            LatePenaltyValue = 0.15,
            EnableFraudPrevention = true,
            TipRuleType = TipRuleType.Individual,
            Language = "en",
            UpdatedAt = DateTime.UtcNow
        });

        // The only employee created on first run. Because Role is already Owner, the role loop on
        // later launches keeps it. Its passcode hash is not blank, not the demo hash and not
        // shared, so the passcode pass leaves it alone. If another employee later ends up with the
        // same hash, both are given new PINs.
        db.Employees.Add(new Employee
        {
            FullName = "Owner",
            Phone = "",
            Position = "Owner",
            Role = EmployeeRole.Owner,
            SalaryType = SalaryType.Salary,
            SalaryAmount = 0,
            MonthlySalary = 0,
            TaxForm = TaxForm.W2,
            StartDate = today,
            PasscodeHash = HashPasscode("1000"),
            LoginQrToken = Guid.NewGuid().ToString("N"),
            FaceEnrolled = false,
            SkillLevel = 3,
            IsActive = true,
            WorksOnFloor = false,
            PermissionsJson = """{"admin":true,"owner":true}"""
        });

        db.AuditLogs.Add(new AuditLog
        {
            Action = "Seed",
            Details = "Minimal empty database for first-run onboarding",
            Timestamp = DateTime.UtcNow
        });

        // One SaveChangesAsync writes the settings row, the owner and the audit entry together. EF
        // Core runs it in a single transaction, so a failure leaves none of the three in the
        // database and the next launch tries the first-run path again.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Closes open turns left under three sample customer names. Matching turns are kept as rows
    /// but marked completed and cancelled with queue position 0, so they drop out of the open
    /// queue. Because they are then completed, the query finds nothing on the next launch.
    /// </summary>
    private static async Task ClearSampleOpenQueueAsync(SalonDbContext db)
    {
        var sampleNames = new[] { "Jenny P.", "Maria R.", "Waiting Guest" };
        // The array Contains is translated into the database query, so only matching open turns
        // are loaded.
        var turns = await db.Turns
            .Where(t => !t.IsCompleted && sampleNames.Contains(t.CustomerName))
            .ToListAsync();
        if (turns.Count == 0) return;
        foreach (var turn in turns)
        {
            turn.IsCompleted = true;
            turn.Status = TicketStatus.Cancelled;
            turn.QueuePosition = 0;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>Clears stale seeded logins and gives a unique 4-digit PIN to staff with a missing, default or shared passcode.</summary>
    private static async Task ApplyFloorStaffFixesAsync(SalonDbContext db)
    {
        // With no staff, the method returns before the login-time step as well, so today's login
        // times are also left untouched.
        var staff = await db.Employees.ToListAsync();
        if (staff.Count == 0) return;

        // Preferred PINs by full name, looked up ignoring case. An entry is used only for an
        // employee whose passcode must be replaced, and only while its hash is not already
        // reserved. Otherwise the generator below supplies the PIN.
        var wellKnown = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Olivia Owner"] = "1000",
            ["Emma Vo"] = "1001",
            ["Amy Nguyen"] = "2001",
            ["Brian Tran"] = "2002",
            ["Cindy Le"] = "2003",
            ["David Pham"] = "2004",
            ["Rita Reception"] = "3001",
            ["Hank Helper"] = "2005"
        };
        // A stored hash equal to this is treated the same as an empty passcode and is always
        // replaced.
        var demoHash = HashPasscode("1234");
        // A snapshot of each employee's hash before anything changes, with null stored as an empty
        // string. Both loops decide from this snapshot, so reassigning PasscodeHash mid-loop does
        // not change which employees count as shared. The keys are primary-key ids, so
        // ToDictionary meets no duplicates.
        var hashById = staff.ToDictionary(e => e.Id, e => e.PasscodeHash ?? string.Empty);
        // Counts how many employees hold each hash, ignoring case. Example: three staff with the
        // same hash H and one with none give { H: 3, "": 1 }, so all three H holders and the blank
        // one need new PINs.
        var hashCounts = hashById.Values
            .GroupBy(h => h, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Reserves every hash that will be kept (non-blank, not the demo hash, held by one
        // employee) before any PIN is handed out. A preferred or generated PIN can then never
        // equal a kept one, whatever the order of employees in the list.
        var usedHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var employee in staff)
        {
            var hash = hashById[employee.Id];
            if (!string.IsNullOrWhiteSpace(hash)
                && !string.Equals(hash, demoHash, StringComparison.OrdinalIgnoreCase)
                && hashCounts.GetValueOrDefault(hash, 0) <= 1)
                usedHashes.Add(hash);
        }

        // Generated PINs start at 2100. The counter is passed by ref, so each call resumes after
        // the last PIN it tried instead of rescanning from the start. Example: if 2100 is free it
        // goes to the first employee needing one, and the next search begins at 2101.
        var nextPin = 2100;
        foreach (var employee in staff)
        {
            var hash = hashById[employee.Id];
            // A shared hash is replaced for every holder; none of them keeps it. Two employees on
            // the same PIN both get new ones, since each sees a count of 2.
            var needsNew = string.IsNullOrWhiteSpace(hash)
                || string.Equals(hash, demoHash, StringComparison.OrdinalIgnoreCase)
                || hashCounts.GetValueOrDefault(hash, 0) > 1;

            if (!needsNew)
                continue;

            // When the preferred PIN's hash is already reserved, by a kept passcode or by an
            // earlier employee in this loop, control falls through to the generator rather than
            // creating a duplicate.
            if (wellKnown.TryGetValue(employee.FullName, out var fixedPin))
            {
                var fixedHash = HashPasscode(fixedPin);
                if (!usedHashes.Contains(fixedHash))
                {
                    employee.PasscodeHash = fixedHash;
                    usedHashes.Add(fixedHash);
                    continue;
                }
            }

            // Throws InvalidOperationException when no PIN up to 9999 is free. Nothing here
            // catches it, so that stops the whole launch.
            employee.PasscodeHash = NextUnusedHash(staff, usedHashes, ref nextPin);
        }

        // Only status rows dated today are loaded; earlier days keep their login times.
        var today = DateTime.Today;
        var stale = await db.EmployeeDailyStatuses
            .Where(s => s.Date == today)
            .ToListAsync();
        foreach (var status in stale)
        {
            // A login at exactly 09:00:00 today counts as a stale seeded value. Milliseconds are
            // not compared, so any login within that second matches, whatever recorded it.
            // Matching rows get a null login time rather than being removed.
            if (status.LoginTime is { } loginAt
                && loginAt.Date == today
                && loginAt.Hour == 9
                && loginAt.Minute == 0
                && loginAt.Second == 0)
            {
                status.LoginTime = null;
            }
        }

        // One save covers both the new passcode hashes and the cleared login times.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Scans upward from nextPin to 9999, which gives at most 7900 candidates from the starting
    /// value of 2100. A candidate is skipped when its hash is reserved or is held by any employee
    /// at that moment. This keeps a shared or demo hash that has not yet been replaced from being
    /// handed out.
    /// </summary>
    private static string NextUnusedHash(
        IReadOnlyList<Employee> staff,
        HashSet<string> usedHashes,
        ref int nextPin)
    {
        while (nextPin <= 9999)
        {
            // D4 pads to four digits; from 2100 upward no padding is ever needed.
            var pin = nextPin.ToString("D4");
            // The counter is incremented before the checks, so a candidate, rejected or accepted,
            // is never tried again by a later call.
            nextPin++;
            var hash = HashPasscode(pin);
            if (usedHashes.Contains(hash))
                continue;
            // A linear scan of all staff per candidate. It reads the live PasscodeHash values,
            // including those assigned earlier in this run.
            if (staff.Any(e => string.Equals(e.PasscodeHash, hash, StringComparison.OrdinalIgnoreCase)))
                continue;

            usedHashes.Add(hash);
            return hash;
        }

        // Reached only after every candidate up to 9999 was rejected.
        throw new InvalidOperationException("No unused 4-digit passcodes remain.");
    }

    /// <summary>
    /// Probes both columns at once. If either is absent, both ADDs run, and the one for a column
    /// that already exists fails inside TryAlterAsync and is ignored. Existing employees get SMS
    /// notification off and no day-off value.
    /// </summary>
    private static async Task EnsureEmployeeNotifySchemaAsync(SalonDbContext db)
    {
        try
        {
            await db.Database.ExecuteSqlRawAsync("SELECT SmsNotifyEnabled, DayOffOn FROM Employees LIMIT 1");
        }
        catch
        {
            await TryAlterAsync(db, "ALTER TABLE Employees ADD COLUMN SmsNotifyEnabled INTEGER NOT NULL DEFAULT 0");
            await TryAlterAsync(db, "ALTER TABLE Employees ADD COLUMN DayOffOn TEXT");
        }
    }

    /// <summary>
    /// Uses the same probe-then-add pattern for four pay columns. The money columns are TEXT
    /// because EF Core's SQLite provider stores decimal values as text, so their defaults are
    /// written as '0'.
    /// </summary>
    private static async Task EnsurePayrollSchemaAsync(SalonDbContext db)
    {
        try
        {
            await db.Database.ExecuteSqlRawAsync("SELECT TaxForm, HourlyRate, MonthlySalary, CommissionPercent FROM Employees LIMIT 1");
        }
        catch
        {
            await TryAlterAsync(db, "ALTER TABLE Employees ADD COLUMN TaxForm INTEGER NOT NULL DEFAULT 0");
            await TryAlterAsync(db, "ALTER TABLE Employees ADD COLUMN HourlyRate TEXT NOT NULL DEFAULT '0'");
            await TryAlterAsync(db, "ALTER TABLE Employees ADD COLUMN MonthlySalary TEXT NOT NULL DEFAULT '0'");
            await TryAlterAsync(db, "ALTER TABLE Employees ADD COLUMN CommissionPercent TEXT NOT NULL DEFAULT '0'");
        }

        // Runs on every launch. IF NOT EXISTS makes it a no-op once the table exists, and it never
        // adds columns to an existing table. Deleting an employee cascades to that employee's
        // payment rows when SQLite enforces foreign keys.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS PayrollPayments (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL,
                PeriodStart TEXT NOT NULL,
                PeriodEnd TEXT NOT NULL,
                Hours TEXT NOT NULL,
                RegularPay TEXT NOT NULL,
                OvertimePay TEXT NOT NULL,
                SalaryPay TEXT NOT NULL,
                CommissionPay TEXT NOT NULL,
                Tips TEXT NOT NULL,
                GrossPay TEXT NOT NULL,
                TaxForm INTEGER NOT NULL,
                SalaryType INTEGER NOT NULL,
                PaidAt TEXT NOT NULL,
                Notes TEXT,
                FOREIGN KEY (EmployeeId) REFERENCES Employees (Id) ON DELETE CASCADE
            )
            """);
    }

    /// <summary>
    /// Adds turn-scoring settings and per-day statistics columns, then creates the profile and
    /// history tables. These ALTERs run unconditionally on every launch and rely entirely on
    /// TryAlterAsync discarding the duplicate-column error.
    /// </summary>
    private static async Task EnsureTurnEngineSchemaAsync(SalonDbContext db)
    {
        // The defaults equal the first-run weights and flags, so settings rows upgraded here start
        // with the same scoring as a new install: fraud prevention on, late penalty off at 0.15.
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN WeightTurnCount REAL NOT NULL DEFAULT 0.4");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN WeightRevenue REAL NOT NULL DEFAULT 0.3");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN WeightCategoryMatch REAL NOT NULL DEFAULT 0.2");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN WeightSpeed REAL NOT NULL DEFAULT 0.1");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN EnableLatePenalty INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN LatePenaltyValue REAL NOT NULL DEFAULT 0.15");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN EnableFraudPrevention INTEGER NOT NULL DEFAULT 1");

        // Existing daily rows start at zero revenue and duration, with no last turn time.
        await TryAlterAsync(db, "ALTER TABLE EmployeeDailyStatuses ADD COLUMN TotalRevenue TEXT NOT NULL DEFAULT '0'");
        await TryAlterAsync(db, "ALTER TABLE EmployeeDailyStatuses ADD COLUMN TotalDurationMinutes INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE EmployeeDailyStatuses ADD COLUMN AverageDurationMinutes REAL NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE EmployeeDailyStatuses ADD COLUMN LastTurnTime TEXT");
        await TryAlterAsync(db, "ALTER TABLE EmployeeDailyStatuses ADD COLUMN IsLateArrival INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE EmployeeDailyStatuses ADD COLUMN IsEarlyLeave INTEGER NOT NULL DEFAULT 0");

        // SkillLevel 5 and AverageDurationMinutes 45 apply only when an insert omits those
        // columns.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS TechnicianServiceProfiles (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL,
                ServiceCategory TEXT NOT NULL,
                SkillLevel INTEGER NOT NULL DEFAULT 5,
                AverageDurationMinutes INTEGER NOT NULL DEFAULT 45,
                IsPreferredCategory INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY (EmployeeId) REFERENCES Employees (Id) ON DELETE CASCADE
            )
            """);

        // RESTRICT blocks deleting an employee or service that still has history rows. Deleting a
        // turn only sets TurnId to NULL, so the history row survives, and its separately stored
        // TicketNumber stays readable. These rules hold when SQLite enforces foreign keys.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS TurnHistories (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TechnicianId INTEGER NOT NULL,
                TurnId INTEGER,
                TicketNumber TEXT,
                ServiceId INTEGER NOT NULL,
                ServiceCategory TEXT NOT NULL,
                AssignedTime TEXT NOT NULL,
                StartTime TEXT,
                EndTime TEXT,
                RevenueAmount TEXT NOT NULL DEFAULT '0',
                TipAmount TEXT NOT NULL DEFAULT '0',
                SplitCount INTEGER NOT NULL DEFAULT 1,
                SplitPercentage REAL,
                ModeUsed INTEGER NOT NULL DEFAULT 5,
                TurnScoreAtAssignment REAL NOT NULL DEFAULT 0,
                Notes TEXT,
                FOREIGN KEY (TechnicianId) REFERENCES Employees (Id) ON DELETE RESTRICT,
                FOREIGN KEY (TurnId) REFERENCES Turns (Id) ON DELETE SET NULL,
                FOREIGN KEY (ServiceId) REFERENCES Services (Id) ON DELETE RESTRICT
            )
            """);
    }

    private static Task SeedTechnicianServiceProfilesAsync(SalonDbContext db) => Task.CompletedTask;

    /// <summary>
    /// The CREATE statement already lists the six newer transaction columns for new databases, and
    /// the six ALTERs below add them to tables created before. On a table this statement has just
    /// created, every ALTER fails as a duplicate and is ignored.
    /// </summary>
    private static async Task EnsureCheckoutSchemaAsync(SalonDbContext db)
    {
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS CheckoutTransactions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TurnId INTEGER NOT NULL,
                EmployeeId INTEGER NOT NULL,
                TicketNumber TEXT NOT NULL,
                CustomerName TEXT NOT NULL,
                ServiceTotal TEXT NOT NULL,
                RetailTotal TEXT NOT NULL,
                DiscountTotal TEXT NOT NULL,
                TaxTotal TEXT NOT NULL,
                TipTotal TEXT NOT NULL,
                DepositPaid TEXT NOT NULL,
                GrandTotal TEXT NOT NULL,
                AmountPaid TEXT NOT NULL,
                Status INTEGER NOT NULL,
                MembershipJoined INTEGER NOT NULL,
                LoyaltyEarned TEXT NOT NULL,
                LoyaltyRedeemed TEXT NOT NULL,
                Notes TEXT,
                CreatedAt TEXT NOT NULL,
                CompletedAt TEXT,
                CashierEmployeeId INTEGER NOT NULL DEFAULT 0,
                CashierName TEXT NOT NULL DEFAULT '',
                IsDeskCheckout INTEGER NOT NULL DEFAULT 0,
                PartnerEmployeeId INTEGER,
                PartnerName TEXT NOT NULL DEFAULT '',
                IsDual INTEGER NOT NULL DEFAULT 0
            );
            """);

        // Existing transactions get cashier id 0, empty cashier and partner names, no partner id,
        // and are marked as neither desk checkouts nor dual.
        await TryAlterAsync(db, "ALTER TABLE CheckoutTransactions ADD COLUMN CashierEmployeeId INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE CheckoutTransactions ADD COLUMN CashierName TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE CheckoutTransactions ADD COLUMN IsDeskCheckout INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE CheckoutTransactions ADD COLUMN PartnerEmployeeId INTEGER");
        await TryAlterAsync(db, "ALTER TABLE CheckoutTransactions ADD COLUMN PartnerName TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE CheckoutTransactions ADD COLUMN IsDual INTEGER NOT NULL DEFAULT 0");

        // None of the checkout tables below declares foreign keys. They refer to transactions,
        // payments and employees by plain id columns, so deleting a parent row leaves these rows
        // in place.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS CheckoutPayments (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CheckoutTransactionId INTEGER NOT NULL,
                Method INTEGER NOT NULL,
                Amount TEXT NOT NULL,
                ReferenceNumber TEXT,
                GiftCardCode TEXT,
                CreatedAt TEXT NOT NULL
            );
            """);

        // These later tables have no ALTER steps, so a column added to one of their CREATE
        // statements reaches only databases where the table does not exist yet. Existing installs
        // also need a TryAlterAsync line, as done for CheckoutTransactions.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS CheckoutPaymentDetails (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CheckoutPaymentId INTEGER NOT NULL,
                Label TEXT NOT NULL,
                Value TEXT
            );
            """);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS TipAllocations (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CheckoutTransactionId INTEGER NOT NULL,
                EmployeeId INTEGER NOT NULL,
                EmployeeName TEXT NOT NULL,
                Amount TEXT NOT NULL,
                Percent TEXT NOT NULL,
                Method INTEGER NOT NULL
            );
            """);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS RefundTransactions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CheckoutTransactionId INTEGER NOT NULL,
                Amount TEXT NOT NULL,
                IsVoid INTEGER NOT NULL,
                IsPartial INTEGER NOT NULL,
                Reason TEXT NOT NULL,
                ApprovedBy TEXT NOT NULL,
                RequestedByEmployeeId INTEGER NOT NULL,
                CreatedAt TEXT NOT NULL
            );
            """);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS ReceiptRecords (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CheckoutTransactionId INTEGER NOT NULL,
                Channel TEXT NOT NULL,
                Body TEXT NOT NULL,
                Destination TEXT,
                CreatedAt TEXT NOT NULL
            );
            """);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS CustomerSignatures (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CheckoutTransactionId INTEGER NOT NULL,
                ImagePath TEXT NOT NULL,
                PaymentMethod TEXT NOT NULL,
                CreatedAt TEXT NOT NULL
            );
            """);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS AnalyticsEvents (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CheckoutTransactionId INTEGER,
                TurnId INTEGER,
                Kind INTEGER NOT NULL,
                Payload TEXT NOT NULL,
                CreatedAt TEXT NOT NULL
            );
            """);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS CheckoutCommissions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CheckoutTransactionId INTEGER NOT NULL,
                EmployeeId INTEGER NOT NULL,
                EmployeeName TEXT NOT NULL,
                ServiceRevenue TEXT NOT NULL,
                RetailRevenue TEXT NOT NULL,
                CommissionAmount TEXT NOT NULL,
                TipAmount TEXT NOT NULL,
                CreatedAt TEXT NOT NULL
            );
            """);

        // CustomerKey is UNIQUE, so there is one loyalty account per customer key, and inserting a
        // second for the same key fails.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS CheckoutLoyaltyAccounts (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CustomerKey TEXT NOT NULL UNIQUE,
                CurrentPoints TEXT NOT NULL,
                LifetimeEarned TEXT NOT NULL,
                LifetimeRedeemed TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            );
            """);

        // Unlike loyalty accounts, CustomerKey is not unique here, so one customer key may have
        // several memberships, active or not.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS CheckoutMemberships (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CustomerKey TEXT NOT NULL,
                PlanName TEXT NOT NULL,
                DiscountPercent TEXT NOT NULL,
                EnrolledAt TEXT NOT NULL,
                IsActive INTEGER NOT NULL
            );
            """);
    }

    /// <summary>
    /// Creates four tables keyed by ParentTicketId, linked to tickets, checkouts and technicians by
    /// plain id columns with no foreign keys. No ALTER steps follow, so columns added to these
    /// statements later do not reach existing databases.
    /// </summary>
    private static async Task EnsureDualTicketSchemaAsync(SalonDbContext db)
    {
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS LinkedTechnicianTickets (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ParentTicketId INTEGER NOT NULL,
                TechnicianId INTEGER NOT NULL,
                ServiceIds TEXT NOT NULL,
                ServiceTotal TEXT NOT NULL,
                TipAmount TEXT NOT NULL,
                CommissionAmount TEXT NOT NULL,
                CreatedDate TEXT NOT NULL,
                Status TEXT NOT NULL
            );
            """);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS TechnicianRevenueAllocations (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ParentTicketId INTEGER NOT NULL,
                CheckoutTransactionId INTEGER,
                LinkedTechnicianTicketId INTEGER NOT NULL,
                TechnicianId INTEGER NOT NULL,
                TechnicianName TEXT NOT NULL,
                ServiceRevenue TEXT NOT NULL,
                RetailRevenue TEXT NOT NULL,
                TipRevenue TEXT NOT NULL,
                CommissionRevenue TEXT NOT NULL,
                CreatedAt TEXT NOT NULL
            );
            """);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS TechnicianTipAllocations (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ParentTicketId INTEGER NOT NULL,
                CheckoutTransactionId INTEGER,
                TechnicianId INTEGER NOT NULL,
                TechnicianName TEXT NOT NULL,
                Amount TEXT NOT NULL,
                Percent TEXT NOT NULL,
                Method TEXT NOT NULL,
                CreatedAt TEXT NOT NULL
            );
            """);

        // The ticket snapshots and allocations are held as TEXT and are all NOT NULL without
        // defaults, so every insert must supply each of them.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS DualTicketAudits (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ParentTicketId INTEGER NOT NULL,
                CreatedByEmployeeId INTEGER NOT NULL,
                CreatedAt TEXT NOT NULL,
                OriginalTicket TEXT NOT NULL,
                LinkedTicketSummary TEXT NOT NULL,
                RevenueAllocations TEXT NOT NULL,
                TipAllocations TEXT NOT NULL,
                CommissionAllocations TEXT NOT NULL
            );
            """);
    }

    /// <summary>
    /// Existing services get an empty CloudId, no description, sort order 0 and TurnCredit '1',
    /// stored as text like the decimal columns elsewhere.
    /// </summary>
    private static async Task EnsureCatalogSchemaAsync(SalonDbContext db)
    {
        await TryAlterAsync(db, "ALTER TABLE Services ADD COLUMN CloudId TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE Services ADD COLUMN Description TEXT");
        await TryAlterAsync(db, "ALTER TABLE Services ADD COLUMN SortOrder INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE Services ADD COLUMN TurnCredit TEXT NOT NULL DEFAULT '1'");
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS ServiceCategories (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CloudId TEXT NOT NULL DEFAULT '',
                Name TEXT NOT NULL,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsActive INTEGER NOT NULL DEFAULT 1
            );
            """);
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS ServiceUpsells (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CloudId TEXT NOT NULL DEFAULT '',
                Name TEXT NOT NULL,
                Description TEXT,
                Price TEXT NOT NULL DEFAULT '0',
                ExtraMinutes INTEGER NOT NULL DEFAULT 0,
                Category TEXT NOT NULL DEFAULT 'General',
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsActive INTEGER NOT NULL DEFAULT 1
            );
            """);
        // This ALTER must stay after the CREATE. On a new database the table is created without
        // ServiceId and then gains it here, so old and new tables end up with the same columns.
        // Existing upsells get ServiceId 0.
        await TryAlterAsync(db, "ALTER TABLE ServiceUpsells ADD COLUMN ServiceId INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// The index statements are not wrapped in TryAlterAsync. CREATE INDEX IF NOT EXISTS is itself
    /// a no-op when the index exists, but any other failure stops the launch.
    /// </summary>
    private static async Task EnsureShiftCloseSchemaAsync(SalonDbContext db)
    {
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN AutoShiftCloseEnabled INTEGER NOT NULL DEFAULT 0");
        // The grace period defaults to 15 minutes for existing settings rows.
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN AutoShiftCloseGraceMinutes INTEGER NOT NULL DEFAULT 15");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN AutoShiftCloseAllowOverride INTEGER NOT NULL DEFAULT 1");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN ShiftAbandonFollowUpEnabled INTEGER NOT NULL DEFAULT 1");
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS ShiftAbandonAlerts (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL,
                BusinessDate TEXT NOT NULL,
                Kind TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT NOT NULL
            )
            """);
        // The index is non-unique, so several alerts may exist for the same employee, date and
        // kind.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS IX_ShiftAbandonAlerts_Employee_Date_Kind
            ON ShiftAbandonAlerts (EmployeeId, BusinessDate, Kind)
            """);
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN BusinessHoursJson TEXT");
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS ShiftAutoCloses (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL,
                EmployeeName TEXT NOT NULL DEFAULT '',
                BusinessDate TEXT NOT NULL,
                AutoCloseTime TEXT NOT NULL,
                ActualLogoutTime TEXT,
                ClockOutSource TEXT NOT NULL DEFAULT 'AUTO_CLOSE',
                Status TEXT NOT NULL DEFAULT 'TEMPORARY',
                Reason TEXT NOT NULL DEFAULT 'Business Closing Time',
                OvertimeMinutes INTEGER NOT NULL DEFAULT 0,
                AutoCloseUsed INTEGER NOT NULL DEFAULT 1,
                DailyStatusId INTEGER,
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            )
            """);
        // Unique on employee and business date: at most one auto-close row per employee per day,
        // and a second insert for the same pair fails.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE UNIQUE INDEX IF NOT EXISTS IX_ShiftAutoCloses_EmployeeId_BusinessDate
            ON ShiftAutoCloses (EmployeeId, BusinessDate)
            """);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS StaffShiftNotices (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL,
                MessageKey TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT NOT NULL,
                IsRead INTEGER NOT NULL DEFAULT 0
            )
            """);
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS IX_StaffShiftNotices_EmployeeId_IsRead
            ON StaffShiftNotices (EmployeeId, IsRead)
            """);
    }

    /// <summary>
    /// The settings columns here are added one by one with no probe. Each statement reruns on every
    /// launch and fails silently once its column is present.
    /// </summary>
    private static async Task EnsurePayrollLaborSchemaAsync(SalonDbContext db)
    {
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN AllowClockInOnClosedDay INTEGER NOT NULL DEFAULT 1");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN TimeClockKioskEnabled INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN MobileClockSecurityJson TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN LateTechClientAlertEnabled INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN LateTechClientAlertMinutes INTEGER NOT NULL DEFAULT 15");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN GiftCertificatePrintEnabled INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN GiftCertificatePrinterName TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN GiftReceiptPrintEnabled INTEGER NOT NULL DEFAULT 1");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN ReceiptPrinterName TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN MobileCheckoutPrintEnabled INTEGER NOT NULL DEFAULT 1");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN OvertimeWorkingClearEnabled INTEGER NOT NULL DEFAULT 1");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN OvertimeWorkingClearMultiplier REAL NOT NULL DEFAULT 2");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN HalfTurnPairingEnabled INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN HalfTurnForfeitOnFull INTEGER NOT NULL DEFAULT 1");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN HalfTurnRoundUpOnePointFive INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN KioskLockEnabled INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE EmployeeDailyStatuses ADD COLUMN PendingHalfTurn TEXT NOT NULL DEFAULT '0'");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN GiftCertificateOrientation TEXT NOT NULL DEFAULT 'Portrait'");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN GiftCertificateStyle TEXT NOT NULL DEFAULT 'Classic'");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN GiftCertificateCustomText TEXT");
        // These UPDATEs also go through TryAlterAsync, so they run on every launch and any error
        // is discarded. Each must follow the ALTER that adds its column. Only NULLs are set; rows
        // already holding a value are untouched.
        await TryAlterAsync(db, "UPDATE SalonSettings SET GiftCertificateOrientation = 'Portrait' WHERE GiftCertificateOrientation IS NULL");
        await TryAlterAsync(db, "UPDATE SalonSettings SET GiftCertificateStyle = 'Classic' WHERE GiftCertificateStyle IS NULL");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN GiftCertificateShowPolicy INTEGER NOT NULL DEFAULT 1");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN GiftCertificatePolicyKind TEXT NOT NULL DEFAULT 'Standard'");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN GiftCertificatePolicyText TEXT");
        await TryAlterAsync(db, "UPDATE SalonSettings SET GiftCertificatePolicyKind = 'Standard' WHERE GiftCertificatePolicyKind IS NULL");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN PayrollApiEnabled INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN PayrollApiPort INTEGER NOT NULL DEFAULT 5088");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN PayrollApiKey TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN CloudPayrollSyncEnabled INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN CloudPayrollPushSchedule TEXT NOT NULL DEFAULT 'DayClose'");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN CloudPayrollPeriodMode TEXT NOT NULL DEFAULT 'Weekly'");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN CloudPayrollNightlyTime TEXT NOT NULL DEFAULT '21:30'");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN CloudPayrollStoreId TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN CloudPayrollUsername TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN CloudPayrollPhone TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN CloudPayrollPasscode TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN CloudPayrollLastPushUtc TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN CloudPayrollLastPushStatus TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN KioskLanUrl TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN KioskLanPin TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN CloudSalonId TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN OvertimeSettingsJson TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN HolidayJson TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN PromotionJson TEXT");

        // With only the non-unique index below, several time entries may exist per employee and
        // business date. LocationId defaults to 'local' and the hour totals to '0'.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS PayrollTimeEntries (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL,
                TechnicianId INTEGER,
                LocationId TEXT NOT NULL DEFAULT 'local',
                BusinessDate TEXT NOT NULL,
                ClockIn TEXT NOT NULL,
                ClockOut TEXT,
                BreakMinutes INTEGER NOT NULL DEFAULT 0,
                BreakStartedAt TEXT,
                ShiftKind TEXT NOT NULL DEFAULT 'SHIFT',
                ClockOutSource TEXT NOT NULL DEFAULT 'MANUAL',
                AutoClosed INTEGER NOT NULL DEFAULT 0,
                ManualOverride INTEGER NOT NULL DEFAULT 0,
                RawHours TEXT NOT NULL DEFAULT '0',
                RegularHours TEXT NOT NULL DEFAULT '0',
                OvertimeHours TEXT NOT NULL DEFAULT '0',
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            )
            """);
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS IX_PayrollTimeEntries_EmployeeId_BusinessDate
            ON PayrollTimeEntries (EmployeeId, BusinessDate)
            """);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS PayrollLaborRecords (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL,
                TechnicianId INTEGER,
                LocationId TEXT NOT NULL DEFAULT 'local',
                BusinessDate TEXT NOT NULL,
                ClockIn TEXT,
                ClockOut TEXT,
                ShiftDuration TEXT NOT NULL DEFAULT '0',
                RegularHours TEXT NOT NULL DEFAULT '0',
                OvertimeHours TEXT NOT NULL DEFAULT '0',
                DoubleTimeHours TEXT NOT NULL DEFAULT '0',
                WeeklyHours TEXT NOT NULL DEFAULT '0',
                BreakMinutes INTEGER NOT NULL DEFAULT 0,
                ShiftCount INTEGER NOT NULL DEFAULT 0,
                AutoClosedFlag INTEGER NOT NULL DEFAULT 0,
                ManualOverrideFlag INTEGER NOT NULL DEFAULT 0,
                DayType TEXT NOT NULL DEFAULT 'OPEN',
                ClockOutSource TEXT NOT NULL DEFAULT 'MANUAL',
                AutoCloseTime TEXT,
                ActualLogoutTime TEXT,
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            )
            """);
        // Unlike time entries, labor records are unique per employee and business date, so a
        // second insert for the same day fails.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE UNIQUE INDEX IF NOT EXISTS IX_PayrollLaborRecords_EmployeeId_BusinessDate
            ON PayrollLaborRecords (EmployeeId, BusinessDate)
            """);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS PayrollAdjustments (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL,
                BusinessDate TEXT NOT NULL,
                Amount TEXT NOT NULL DEFAULT '0',
                Reason TEXT NOT NULL DEFAULT '',
                CreatedBy TEXT NOT NULL DEFAULT 'system',
                CreatedAt TEXT NOT NULL
            )
            """);
        // Audit rows name the changed entity by type and id with no foreign key, so they stay
        // after the entity is removed.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS PayrollChangeAudits (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EntityType TEXT NOT NULL DEFAULT '',
                EntityId INTEGER NOT NULL,
                EmployeeId INTEGER,
                Field TEXT NOT NULL DEFAULT '',
                OriginalValue TEXT,
                NewValue TEXT,
                ModifiedBy TEXT NOT NULL DEFAULT 'system',
                ModifiedDate TEXT NOT NULL,
                Reason TEXT NOT NULL DEFAULT ''
            )
            """);
    }

    /// <summary>
    /// The unique index on Phone allows one profile per phone number. Because Phone defaults to an
    /// empty string, only one profile may have no phone.
    /// </summary>
    private static async Task EnsureClientDirectorySchemaAsync(SalonDbContext db)
    {
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS SalonClientProfiles (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Phone TEXT NOT NULL DEFAULT '',
                Name TEXT NOT NULL DEFAULT '',
                BirthdayMonth INTEGER,
                BirthdayDay INTEGER,
                VisitCount INTEGER NOT NULL DEFAULT 0,
                FirstVisitUtc TEXT,
                LastVisitUtc TEXT,
                LastTechnician TEXT NOT NULL DEFAULT '',
                LastServices TEXT NOT NULL DEFAULT '',
                FavoriteService TEXT NOT NULL DEFAULT '',
                FavoriteTechnician TEXT NOT NULL DEFAULT '',
                SmsOptIn INTEGER NOT NULL DEFAULT 1,
                PulledUtc TEXT NOT NULL
            )
            """);
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE UNIQUE INDEX IF NOT EXISTS UX_SalonClientProfiles_Phone
            ON SalonClientProfiles (Phone)
            """);
        // Habits have no index or uniqueness, so repeated Kind and Name pairs can coexist.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS SalonClientHabits (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Kind TEXT NOT NULL DEFAULT '',
                Name TEXT NOT NULL DEFAULT '',
                Count INTEGER NOT NULL DEFAULT 0
            )
            """);
    }

    /// <summary>
    /// Adds appointment columns with defaults (source 'LOCAL', 60 minutes, party of 1, no deposit)
    /// and links turns to appointments through a nullable AppointmentId.
    /// </summary>
    private static async Task EnsureAppointmentSchemaAsync(SalonDbContext db)
    {
        await TryAlterAsync(db, "ALTER TABLE Appointments ADD COLUMN Source TEXT NOT NULL DEFAULT 'LOCAL'");
        await TryAlterAsync(db, "ALTER TABLE Appointments ADD COLUMN ExternalId TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE Appointments ADD COLUMN DurationMinutes INTEGER NOT NULL DEFAULT 60");
        await TryAlterAsync(db, "ALTER TABLE Appointments ADD COLUMN ReminderSpokenAt TEXT");
        await TryAlterAsync(db, "ALTER TABLE Appointments ADD COLUMN LateTechAlertSentAt TEXT");
        await TryAlterAsync(db, "ALTER TABLE Appointments ADD COLUMN ChangeLog TEXT");
        await TryAlterAsync(db, "ALTER TABLE Appointments ADD COLUMN PartySize INTEGER NOT NULL DEFAULT 1");
        await TryAlterAsync(db, "ALTER TABLE Appointments ADD COLUMN DepositPaid REAL NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE Turns ADD COLUMN AppointmentId INTEGER");
        // Not wrapped in TryAlterAsync. It needs Turns.AppointmentId, which the ALTER just above
        // adds or which already exists, and any error here stops the launch.
        await db.Database.ExecuteSqlRawAsync(
            "CREATE INDEX IF NOT EXISTS IX_Turns_AppointmentId ON Turns (AppointmentId)");

        // Each line ties a service to an appointment with its own sort order and a 30-minute
        // default duration. The index below covers lookups by AppointmentId.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS AppointmentLines (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                AppointmentId INTEGER NOT NULL,
                ServiceId INTEGER NOT NULL,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                DurationMinutes INTEGER NOT NULL DEFAULT 30
            )
            """);
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS IX_AppointmentLines_AppointmentId
            ON AppointmentLines (AppointmentId)
            """);
    }

    /// <summary>
    /// Adds purchaser, recipient, payment and batch columns to gift cards and their transactions.
    /// Existing rows get empty strings and 'LOCAL' as source; existing transactions also get
    /// 'REDEEM' as kind and a balance of '0'.
    /// </summary>
    private static async Task EnsureGiftCardSchemaAsync(SalonDbContext db)
    {
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN PurchaserName TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN PurchaserPhone TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN RecipientName TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN RecipientPhone TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN RecipientEmail TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN Message TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN PaymentMethod TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN SoldByEmployeeId INTEGER");
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN Source TEXT NOT NULL DEFAULT 'LOCAL'");
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN ExternalId TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN BatchId INTEGER");
        await TryAlterAsync(db, "ALTER TABLE GiftCards ADD COLUMN SoldAt TEXT");

        await TryAlterAsync(db, "ALTER TABLE GiftCardTransactions ADD COLUMN Kind TEXT NOT NULL DEFAULT 'REDEEM'");
        await TryAlterAsync(db, "ALTER TABLE GiftCardTransactions ADD COLUMN PaymentMethod TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCardTransactions ADD COLUMN Source TEXT NOT NULL DEFAULT 'LOCAL'");
        await TryAlterAsync(db, "ALTER TABLE GiftCardTransactions ADD COLUMN Note TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCardTransactions ADD COLUMN BalanceAfter TEXT NOT NULL DEFAULT '0'");
        await TryAlterAsync(db, "ALTER TABLE GiftCardTransactions ADD COLUMN ExternalRef TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCardTransactions ADD COLUMN RedeemId TEXT NOT NULL DEFAULT ''");
        await TryAlterAsync(db, "ALTER TABLE GiftCardTransactions ADD COLUMN BatchId INTEGER");

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS GiftCardDayBatches (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                BusinessDate TEXT NOT NULL,
                SoldCount INTEGER NOT NULL DEFAULT 0,
                SoldAmount TEXT NOT NULL DEFAULT '0',
                BonusAmount TEXT NOT NULL DEFAULT '0',
                RedeemCount INTEGER NOT NULL DEFAULT 0,
                RedeemAmount TEXT NOT NULL DEFAULT '0',
                ClosedAt TEXT NOT NULL,
                ClosedBy TEXT NOT NULL DEFAULT '',
                Note TEXT NOT NULL DEFAULT ''
            )
            """);
        // Unique on BusinessDate: one closed batch per business date, so inserting a second batch
        // for the same date fails.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE UNIQUE INDEX IF NOT EXISTS IX_GiftCardDayBatches_BusinessDate
            ON GiftCardDayBatches (BusinessDate)
            """);

        // Id is a plain INTEGER PRIMARY KEY without AUTOINCREMENT. LastRevisionUtc is nullable, so
        // a cursor row may exist before any revision has been recorded.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS GiftCardSyncCursors (
                Id INTEGER PRIMARY KEY NOT NULL,
                LastRevisionUtc TEXT,
                UpdatedAt TEXT NOT NULL
            )
            """);
    }

    /// <summary>
    /// Adds settings for automatic start, scheduled shutdown and wake, with text time-of-day
    /// defaults such as '21:00' and '08:45'. Existing rows start with the schedules disabled.
    /// </summary>
    private static async Task EnsurePcPowerSchemaAsync(SalonDbContext db)
    {
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN AutoStartWithWindows INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN ScheduledShutdownEnabled INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN ScheduledShutdownTime TEXT NOT NULL DEFAULT '21:00'");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN ShutdownWarningMinutes INTEGER NOT NULL DEFAULT 5");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN ShutdownPostponeMinutes INTEGER NOT NULL DEFAULT 15");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN PowerOffMode TEXT NOT NULL DEFAULT 'Sleep'");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN ScheduledWakeEnabled INTEGER NOT NULL DEFAULT 0");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN ScheduledWakeTime TEXT NOT NULL DEFAULT '08:45'");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN SkipClosedDayPower INTEGER NOT NULL DEFAULT 1");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN WindowsPowerFallbackEnabled INTEGER NOT NULL DEFAULT 1");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN EnabledCheckoutPaymentsJson TEXT");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN WeekStartsOn TEXT NOT NULL DEFAULT 'Sunday'");
        await TryAlterAsync(db, "ALTER TABLE SalonSettings ADD COLUMN PaymentRailsJson TEXT");
    }

    /// <summary>
    /// Every exception is discarded, whatever its cause. A statement against an absent table, a
    /// syntax error or a failed UPDATE returns just like a duplicate-column ALTER. Callers that
    /// need to know whether a step applied have to probe for it, as EnsurePayrollSchemaAsync does.
    /// </summary>
    private static async Task TryAlterAsync(SalonDbContext db, string sql)
    {
        try
        {
            await db.Database.ExecuteSqlRawAsync(sql);
        }
        catch
        {
            // Existing installs already have the column.
        }
    }

    /// <summary>
    /// Runs on every launch for existing installs and fills pay fields from SalaryAmount. Worked
    /// example: a Hybrid non-owner with SalaryAmount 40 and all three pay fields at 0 gets
    /// Form1099, CommissionPercent 40 and HourlyRate 12. On the next launch HourlyRate is 12, so
    /// the tax form is no longer reassigned.
    /// </summary>
    private static async Task ApplyPayrollProfilesAsync(SalonDbContext db)
    {
        var employees = await db.Employees.ToListAsync();
        foreach (var employee in employees)
        {
            // The tax form is reset only while all three pay fields are zero, checked before
            // anything below is copied in. Once any of them is set, a tax form chosen later is
            // kept. An employee whose fields stay zero is reassigned on every launch.
            if (employee.HourlyRate == 0 && employee.MonthlySalary == 0 && employee.CommissionPercent == 0)
            {
                employee.TaxForm = employee.Role is EmployeeRole.Owner or EmployeeRole.Helper
                    ? TaxForm.W2
                    : TaxForm.Form1099;
            }

            // Example: an Hourly employee with SalaryAmount 15 and no hourly rate gets HourlyRate
            // 15.
            if (employee.HourlyRate == 0 && employee.SalaryType == SalaryType.Hourly)
                employee.HourlyRate = employee.SalaryAmount;

            if (employee.MonthlySalary == 0 && employee.SalaryType == SalaryType.Salary)
                employee.MonthlySalary = employee.SalaryAmount;

            // Only a SalaryAmount above 0 and at most 100 is copied. A value of 0 or 250 leaves
            // CommissionPercent at 0, and the check runs again on the next launch.
            if (employee.CommissionPercent == 0
                && employee.SalaryType is SalaryType.Commission or SalaryType.Hybrid)
            {
                // Historic SalaryAmount stored a % for commission-only staff.
                if (employee.SalaryAmount > 0 && employee.SalaryAmount <= 100m)
                    employee.CommissionPercent = employee.SalaryAmount;
            }

            // Hybrid staff still without an hourly rate get 12, because the Hourly-only step above
            // never copies SalaryAmount for them. A rate already set is kept.
            if (employee.SalaryType == SalaryType.Hybrid && employee.HourlyRate == 0)
                employee.HourlyRate = 12m;
        }

        // One save covers all employees; the role changes saved earlier are already in place.
        await db.SaveChangesAsync();
    }
}
