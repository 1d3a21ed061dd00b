/*
 * Shapes the ticket, ticket-lookup, salon-catalog and technician work-day data exchanged with the
 * cloud hub. CloudTicketLookup pairs an optional CloudTicketDto with a kind tag through four
 * static factories, so callers branch on Kind before reading Ticket. Every list property starts
 * empty rather than null.
 */
#nullable enable
using System.Collections.Generic;

namespace SalonManagement.Services.Interfaces;

/// <summary>A ticket as carried by the cloud hub.</summary>
public sealed class CloudTicketDto
{
    public string TicketId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Assigned" when the hub sends no status.
    /// </summary>
    public string Status { get; set; } = "Assigned";
    public List<CloudTicketServiceDto> Services { get; set; } = new();
    public string? TechnicianName { get; set; }
    public decimal TotalPrice { get; set; }
    public int Points { get; set; }
    public System.DateTime Timestamp { get; set; }

    public string? ClientName { get; set; }

    public string? ClientPhone { get; set; }
}

/// <summary>Which <see cref="CloudTicketDto"/>, if any, came back for a looked-up ticket code.</summary>
public sealed class CloudTicketLookup
{
    /// <summary>
    /// A bare new() reads as Unavailable, so an unset lookup never looks like a found ticket.
    /// </summary>
    public CloudTicketLookupKind Kind { get; init; } = CloudTicketLookupKind.Unavailable;

    public CloudTicketDto? Ticket { get; init; }

    public static CloudTicketLookup Unavailable() => new() { Kind = CloudTicketLookupKind.Unavailable };
    public static CloudTicketLookup Missing() => new() { Kind = CloudTicketLookupKind.NotFound };
    public static CloudTicketLookup Foreign() => new() { Kind = CloudTicketLookupKind.OtherSalon };
    /// <summary>
    /// Of the four factories, only this one sets Ticket, so a lookup built through them carries a
    /// ticket only when Kind is Found.
    /// </summary>
    public static CloudTicketLookup Ok(CloudTicketDto ticket) =>
        new() { Kind = CloudTicketLookupKind.Found, Ticket = ticket };
}

/// <summary>The salon's own services, categories, technicians and upsells as held by the cloud hub.</summary>
public sealed class CloudSalonCatalogDto
{
    public string? SalonId { get; set; }
    public string? SalonName { get; set; }
    public string? SalonPhone { get; set; }
    public string? SalonAddress { get; set; }
    public string? SalonHours { get; set; }
    public string? TimeZoneId { get; set; }
    public List<CloudSalonCategoryDto> Categories { get; set; } = new();
    public List<CloudSalonServiceDto> Services { get; set; } = new();
    public List<CloudSalonTechnicianDto> Technicians { get; set; } = new();
    public List<CloudSalonUpsellDto> Upsells { get; set; } = new();
}

/// <summary>One weekday of a technician's weekly work pattern.</summary>
public sealed class CloudTechnicianWorkDayDto
{
    public int Day { get; set; }
    public string? Open { get; set; }
    public string? Close { get; set; }
    /// <summary>
    /// Defaults to true, so a day sent without the flag counts as a working day.
    /// </summary>
    public bool Working { get; set; } = true;
}
