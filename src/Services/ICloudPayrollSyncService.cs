using System.Net.Http;
using System.Text.Json;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.PayrollApi;

namespace SalonManagement.Services;

/// <summary>
/// Pushes the salon's payroll export to the cloud.
/// </summary>
public interface ICloudPayrollSyncService
{
    void Start();
    void Stop();
    /// <summary>
    /// Reports the outcome as a flag plus a message for display. The token is optional.
    /// </summary>
    Task<(bool ok, string message)> PushNowAsync(CancellationToken cancellationToken = default);
}
