/*
 * Clears overdue overtime working state in one cancellable call that returns an integer.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;

namespace SalonManagement.Services;

public interface IOvertimeWorkingClearService
{
    Task<int> AutoClearOverdueAsync(CancellationToken cancellationToken = default);
}
