using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services
{
    public partial class EmployeeDayService : IEmployeeDayService
    {
        // ===================================================================
        // PAYROLL — employee clock sessions over a date range.
        // ===================================================================
        private async Task<PayrollResult> GetPayrollCoreAsync(DateTime fromDate, DateTime toDate)
        {
            // Both bounds are truncated to midnight, so the range covers whole days; toDate's day
            // is included by making the upper bound exclusive at the next midnight.
            var from = fromDate.Date;
            var toExclusive = toDate.Date.AddDays(1);
            // If toDate falls before fromDate, the range falls back to the single day of fromDate
            // instead of returning nothing.
            if (toExclusive <= from) toExclusive = from.AddDays(1);

            // Only days with a login are read; a status row without a LoginTime never reaches
            // payroll, which is what makes the null-forgiving read of LoginTime below hold.
            var statuses = await _db.EmployeeDailyStatuses
                .AsNoTracking()
                .Include(s => s.Employee)
                .Where(s => s.Date >= from && s.Date < toExclusive && s.LoginTime != null)
                .OrderBy(s => s.Employee.FullName)
                .ThenBy(s => s.Date)
                .ToListAsync();

            // One query for every auto-close stamp in the range.
            var autoCloses = await _db.ShiftAutoCloses
                .AsNoTracking()
                .Where(c => c.BusinessDate >= from && c.BusinessDate < toExclusive)
                .ToListAsync();

            var rows = statuses.Select(s =>
            {
                var login = s.LoginTime!.Value;
                var close = ShiftCloseReport.Find(autoCloses, s.EmployeeId, s.Date);
                // An open shift ends at its auto-close stamp when it has one, else now.
                var end = s.LogoutTime ?? close?.AutoCloseTime ?? DateTime.Now;
                var hours = (decimal)(end - login).TotalHours;
                // A shift end earlier than login would give negative pay; clamping to zero keeps
                // the totals from being pulled down.
                if (hours < 0) hours = 0;
                var pay = hours * s.Employee.HourlyRate;
                var status = s.LogoutTime != null ? "Completed" : "In Progress";

                return new PayrollRow
                {
                    FullName = s.Employee.FullName,
                    Role = s.Employee.Role.ToString(),
                    DateText = s.Date.ToString("ddd M/d"),
                    InText = login.ToString("t"),
                    OutText = s.LogoutTime?.ToString("t") ?? "—",
                    HoursText = hours.ToString("0.00"),
                    Hours = hours,
                    PayType = s.Employee.SalaryType.ToString(),
                    Pay = pay,
                    PayText = pay.ToString("C"),
                    StatusText = ShiftCloseReport.Annotate(status, close, _loc)
                };
            }).ToList();

            // Totals are summed over the built rows, so they always match what the report shows.
            return new PayrollResult
            {
                Rows = rows,
                TotalHours = rows.Sum(r => r.Hours),
                TotalPay = rows.Sum(r => r.Pay)
            };
        }

        // ===================================================================
        // DAY TICKETS — tickets an employee's tablet recorded.
        // ===================================================================

        /// <summary>
        /// Imports a ticket that was recorded on an employee's tablet.
        /// If the main salon already has a Turn with that ticket number, it is
        /// returned unchanged. A completed ticket is returned as a row without
        /// being stored; any other status creates a Turn under the employee.
        /// </summary>
        public async Task<DayTicketRow> ImportCloudTicketAsync(SalonManagement.Services.Interfaces.CloudTicketDto cloud, Employee employee)
        {
            // A ticket number already stored as a Turn is returned as it stands, so repeated
            // pushes of one ticket never create duplicates.
            var existing = await FindTurnAsync(cloud.TicketId);
            if (existing != null)
                return MapRow(existing, employee.Id);

            // A completed ticket only becomes a row; any other status is stored
            // as a Turn below with the tablet's status.
            var status = MapCloudStatus(cloud.Status);

            // The name falls back to the phone, then to "Guest".
            var customerName = FirstNonEmpty(cloud.ClientName, cloud.ClientPhone, "Guest");
            var serviceName = cloud.Services.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Name))?.Name;

            var services = (await _services.GetActiveAsync()).ToList();
            // When no active service matches the tablet's first named service, the first active
            // service is linked so the Turn still has a ServiceId.
            var linked = services.FirstOrDefault(s => s.Name == serviceName) ?? services.FirstOrDefault();
            if (linked == null)
                throw new InvalidOperationException("No local services are configured.");

            // Amount order: ticket total, then the sum of its service prices, then the linked
            // service's local price if both are zero or less.
            var amount = cloud.TotalPrice > 0 ? cloud.TotalPrice : cloud.Services.Sum(s => s.Price);
            if (amount <= 0) amount = linked.Price;

            // Completed tickets are returned with TurnId 0 and are not written to the database.
            if (status == TicketStatus.Completed)
            {
                // The tablet's technician name is used when the push carries one;
                // otherwise the employee whose tablet this is.
                return new DayTicketRow
                {
                    TurnId = 0,
                    TicketNumber = cloud.TicketId,
                    CustomerName = customerName,
                    ServiceName = serviceName ?? linked.Name,
                    Amount = amount,
                    Status = TicketStatus.Completed,
                    StatusText = "Completed",
                    CheckInText = cloud.Timestamp.ToLocalTime().ToString("t"),
                    CheckOutText = "—",
                    TechnicianName = cloud.TechnicianName ?? employee.FullName,
                    Category = linked.Category,
                    StartEndText = cloud.Timestamp.ToLocalTime().ToString("t"),
                    ServiceId = linked.Id,
                    ServicesText = string.Join(", ", cloud.Services.Select(s => s.Name).Where(n => !string.IsNullOrWhiteSpace(n))),
                    TechnicianIdText = employee.Id.ToString(),
                    DateText = cloud.Timestamp.ToLocalTime().ToString("ddd M/d"),
                    ActivityTime = cloud.Timestamp.ToLocalTime()
                };
            }

            // Every imported open ticket enters the queue at position 1 as a walk-in.
            var created = new Turn
            {
                EmployeeId = employee.Id,
                CustomerName = customerName,
                ServiceId = linked.Id,
                Price = amount,
                TurnType = TurnType.WalkIn,
                // Tablet pushes stamp `timestamp` in UTC; store this Turn in local
                // time so it lines up with every other Turn and with payroll.
                Timestamp = cloud.Timestamp.Kind == DateTimeKind.Utc
                    ? cloud.Timestamp.ToLocalTime()
                    : cloud.Timestamp,
                IsCompleted = false,
                QueuePosition = 1,
                TicketNumber = cloud.TicketId,
                Status = status,
                TurnCredit = TurnCredits.FromService(linked),
                // The client checked in on the tablet at the cloud `timestamp`,
                // same stamp as the Turn above, so the sale timer can run.
                CheckInTime = status == TicketStatus.CheckedIn
                    ? (cloud.Timestamp.Kind == DateTimeKind.Utc
                        ? cloud.Timestamp.ToLocalTime()
                        : cloud.Timestamp)
                    : null
            };
            _db.Turns.Add(created);
            // Saving first assigns created.Id, which the reload below depends on.
            await _db.SaveChangesAsync();
            // This call is not awaited, so the row is built without waiting for the notification.
            NotifyTurnPositionAsync(employee.Id, created.CustomerName);

            // The Turn is read back with its service, employee and tips so MapRow sees the
            // navigations filled in.
            var row = MapRow(await _db.Turns.Include(t => t.Service).Include(t => t.Employee).Include(t => t.Tips)
                .FirstAsync(t => t.Id == created.Id), employee.Id);
            // With no tablet services listed, the linked service's name is shown instead.
            row.ServicesText = cloud.Services.Count > 0
                ? string.Join(", ", cloud.Services.Select(s => s.Name).Where(n => !string.IsNullOrWhiteSpace(n)))
                : row.ServiceName;
            return row;
        }
    }
}
