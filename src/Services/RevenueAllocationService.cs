/*
 * Splits a visit's revenue among technicians. Shares whose technician id is not positive are
 * dropped. The rest get tips from one of three split rules, then each becomes a revenue line with
 * its service and retail totals, its tip and its commission. Tips are matched to shares by
 * position, so DistributeTips returns one value per share, in share order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SalonManagement.Services
{
    public sealed class RevenueAllocationService : IRevenueAllocationService
    {
        public IReadOnlyList<DualRevenueLine> Allocate(
            IReadOnlyList<DualTechnicianShare> shares,
            DualTipSplitKind tipKind,
            decimal tipTotal)
        {
            var effective = shares.Where(s => s.TechnicianId > 0).ToList();
            if (effective.Count == 0)
                return Array.Empty<DualRevenueLine>();

            var tips = DistributeTips(effective, tipKind, tipTotal);
            // Commission is rounded half away from zero to cents, e.g. 45.25 at 10% gives 4.525,
            // which becomes 4.53.
            return effective.Select((share, index) => new DualRevenueLine
            {
                TechnicianId = share.TechnicianId,
                TechnicianName = share.TechnicianName,
                ServiceIds = share.ServiceIds,
                ServiceName = share.ServiceName,
                ServiceRevenue = share.ServiceTotal,
                RetailRevenue = share.RetailTotal,
                TipRevenue = tips[index],
                CommissionRevenue = Math.Round(
                    share.ServiceTotal * share.CommissionPercent / 100m,
                    2,
                    MidpointRounding.AwayFromZero)
            }).ToList();
        }

        private static List<decimal> DistributeTips(
            IReadOnlyList<DualTechnicianShare> shares,
            DualTipSplitKind kind,
            decimal tipTotal)
        {
            var n = shares.Count;
            var result = new List<decimal>(n);
            // A tip total of zero or less still yields one zero per share, so the positional
            // lookup in Allocate stays aligned.
            if (tipTotal <= 0 || n == 0)
            {
                result.AddRange(Enumerable.Repeat(0m, n));
                return result;
            }

            if (kind == DualTipSplitKind.Custom)
            {
                // Custom amounts are used as entered, with negatives clamped to zero, and are not
                // checked against tipTotal.
                result.AddRange(shares.Select(s => Math.Max(0m, s.TipAmount)));
                return result;
            }

            if (kind == DualTipSplitKind.Percentage)
            {
                decimal assigned = 0;
                for (var i = 0; i < n; i++)
                {
                    // The last share takes the remainder, so rounding never makes the tips sum
                    // differ from tipTotal.
                    var tip = i == n - 1
                        ? tipTotal - assigned
                        : Math.Round(tipTotal * shares[i].TipPercent / 100m, 2, MidpointRounding.AwayFromZero);
                    result.Add(tip);
                    assigned += tip;
                }

                return result;
            }

            // Any other kind splits the tip equally, e.g. 10 over 3 gives 3.33, 3.33, then 3.34
            // for the last share.
            var equalPart = Math.Round(tipTotal / n, 2, MidpointRounding.AwayFromZero);
            decimal acc = 0;
            for (var i = 0; i < n; i++)
            {
                var tip = i == n - 1 ? tipTotal - acc : equalPart;
                result.Add(tip);
                acc += tip;
            }

            return result;
        }
    }
}
