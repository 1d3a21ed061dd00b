using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services.Onboarding;

/// <summary>Installs or removes demo staff and nail service menu for onboarding.</summary>
public sealed class SampleDataService
{
    public const string CloudIdPrefix = "__SAMPLE__";
    public const string EmployeeNamePrefix = "Demo · ";
    public const string SamplePermissionsJson = "{\"sample\":true}";

    private readonly SalonDbContext _db;
    private readonly IAuditService _audit;

    public SampleDataService(SalonDbContext db, IAuditService audit)
    {
        _db = db;
        _audit = audit;
    }

    public static bool IsSampleCloudId(string? cloudId)
        => !string.IsNullOrWhiteSpace(cloudId) &&
           cloudId.StartsWith(CloudIdPrefix, StringComparison.OrdinalIgnoreCase);

    public static bool IsSampleEmployee(Employee employee)
        => employee.FullName.StartsWith(EmployeeNamePrefix, StringComparison.Ordinal) ||
           (!string.IsNullOrWhiteSpace(employee.PermissionsJson) &&
            employee.PermissionsJson.Contains("\"sample\":true", StringComparison.OrdinalIgnoreCase));

    public async Task<bool> HasSampleDataAsync(CancellationToken cancellationToken = default)
    {
        if (await _db.Services.AsNoTracking()
                .AnyAsync(s => s.CloudId.StartsWith(CloudIdPrefix), cancellationToken)
                .ConfigureAwait(false))
            return true;

        if (await _db.ServiceCategories.AsNoTracking()
                .AnyAsync(c => c.CloudId.StartsWith(CloudIdPrefix), cancellationToken)
                .ConfigureAwait(false))
            return true;

        var employees = await _db.Employees.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        return employees.Any(IsSampleEmployee);
    }

    public async Task<SampleDataInstallResult> InstallAsync(CancellationToken cancellationToken = default)
    {
        bool hasRealServices = await _db.Services.AsNoTracking()
            .AnyAsync(s => s.IsActive && !s.CloudId.StartsWith(CloudIdPrefix), cancellationToken)
            .ConfigureAwait(false);
        bool hasRealCategories = await _db.ServiceCategories.AsNoTracking()
            .AnyAsync(c => c.IsActive && !c.CloudId.StartsWith(CloudIdPrefix), cancellationToken)
            .ConfigureAwait(false);
        var employeesList = await _db.Employees.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        bool hasRealEmployees = employeesList.Any(e => e.IsActive && !IsSampleEmployee(e) &&
                                                     e.Role != EmployeeRole.Owner);

        if (hasRealServices || hasRealCategories || hasRealEmployees)
            return SampleDataInstallResult.SkippedHasRealData();

        if (await HasSampleDataAsync(cancellationToken).ConfigureAwait(false))
            return SampleDataInstallResult.AlreadyInstalled();

        var categoryRows = new (string Id, string Name, int Sort)[]
        {
            ("manicure", "Manicure", 1),
            ("pedicure", "Pedicure", 2),
            ("acrylic", "Acrylic", 3),
            ("wax", "Wax", 4)
        };

        foreach (var (key, name, sort) in categoryRows)
        {
            _db.ServiceCategories.Add(new ServiceCategory
            {
                CloudId = CloudIdPrefix + "cat-" + key,
                Name = name,
                SortOrder = sort,
                IsActive = true
            });
        }

        var serviceRows = new[]
        {
            ("mani-basic", "Manicure", "Basic manicure", 25m, 30, 1m, 1),
            ("mani-gel", "Manicure", "Gel manicure", 40m, 45, 1m, 2),
            ("pedi-basic", "Pedicure", "Basic pedicure", 35m, 40, 1m, 3),
            ("pedi-spa", "Pedicure", "Spa pedicure", 50m, 55, 1.5m, 4),
            ("acry-full", "Acrylic", "Full set acrylic", 55m, 75, 2m, 5),
            ("acry-fill", "Acrylic", "Acrylic fill", 40m, 50, 1.5m, 6),
            ("wax-brow", "Wax", "Eyebrow wax", 15m, 15, 0.5m, 7),
            ("wax-lip", "Wax", "Lip wax", 12m, 10, 0.5m, 8)
        };

        foreach (var (key, category, name, price, duration, credit, sort) in serviceRows)
        {
            _db.Services.Add(new Service
            {
                CloudId = CloudIdPrefix + "svc-" + key,
                Name = name,
                Category = category,
                Description = "Sample menu item — edit or remove anytime.",
                Price = price,
                DurationMinutes = duration,
                TurnCredit = credit,
                SortOrder = sort,
                RequiredSkillLevel = 1,
                IsActive = true
            });
        }

        var employeeRows = new[]
        {
            (Name: EmployeeNamePrefix + "Maya Tech", Phone: "555-0191", Position: "Technician",
             Role: EmployeeRole.Technician, Floor: true, Pin: "1111", Skill: 2),
            (Name: EmployeeNamePrefix + "Alex Tech", Phone: "555-0192", Position: "Technician",
             Role: EmployeeRole.Technician, Floor: true, Pin: "2222", Skill: 2),
            (Name: EmployeeNamePrefix + "Rita Front", Phone: "555-0193", Position: "Receptionist",
             Role: EmployeeRole.Receptionist, Floor: false, Pin: "3001", Skill: 1)
        };

        foreach (var row in employeeRows)
        {
            _db.Employees.Add(new Employee
            {
                FullName = row.Name,
                Phone = row.Phone,
                Position = row.Position,
                Role = row.Role,
                SalaryType = SalaryType.Commission,
                CommissionPercent = row.Role == EmployeeRole.Technician ? 60m : 0m,
                HourlyRate = row.Role == EmployeeRole.Receptionist ? 18m : 0m,
                TaxForm = TaxForm.W2,
                StartDate = DateTime.Today,
                PasscodeHash = SeedData.HashPasscode(row.Pin),
                LoginQrToken = Guid.NewGuid().ToString("N"),
                FaceEnrolled = false,
                SkillLevel = row.Skill,
                IsActive = true,
                WorksOnFloor = row.Floor,
                PermissionsJson = SamplePermissionsJson,
                SmsNotifyEnabled = false
            });
        }

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var techs = await _db.Employees
            .Where(e => e.FullName.StartsWith(EmployeeNamePrefix) && e.Role == EmployeeRole.Technician)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        foreach (var tech in techs)
        {
            foreach (var category in new[] { "Manicure", "Pedicure", "Acrylic" })
            {
                _db.TechnicianServiceProfiles.Add(new TechnicianServiceProfile
                {
                    EmployeeId = tech.Id,
                    ServiceCategory = category,
                    IsPreferredCategory = true,
                    SkillLevel = tech.SkillLevel
                });
            }
        }

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _audit.LogAsync("SampleDataInstalled", "Installed sample staff (Maya/Alex/Rita) and nail service menu.").ConfigureAwait(false);

        return SampleDataInstallResult.Installed(
            "Sample data ready. Demo PINs: Maya 1111 · Alex 2222 · Rita 3001. Owner PIN unchanged.");
    }

