using System;

namespace SalonManagement.Models;

/// <summary>
/// Single-row watermark into the Supabase gift_card_log stream, so pull-sync can be
/// incremental instead of re-reading the whole table every tick.
///
/// LastRevisionUtc = high-water mark of the last cloud row APPLIED locally.
/// Null means "never done an incremental pull".
/// </summary>
public class GiftCardSyncCursor
{
    /// <summary>
    /// Always 1, so there is only ever one cursor row.
    /// </summary>
    public int Id { get; set; } = 1;

    /// <summary>
    /// Advance this only after a row has been applied locally. Moving it earlier would skip rows
    /// that failed to apply.
    /// </summary>
    public DateTime? LastRevisionUtc { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
