using System;

namespace SalonManagement.Services;

/// <summary>
/// IANA timezone id (e.g. America/New_York) derived from the salon PC — no manual setting.
/// </summary>
public static class SalonDeskClock
{
    /// <summary>
    /// Converts the PC's Windows zone id to IANA; if there is no mapping, or the id is already
    /// IANA, the local id is returned unchanged.
    /// </summary>
    public static string PublishTimeZoneId()
    {
        var windowsId = TimeZoneInfo.Local.Id;
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(windowsId, out var iana) && !string.IsNullOrWhiteSpace(iana))
        {
            return iana;
        }

        return windowsId;
    }
}
