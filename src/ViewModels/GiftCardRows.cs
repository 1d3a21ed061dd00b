namespace SalonManagement.ViewModels;

/// <summary>One line of the day batch list on the gift services page.</summary>
public sealed class GiftCardRecordRow
{
    public string TimeText { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string AmountText { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
}

/// <summary>A tender the gift card is paid with: stored code + shown label.</summary>
public sealed record GiftCardPayOption(string Code, string Label);
