/*
 * Start and Stop lifecycle, plus EvaluateAsync for a single cancellable evaluation of abandoned
 * shifts.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public interface IShiftAbandonFollowUpService
{
    void Start();
    void Stop();
    Task EvaluateAsync(CancellationToken cancellationToken = default);
}
