/*
 * Holds one employee's tally for one Date: clock times, break minutes, turn, tip and revenue
 * totals, duration figures and late or early flags. HalfTurnPairing.ApplyToDailyStatus adds to
 * TotalTurns and sets PendingHalfTurn, always to 0 or a waiting 0.5.
 */
using System;

namespace SalonManagement.Models;

public class EmployeeDailyStatus
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public DateTime Date { get; set; }
    public DateTime? LoginTime { get; set; }
    public DateTime? LogoutTime { get; set; }
    public int BreakMinutes { get; set; }
    public decimal TotalTurns { get; set; }
    public decimal PendingHalfTurn { get; set; }
    public decimal TotalTips { get; set; }
    public bool IsOnBreak { get; set; }
    public decimal TotalRevenue { get; set; }
    public int TotalDurationMinutes { get; set; }
    public double AverageDurationMinutes { get; set; }
    public DateTime? LastTurnTime { get; set; }
    public bool IsLateArrival { get; set; }
    public bool IsEarlyLeave { get; set; }

    // Navigation
    public Employee Employee { get; set; } = null!;
}
