/*
 * Loads and saves one salon-wide settings object, which is non-nullable on read.
 */
using SalonManagement.Models;

namespace SalonManagement.Repositories.Interfaces;

public interface ISalonSettingsRepository
{
    Task<SalonSettings> GetAsync();
    Task UpdateAsync(SalonSettings settings);
}
