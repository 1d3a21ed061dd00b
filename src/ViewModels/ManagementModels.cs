/*
 * Defines a technician filter option and a leaderboard row that formats its money and hours for
 * display.
 */
namespace SalonManagement.ViewModels;

public sealed class TechFilterOption
{
    public int? Id { get; init; }
    public string Name { get; init; } = string.Empty;
}

public sealed class TeamLeaderboardRow
{
    public int Rank { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public decimal Tips { get; set; }
    public decimal Hours { get; set; }
    /// <summary>
    /// "C" uses the current culture's currency symbol and decimal places.
    /// </summary>
    public string TotalText => Total.ToString("C");
    public string TipsText => Tips.ToString("C");
    /// <summary>
    /// Up to two decimals with trailing zeros dropped, so 7.5 shows as "7.5 h" and 8 as "8 h".
    /// </summary>
    public string HoursText => $"{Hours:0.##} h";
}
