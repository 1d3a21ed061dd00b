/*
 * Splits a tip total across technician shares by an equal, percentage or custom rule, producing
 * revenue lines.
 */
namespace SalonManagement.Services;

public interface IRevenueAllocationService
{
    IReadOnlyList<DualRevenueLine> Allocate(IReadOnlyList<DualTechnicianShare> shares, DualTipSplitKind tipKind, decimal tipTotal);
}

public enum DualTipSplitKind { Equal, Percentage, Custom }
