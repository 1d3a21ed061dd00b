namespace SalonManagement.Models;

/// <summary>How many turns a ticket banks for the fairness count.</summary>
public static class TurnCredits
{
    /// <summary>The service's credit; no service, or a credit of zero or less, is one turn.</summary>
    public static decimal FromService(Service? service) => Normalize(service?.TurnCredit ?? 1m);

    /// <summary>
    /// The sum over the ticket's services (one turn when it has none). A dual ticket is halved for
    /// each technician with DualTicketService's floor of 0.25, so a 1-credit service gives 0.5.
    /// </summary>
    public static decimal FromServices(IEnumerable<Service> services, bool isDualTicket)
    {
        var total = Normalize(services.Sum(FromService));
        return isDualTicket ? Math.Max(0.25m, Math.Round(total / 2m, 2)) : total;
    }

    public static decimal Normalize(decimal credit) => HalfTurnPairing.NormalizeCredit(credit);
}
