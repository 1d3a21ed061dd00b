/*
 * Service repository that adds a query for active services only.
 */
using SalonManagement.Models;

namespace SalonManagement.Repositories.Interfaces;

public interface IServiceRepository : IRepository<Service>
{
    Task<IReadOnlyList<Service>> GetActiveAsync();
}
