namespace SalonManagement.Models;

/// <summary>
/// One ticket in the queue: a customer served by a technician (and a partner on dual tickets).
/// Timestamp is local time.
/// </summary>
public class Turn
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public int? PartnerEmployeeId { get; set; }
    public int ServiceId { get; set; }
    public int? AppointmentId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public TurnType TurnType { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public bool IsCompleted { get; set; }
    public int QueuePosition { get; set; }
    public string TicketNumber { get; set; } = string.Empty;
    public TicketStatus Status { get; set; }
    public decimal TurnCredit { get; set; } = 1m;
    public DateTime? CheckInTime { get; set; }
    public DateTime? CheckOutTime { get; set; }
    public bool IsDualTicket { get; set; }
    public string? Notes { get; set; }

    public Employee Employee { get; set; } = null!;
    public Employee? PartnerEmployee { get; set; }
    public Service Service { get; set; } = null!;
    public ICollection<Tip> Tips { get; set; } = new List<Tip>();
}
