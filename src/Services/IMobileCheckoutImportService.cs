/*
 * Imports pending mobile checkouts in one cancellable asynchronous call that returns an integer
 * count.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Checkout;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public interface IMobileCheckoutImportService
{
    Task<int> ImportPendingAsync(CancellationToken cancellationToken = default);
}
