/*
 * Builds a payroll board for a date range from active employees' clock-in records, shift
 * auto-close records, completed turns, tips and any payments already recorded, and works out
 * hours, each pay component and gross pay per employee plus totals for the board. Both marking
 * methods rebuild the board for the same range and copy its rows into PayrollPayment records, so a
 * payment stores the figures the board showed at that moment. An employee counts as paid only when
 * a payment exists whose start and end dates exactly match the board's range. Audit entries are
 * written after the changes are saved.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public class PayrollService : IPayrollService
{
    private readonly SalonDbContext _db;
    private readonly IAuditService _audit;
    private readonly ILanguageService _loc;

    public PayrollService(SalonDbContext db, IAuditService audit, ILanguageService loc)
    {
        _db = db;
        _audit = audit;
        _loc = loc;
    }

    public async Task<PayrollBoard> GetBoardAsync(DateTime fromDate, DateTime toDate)
    {
        // Times of day are dropped, and a reversed range becomes the start day alone. The
        // exclusive end keeps timestamps from late on the last day: for 3/1 to 3/7, toExclusive is
        // 3/8, so a tip at 3/7 18:30 is counted.
        DateTime from = fromDate.Date;
        DateTime to = toDate.Date;
        if (to < from)
        {
            to = from;
        }
        DateTime toExclusive = to.AddDays(1);

        List<Employee> employees = await _db.Employees
            .AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.FullName)
            .ToListAsync();

        List<EmployeeDailyStatus> daily = await _db.EmployeeDailyStatuses
            .AsNoTracking()
            .Where(s => s.Date >= from && s.Date < toExclusive)
            .ToListAsync();
        // Grouping by employee and sorting by date makes each employee's day rows come out in date
        // order.
        Dictionary<int, List<EmployeeDailyStatus>> dailyByEmployee = daily
            .GroupBy(s => s.EmployeeId)
            .ToDictionary(g => g.Key, g => g.OrderBy(s => s.Date).ToList());

        List<ShiftAutoClose> autoCloses = await _db.ShiftAutoCloses
            .AsNoTracking()
            .Where(c => c.BusinessDate >= from && c.BusinessDate < toExclusive)
            .ToListAsync();

        // A turn counts as completed when either its status says Completed or its IsCompleted flag
        // is set.
        List<Turn> turns = await _db.Turns
            .AsNoTracking()
            .Where(t => t.Timestamp >= from && t.Timestamp < toExclusive &&
                        (t.Status == TicketStatus.Completed || t.IsCompleted))
            .ToListAsync();

        List<Tip> tips = await _db.Tips
            .AsNoTracking()
            .Where(t => t.CreatedAt >= from && t.CreatedAt < toExclusive)
            .ToListAsync();

        // Matching is exact, so a payment recorded for 3/1 to 3/14 does not mark anyone paid on a
        // 3/1 to 3/7 board.
        HashSet<int> paidIds = (await _db.PayrollPayments
                .AsNoTracking()
                .Where(p => p.PeriodStart == from && p.PeriodEnd == to)
                .ToListAsync())
            .Select(p => p.EmployeeId)
            .ToHashSet();

        // Counts both end days: 3/1 to 3/7 gives 7. The month length comes from the start date's
        // month only.
        int reportDays = Math.Max(1, (to - from).Days + 1);
        int daysInMonth = DateTime.DaysInMonth(from.Year, from.Month);
        List<PayrollEmployeeSummary> rows = new();

        foreach (Employee emp in employees)
        {
            // Employees with no records get an empty list and zero hours. Days without a login
            // time are skipped.
            List<PayrollDayRow> dayRows = (dailyByEmployee.GetValueOrDefault(emp.Id) ?? new List<EmployeeDailyStatus>())
                .Where(s => s.LoginTime.HasValue)
                .Select(s =>
                {
                    // When PayrollHours.CountsAsPayrollHours says no, the day is still listed, but
                    // with zero hours.
                    decimal h = PayrollHours.CountsAsPayrollHours(emp)
                        ? HoursWorked(s.LoginTime, s.LogoutTime, s.BreakMinutes)
                        : 0m;
                    // A missing logout means the shift is still open, and HoursWorked measures it
                    // up to the current time.
                    bool onClock = !s.LogoutTime.HasValue;
                    ShiftAutoClose? auto = ShiftCloseReport.Find(autoCloses, emp.Id, s.Date);
                    return new PayrollDayRow
                    {
                        DateText = s.Date.ToString("ddd M/d"),
                        InText = s.LoginTime?.ToString("t") ?? "—",
                        OutText = onClock ? "On clock" : s.LogoutTime!.Value.ToString("t"),
                        Hours = h,
                        HoursText = h.ToString("0.##"),
                        StatusText = ShiftCloseReport.Annotate(onClock ? "Clocked in" : "Clocked out", auto, _loc)
                    };
                })
                .ToList();

            decimal totalHours = dayRows.Sum(d => d.Hours);
            // Overtime is worked out for each day on its own: a 10-hour day gives 8 regular and 2
            // overtime hours, and a 6-hour day gives 6 regular and none.
            decimal regularHours = dayRows.Sum(d => Math.Min(d.Hours, DailyOvertimeAfter));
            decimal overtimeHours = dayRows.Sum(d => Math.Max(0, d.Hours - DailyOvertimeAfter));

            // The employee may be the main worker or the partner on a turn. On a dual ticket with
            // a partner, each of the two is credited half the price.
            decimal serviceSales = turns.Where(t => t.EmployeeId == emp.Id || t.PartnerEmployeeId == emp.Id)
                .Sum(t => t.IsDualTicket && t.PartnerEmployeeId.HasValue ? t.Price / 2m : t.Price);
            decimal empTips = tips.Where(t => t.EmployeeId == emp.Id).Sum(t => t.Amount);

            // Dedicated rate fields win when they are positive. Otherwise SalaryAmount is used if
            // it fits the pay type, and for commission only if it lies in (0, 100], so it reads as
            // a percent.
            decimal hourlyRate = emp.HourlyRate > 0 ? emp.HourlyRate :
                (emp.SalaryType is SalaryType.Hourly or SalaryType.Hybrid ? emp.SalaryAmount : 0m);
            decimal monthlySalary = emp.MonthlySalary > 0 ? emp.MonthlySalary :
                (emp.SalaryType == SalaryType.Salary ? emp.SalaryAmount : 0m);
            decimal commissionPercent = emp.CommissionPercent > 0 ? emp.CommissionPercent :
                (emp.SalaryType is SalaryType.Commission or SalaryType.Hybrid && emp.SalaryAmount > 0 && emp.SalaryAmount <= 100m ? emp.SalaryAmount : 0m);

            decimal regularPay = 0m;
            decimal overtimePay = 0m;
            decimal salaryPay = 0m;
            decimal commissionPay = 0m;
            if (emp.SalaryType is SalaryType.Hourly or SalaryType.Hybrid)
            {
                // Overtime pays 1.5 times the rate: at $20/hr, 2 overtime hours give $60.00.
                regularPay = Math.Round(regularHours * hourlyRate, 2);
                overtimePay = Math.Round(overtimeHours * hourlyRate * 1.5m, 2);
            }
            if (emp.SalaryType == SalaryType.Salary)
            {
                // Salary is prorated by days in the range: $3,000 a month over 7 days of a 30-day
                // month gives $700.00.
                salaryPay = Math.Round(monthlySalary * reportDays / daysInMonth, 2);
            }
            if (emp.SalaryType is SalaryType.Commission or SalaryType.Hybrid)
            {
                // Example: $1,000 in service sales at 40% gives $400.00.
                commissionPay = Math.Round(serviceSales * commissionPercent / 100m, 2);
            }

            // Tips add to gross for every pay type.
            decimal gross = regularPay + overtimePay + salaryPay + commissionPay + empTips;
            string payTypeText = emp.SalaryType switch
            {
                SalaryType.Hourly => $"Hourly {hourlyRate:C}/hr",
                SalaryType.Salary => $"Salary {monthlySalary:C}/mo",
                SalaryType.Commission => $"Commission {commissionPercent:0.#}%",
                SalaryType.Hybrid => $"Hybrid {hourlyRate:C}/hr + {commissionPercent:0.#}%",
                _ => emp.SalaryType.ToString()
            };

            rows.Add(new PayrollEmployeeSummary
            {
                EmployeeId = emp.Id,
                FullName = emp.FullName,
                Role = emp.Role.ToString(),
                SalaryType = emp.SalaryType,
                PayTypeText = payTypeText,
                TaxForm = emp.TaxForm,
                TaxFormText = emp.TaxForm == TaxForm.Form1099 ? "1099" : "W-2",
                Hours = totalHours,
                RegularHours = regularHours,
                OvertimeHours = overtimeHours,
                RegularPay = regularPay,
                OvertimePay = overtimePay,
                SalaryPay = salaryPay,
                CommissionPay = commissionPay,
                Tips = empTips,
                GrossPay = Math.Round(gross, 2),
                IsPaid = paidIds.Contains(emp.Id),
                PaidText = paidIds.Contains(emp.Id) ? "Paid" : "Unpaid",
                Days = dayRows
            });
        }

        return new PayrollBoard
        {
            Employees = rows,
            TotalHours = rows.Sum(r => r.Hours),
            TotalRegular = rows.Sum(r => r.RegularPay),
            TotalOvertime = rows.Sum(r => r.OvertimePay),
            TotalSalary = rows.Sum(r => r.SalaryPay),
            TotalCommission = rows.Sum(r => r.CommissionPay),
            TotalTips = rows.Sum(r => r.Tips),
            TotalGross = rows.Sum(r => r.GrossPay),
            W2Gross = rows.Where(r => r.TaxForm == TaxForm.W2).Sum(r => r.GrossPay),
            Form1099Gross = rows.Where(r => r.TaxForm == TaxForm.Form1099).Sum(r => r.GrossPay),
            PeopleCount = rows.Count,
            PaidCount = rows.Count(r => r.IsPaid)
        };
    }

    public async Task<bool> MarkPaidAsync(int employeeId, DateTime fromDate, DateTime toDate)
    {
        PayrollBoard board = await GetBoardAsync(fromDate, toDate);
        // Inactive employees are not on the board, so they and anyone already paid for this exact
        // range return false.
        PayrollEmployeeSummary? row = board.Employees.FirstOrDefault(e => e.EmployeeId == employeeId);
        if (row == null || row.IsPaid)
        {
            return false;
        }

        _db.PayrollPayments.Add(ToPayment(row, fromDate.Date, toDate.Date));
        await _db.SaveChangesAsync();
        await _audit.LogAsync("PayrollPaid", $"{row.FullName} {fromDate:d}-{toDate:d} {row.GrossPay:C}");
        return true;
    }

    public async Task<int> MarkAllUnpaidAsync(DateTime fromDate, DateTime toDate)
    {
        PayrollBoard board = await GetBoardAsync(fromDate, toDate);
        // Rows with zero gross pay are skipped. All payments are saved in one call, and the audit
        // entry is only written when at least one was added.
        List<PayrollEmployeeSummary> unpaid = board.Employees.Where(e => !e.IsPaid && e.GrossPay > 0).ToList();
        foreach (PayrollEmployeeSummary row in unpaid)
        {
            _db.PayrollPayments.Add(ToPayment(row, fromDate.Date, toDate.Date));
        }
        await _db.SaveChangesAsync();
        if (unpaid.Count > 0)
        {
            await _audit.LogAsync("PayrollPaidAll", $"{unpaid.Count} people {fromDate:d}-{toDate:d}");
        }
        return unpaid.Count;
    }

    private static PayrollPayment ToPayment(PayrollEmployeeSummary row, DateTime from, DateTime to) =>
        new()
        {
            EmployeeId = row.EmployeeId,
            PeriodStart = from,
            // The period the board looked up: a reversed range is the start day alone.
            PeriodEnd = to < from ? from : to,
            Hours = row.Hours,
            RegularPay = row.RegularPay,
            OvertimePay = row.OvertimePay,
            SalaryPay = row.SalaryPay,
            CommissionPay = row.CommissionPay,
            Tips = row.Tips,
            GrossPay = row.GrossPay,
            TaxForm = row.TaxForm,
            SalaryType = row.SalaryType,
            PaidAt = DateTime.Now
        };

    /// <summary>
    /// Break minutes come off the clocked span, and the result is rounded and never negative: login
    /// 9:00, logout 17:30 and a 30-minute break give 8.00.
    /// </summary>
    private static decimal HoursWorked(DateTime? login, DateTime? logout, int breakMinutes)
    {
        if (!login.HasValue)
        {
            return 0m;
        }
        decimal raw = (decimal)((logout ?? DateTime.Now) - login.Value).TotalHours - breakMinutes / 60m;
        return Math.Max(0m, Math.Round(raw, 2));
    }

    /// <summary>
    /// The daily number of hours after which time counts as overtime.
    /// </summary>
    private const decimal DailyOvertimeAfter = 8m;
}
