/*
 * Holds the checkout dialog's row data: a fixed upsell record, and payment and tip items whose
 * generated properties raise change notifications so bound views refresh when edited.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SalonManagement.Models.Checkout;

namespace SalonManagement.ViewModels.Checkout;

/// <summary>
/// Being a record, rows compare by value and cannot change, so toggling Accepted needs a new
/// instance made with `with`.
/// </summary>
public sealed record CheckoutUpsellRow(string ProductName, string Reason, decimal Price, bool Accepted);

public partial class CheckoutPaymentItem : ObservableObject
{
    /// <summary>
    /// A newly added payment starts as Cash until the user picks another method.
    /// </summary>
    [ObservableProperty]
    private CheckoutPaymentMethod _method = CheckoutPaymentMethod.Cash;

    [ObservableProperty]
    private decimal _amount;

    [ObservableProperty]
    private string? _referenceNumber;

    [ObservableProperty]
    private string? _giftCardCode;
}

public partial class CheckoutTipItem : ObservableObject
{
    [ObservableProperty]
    private int _employeeId;

    [ObservableProperty]
    private string _employeeName = string.Empty;

    [ObservableProperty]
    private decimal _amount;

    /// <summary>
    /// Nothing here links Percent to Amount, so each can be set on its own.
    /// </summary>
    [ObservableProperty]
    private decimal _percent;
}
