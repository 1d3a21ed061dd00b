/*
 * Entity Framework Core context for the salon database. Each DbSet property hands out the
 * context's set for one entity type, and OnModelCreating adds what conventions alone would not
 * give: foreign keys and delete rules for turns, turn history and technician profiles, two
 * optional employee columns, a key that is never generated, and unique indexes. Entity types not
 * named in OnModelCreating take their tables, keys and links purely from EF Core conventions.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;

namespace SalonManagement.Data;

/// <summary>
/// The salon database. Tables that SeedData also creates by SQL for upgraded installs are mapped
/// here with the same names, keys, unique indexes and delete rules, so a new file matches.
/// </summary>
public class SalonDbContext : DbContext
{
    /// <summary>
    /// The database provider and connection come only from the options passed in, because
    /// OnConfiguring is not overridden here.
    /// </summary>
    public SalonDbContext(DbContextOptions<SalonDbContext> options) : base(options) { }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every read instead of holding a field, and EF Core
    /// gives back the same set for a type within one context.
    /// </summary>
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<EmployeeDailyStatus> EmployeeDailyStatuses => Set<EmployeeDailyStatus>();
    public DbSet<Turn> Turns => Set<Turn>();
    public DbSet<TurnHistory> TurnHistories => Set<TurnHistory>();
    public DbSet<Tip> Tips => Set<Tip>();
    public DbSet<Service> Services => Set<Service>();
    public DbSet<ServiceCategory> ServiceCategories => Set<ServiceCategory>();
    public DbSet<ServiceUpsell> ServiceUpsells => Set<ServiceUpsell>();
    public DbSet<TechnicianServiceProfile> TechnicianServiceProfiles => Set<TechnicianServiceProfile>();
    public DbSet<SalonSettings> SalonSettings => Set<SalonSettings>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<Appointment> Appointments => Set<Appointment>();
    public DbSet<AppointmentLine> AppointmentLines => Set<AppointmentLine>();
    public DbSet<GiftCard> GiftCards => Set<GiftCard>();
    public DbSet<GiftCardTransaction> GiftCardTransactions => Set<GiftCardTransaction>();
    public DbSet<GiftCardDayBatch> GiftCardDayBatches => Set<GiftCardDayBatch>();
    public DbSet<GiftCardSyncCursor> GiftCardSyncCursors => Set<GiftCardSyncCursor>();
    public DbSet<ShiftAutoClose> ShiftAutoCloses => Set<ShiftAutoClose>();
    public DbSet<StaffShiftNotice> StaffShiftNotices => Set<StaffShiftNotice>();
    public DbSet<ShiftAbandonAlert> ShiftAbandonAlerts => Set<ShiftAbandonAlert>();
    public DbSet<PayrollPayment> PayrollPayments => Set<PayrollPayment>();
    public DbSet<PayrollAdjustment> PayrollAdjustments => Set<PayrollAdjustment>();
    public DbSet<PayrollTimeEntry> PayrollTimeEntries => Set<PayrollTimeEntry>();
    public DbSet<PayrollLaborRecord> PayrollLaborRecords => Set<PayrollLaborRecord>();
    public DbSet<PayrollChangeAudit> PayrollChangeAudits => Set<PayrollChangeAudit>();
    public DbSet<SalonClientProfile> SalonClientProfiles => Set<SalonClientProfile>();
    public DbSet<SalonClientHabit> SalonClientHabits => Set<SalonClientHabit>();
    public DbSet<LinkedTechnicianTicket> LinkedTechnicianTickets => Set<LinkedTechnicianTicket>();
    public DbSet<TechnicianRevenueAllocation> TechnicianRevenueAllocations => Set<TechnicianRevenueAllocation>();
    public DbSet<TechnicianTipAllocation> TechnicianTipAllocations => Set<TechnicianTipAllocation>();
    public DbSet<DualTicketAudit> DualTicketAudits => Set<DualTicketAudit>();
    public DbSet<CheckoutTransaction> CheckoutTransactions => Set<CheckoutTransaction>();
    public DbSet<CheckoutPayment> CheckoutPayments => Set<CheckoutPayment>();
    public DbSet<CheckoutPaymentDetail> CheckoutPaymentDetails => Set<CheckoutPaymentDetail>();
    /// <summary>
    /// By convention the table takes this property's name, so TipAllocationRecord rows live in a
    /// table named TipAllocations.
    /// </summary>
    public DbSet<TipAllocationRecord> TipAllocations => Set<TipAllocationRecord>();
    public DbSet<RefundTransaction> RefundTransactions => Set<RefundTransaction>();
    public DbSet<ReceiptRecord> ReceiptRecords => Set<ReceiptRecord>();
    public DbSet<CustomerSignature> CustomerSignatures => Set<CustomerSignature>();
    public DbSet<AnalyticsEvent> AnalyticsEvents => Set<AnalyticsEvent>();
    public DbSet<CheckoutCommission> CheckoutCommissions => Set<CheckoutCommission>();
    public DbSet<CheckoutLoyaltyAccount> CheckoutLoyaltyAccounts => Set<CheckoutLoyaltyAccount>();
    public DbSet<CheckoutMembership> CheckoutMemberships => Set<CheckoutMembership>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // A turn names two employees; each navigation needs its own foreign key.
        b.Entity<Turn>().HasOne(t => t.Employee).WithMany(e => e.Turns).HasForeignKey(t => t.EmployeeId);
        // WithMany() without a lambda gives the partner link no inverse collection, so
        // Employee.Turns holds only turns where the employee is the main one.
        b.Entity<Turn>().HasOne(t => t.PartnerEmployee).WithMany().HasForeignKey(t => t.PartnerEmployeeId);
        // The index is not unique, so several turns may share one appointment; it only speeds
        // lookups by AppointmentId.
        b.Entity<Turn>().HasIndex(t => t.AppointmentId);

        // Restrict makes deleting an employee or service fail while any history row still points
        // at it, so past turns are kept.
        b.Entity<TurnHistory>().HasOne(h => h.Technician).WithMany().HasForeignKey(h => h.TechnicianId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<TurnHistory>().HasOne(h => h.Service).WithMany().HasForeignKey(h => h.ServiceId).OnDelete(DeleteBehavior.Restrict);
        // History reaches its turn only by TurnId. Deleting the turn clears TurnId instead of
        // deleting the history row, and that needs TurnId to be nullable.
        b.Entity<TurnHistory>().HasOne<Turn>().WithMany().HasForeignKey(h => h.TurnId).OnDelete(DeleteBehavior.SetNull);
        // My profile stores a blank phone or address as null.
        b.Entity<Employee>().Property(e => e.Phone).IsRequired(false);
        b.Entity<Employee>().Property(e => e.Address).IsRequired(false);
        // Neither side has a navigation, so a profile reaches its employee only through
        // EmployeeId, and EF Core's default delete rule for that key applies.
        b.Entity<TechnicianServiceProfile>().HasOne<Employee>().WithMany().HasForeignKey(p => p.EmployeeId);

        // SeedData inserts the one cursor row with Id 1 itself.
        b.Entity<GiftCardSyncCursor>().Property(c => c.Id).ValueGeneratedNever();

        // A second account with an existing key fails on save. SQLite's default binary comparison
        // treats keys that differ only in case as different, so "ab" and "AB" could both be
        // stored.
        b.Entity<CheckoutLoyaltyAccount>().HasIndex(a => a.CustomerKey).IsUnique();
        // This allows at most one row per employee per business date. Dates are compared as
        // stored, so two values on the same day with different times both pass.
        b.Entity<ShiftAutoClose>().HasIndex(s => new { s.EmployeeId, s.BusinessDate }).IsUnique();
        b.Entity<PayrollLaborRecord>().HasIndex(r => new { r.EmployeeId, r.BusinessDate }).IsUnique();
        // Only one batch is allowed per stored business date; a second one for that date fails on
        // save.
        b.Entity<GiftCardDayBatch>().HasIndex(g => g.BusinessDate).IsUnique();
        // A blank Phone is the empty string, so only one profile can have no phone. The set
        // database name replaces EF Core's generated IX_ name.
        b.Entity<SalonClientProfile>().HasIndex(p => p.Phone).IsUnique().HasDatabaseName("UX_SalonClientProfiles_Phone");
    }
}