    public async Task<SampleDataRemoveResult> RemoveAsync(CancellationToken cancellationToken = default)
    {
        if (!await HasSampleDataAsync(cancellationToken).ConfigureAwait(false))
            return SampleDataRemoveResult.None();

        var employees = await _db.Employees.ToListAsync(cancellationToken).ConfigureAwait(false);
        var sampleEmployees = employees.Where(IsSampleEmployee).ToList();
        var sampleEmployeeIds = sampleEmployees.Select(e => e.Id).ToHashSet();

        if (sampleEmployeeIds.Count > 0)
        {
            var profiles = await _db.TechnicianServiceProfiles
                .Where(p => sampleEmployeeIds.Contains(p.EmployeeId))
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            _db.TechnicianServiceProfiles.RemoveRange(profiles);

            var turns = await _db.Turns
                .Where(t => !t.IsCompleted && sampleEmployeeIds.Contains(t.EmployeeId))
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var turn in turns)
            {
                turn.IsCompleted = true;
                turn.Status = TicketStatus.Cancelled;
                turn.QueuePosition = 0;
            }

            foreach (var emp in sampleEmployees)
            {
                bool hasHistory = await _db.Turns.AnyAsync(t => t.EmployeeId == emp.Id, cancellationToken)
                    .ConfigureAwait(false);
                if (hasHistory)
                {
                    emp.IsActive = false;
                    emp.UpdatedAt = DateTime.UtcNow;
                }
                else
                {
                    _db.Employees.Remove(emp);
                }
            }
        }

        var samplesServices = await _db.Services
            .Where(s => s.CloudId.StartsWith(CloudIdPrefix))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        foreach (var svc in samplesServices)
        {
            bool hasHistory =
                await _db.Turns.AnyAsync(t => t.ServiceId == svc.Id, cancellationToken).ConfigureAwait(false) ||
                await _db.Appointments.AnyAsync(a => a.ServiceId == svc.Id, cancellationToken).ConfigureAwait(false);
            if (hasHistory)
                svc.IsActive = false;
            else
                _db.Services.Remove(svc);
        }

        var categories = await _db.ServiceCategories
            .Where(c => c.CloudId.StartsWith(CloudIdPrefix))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        _db.ServiceCategories.RemoveRange(categories);

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _audit.LogAsync("SampleDataRemoved", "Removed or deactivated sample staff and menu.").ConfigureAwait(false);

        return SampleDataRemoveResult.Removed("Sample staff and services removed.");
    }
}

public sealed class SampleDataInstallResult
{
    public bool Success { get; private init; }
    public bool Skipped { get; private init; }
    public string Message { get; private init; } = string.Empty;

    public static SampleDataInstallResult Installed(string message) => new()
    {
        Success = true,
        Message = message
    };

    public static SampleDataInstallResult AlreadyInstalled() => new()
    {
        Skipped = true,
        Message = "Sample data is already installed."
    };

    public static SampleDataInstallResult SkippedHasRealData() => new()
    {
        Skipped = true,
        Message = "Skipped sample data — this salon already has staff or services."
    };
}

public sealed class SampleDataRemoveResult
{
    public bool Changed { get; private init; }
    public string Message { get; private init; } = string.Empty;

    public static SampleDataRemoveResult None() => new()
    {
        Message = "No sample data to remove."
    };

    public static SampleDataRemoveResult Removed(string message) => new()
    {
        Changed = true,
        Message = message
    };
}
