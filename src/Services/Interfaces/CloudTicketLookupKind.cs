/*
 * Outcomes of a cloud ticket lookup: found, not found, other salon, or unavailable.
 */
namespace SalonManagement.Services.Interfaces;

public enum CloudTicketLookupKind
{
    Found,
    NotFound,
    OtherSalon,
    Unavailable
}
