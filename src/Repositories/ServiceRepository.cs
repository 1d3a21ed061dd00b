/*
 * Adds a read of active services only, without tracking and ordered by SortOrder, then Category,
 * then Name, through the same gate as the base repository.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
namespace SalonManagement.Repositories;
public class ServiceRepository : Repository<Service>, IServiceRepository
{
    public ServiceRepository(SalonDbContext context, SalonDbGate gate) : base(context, gate) { }
    public Task<IReadOnlyList<Service>> GetActiveAsync() =>
        RunAsync(async () => (IReadOnlyList<Service>)await DbSet.AsNoTracking().Where(s => s.IsActive).OrderBy(s => s.SortOrder).ThenBy(s => s.Category).ThenBy(s => s.Name).ToListAsync().ConfigureAwait(false));
}
