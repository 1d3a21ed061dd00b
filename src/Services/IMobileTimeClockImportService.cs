/*
 * Imports pending mobile time-clock entries in one cancellable asynchronous call that returns an
 * integer.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services;

namespace SalonManagement.Services;

public interface IMobileTimeClockImportService
{
    Task<int> ImportPendingAsync(CancellationToken cancellationToken = default);
}
