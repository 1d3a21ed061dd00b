/*
 * Entity for one client profile. The unique Phone index in the context makes Phone a second key
 * beside Id, and visit and pull times are kept in UTC.
 */
namespace SalonManagement.Models;

/// <summary>A client of the salon, keyed by phone, as pulled from the cloud directory.</summary>
public class SalonClientProfile
{
    public int Id { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int? BirthdayMonth { get; set; }
    public int? BirthdayDay { get; set; }
    public int VisitCount { get; set; }
    public DateTime? FirstVisitUtc { get; set; }
    public DateTime? LastVisitUtc { get; set; }
    public string LastTechnician { get; set; } = string.Empty;
    public string LastServices { get; set; } = string.Empty;
    public string FavoriteService { get; set; } = string.Empty;
    public string FavoriteTechnician { get; set; } = string.Empty;
    /// <summary>
    /// SmsOptIn is true on a new object, but a stored false replaces it when the row is loaded.
    /// </summary>
    public bool SmsOptIn { get; set; } = true;
    public DateTime PulledUtc { get; set; } = DateTime.UtcNow;
}
