using System;

namespace SalonManagement.Models;

/// <summary>
/// Half-turn (0.5) pairing rules for the Sales "Total Turns" fairness counter.
/// </summary>
public static class HalfTurnPairing
{
    public const decimal Half = 0.5m;

    public readonly record struct ApplyResult(decimal AddToTotal, decimal NewPending);

    /// <summary>
    /// Pairs halves so two 0.5 credits bank one whole turn. Examples: pending 0.5 plus credit 0.5
    /// gives (1, 0). Pending 0 plus credit 0.5 gives (0, 0.5). Pending 0.5 plus credit 2 gives
    /// (2.5, 0), or (2, 0) when forfeitOnFull is set.
    /// </summary>
    public static ApplyResult Apply(
        decimal rawCredit,
        decimal pendingHalf,
        bool forfeitOnFull,
        bool roundOnePointFive)
    {
        decimal credit = NormalizeCredit(rawCredit);
        // Any pending value other than exactly 0.5 is treated as nothing waiting.
        decimal pending = IsHalf(pendingHalf) ? Half : 0m;

        // The round-up happens before the half check, so 1.5 is banked as 2 and never splits into
        // a half.
        if (roundOnePointFive && credit == 1.5m)
            credit = 2m;

        if (IsHalf(credit))
        {
            if (pending > 0m)
                return new ApplyResult(1m, 0m);
            return new ApplyResult(0m, Half);
        }

        if (pending <= 0m)
            return new ApplyResult(credit, 0m);

        // The waiting half is dropped, not carried forward, when a whole turn arrives. A credit
        // such as 1.7 is not whole, so it still absorbs the half.
        if (forfeitOnFull && IsWhole(credit))
            return new ApplyResult(credit, 0m);

        return new ApplyResult(credit + pending, 0m);
    }

    /// <summary>
    /// Zero and negative credits count as one full turn.
    /// </summary>
    public static decimal NormalizeCredit(decimal credit)
        => credit > 0m ? credit : 1m;

    /// <summary>Exact 0.5 only — do not collapse 0.6 into waiting-half slot.</summary>
    public static bool IsHalf(decimal value)
        => Math.Abs(value - Half) < 0.001m;

    /// <summary>
    /// Zero is not whole, and neither is 0.5. Values such as 3.0005 count as whole.
    /// </summary>
    public static bool IsWhole(decimal value)
        => value >= 1m && Math.Abs(value - decimal.Truncate(value)) < 0.001m;

    /// <summary>
    /// Shared fairness/turn count used by allocation + "current" UI.
    ///
    /// When a non-negative <paramref name="dailyTotalTurns"/> is supplied and
    /// pairing is on, this returns that banked total <b>plus waiting halves</b>
    /// — NOT the sum of open per-ticket credits.
    /// </summary>
    public static double ResolveFairnessCount(
        bool pairingEnabled,
        decimal? dailyTotalTurns,
        System.Collections.Generic.IEnumerable<decimal> completedCredits,
        System.Collections.Generic.IEnumerable<decimal> waitingCredits)
    {
        // Waiting tickets are always added, in both branches.
        double waiting = 0;
        foreach (var c in waitingCredits)
            waiting += (double)NormalizeCredit(c);

        // A banked total of 0 still wins here. The fallback below runs only when pairing is off or
        // there is no banked total.
        if (pairingEnabled && dailyTotalTurns is { } banked && banked >= 0m)
            return (double)banked + waiting;

        double completed = 0;
        foreach (var c in completedCredits)
            completed += (double)NormalizeCredit(c);

        // If no completed credits were listed, a positive daily total stands in for them. For
        // example, no completed credits and a daily total of 4 give 4 plus waiting.
        if (completed <= 0d && dailyTotalTurns is > 0m and { } daily)
            completed = (double)daily;

        return completed + waiting;
    }

    /// <summary>
    /// Apply pairing to a daily-status row (used by Sales sync + payment completion).
    /// </summary>
    public static void ApplyToDailyStatus(
        EmployeeDailyStatus status,
        decimal rawCredit,
        bool pairingEnabled,
        bool forfeitOnFull,
        bool roundOnePointFive,
        DateTime? lastTurnTime = null)
    {
        // With pairing off, any half that was pending is cleared and never paid out.
        if (!pairingEnabled)
        {
            status.TotalTurns += NormalizeCredit(rawCredit);
            status.PendingHalfTurn = 0m;
        }
        else
        {
            var r = Apply(rawCredit, status.PendingHalfTurn, forfeitOnFull, roundOnePointFive);
            status.TotalTurns = status.TotalTurns + r.AddToTotal;
            status.PendingHalfTurn = r.NewPending;
        }

        // LastTurnTime is left as it is when no time is passed.
        if (lastTurnTime.HasValue)
            status.LastTurnTime = lastTurnTime.Value;
    }

    public static void ApplyToDailyStatus(
        EmployeeDailyStatus status,
        decimal rawCredit,
        SalonSettings settings,
        DateTime? lastTurnTime = null)
        => ApplyToDailyStatus(
            status,
            rawCredit,
            settings.HalfTurnPairingEnabled,
            settings.HalfTurnForfeitOnFull,
            settings.HalfTurnRoundUpOnePointFive,
            lastTurnTime);
}
