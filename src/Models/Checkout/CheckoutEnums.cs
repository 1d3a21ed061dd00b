/*
 * Enumerations for checkout: menu panels, transaction lifecycle, payment methods, tip splitting
 * and analytics event kinds.
 */
namespace SalonManagement.Models.Checkout;

public enum CheckoutMenuKind
{
    None,
    Split,
    AddTech,
    Scan,
    Services,
    Recommend
}

public enum CheckoutStatus
{
    /// <summary>
    /// As the zero member, Open is the default value of an unset status.
    /// </summary>
    Open,
    Completed,
    Voided,
    Refunded,
    PartiallyRefunded
}

public enum CheckoutPaymentMethod
{
    /// <summary>
    /// CreditCard and HouseAccount also appear as strings in the
    /// CheckoutOptions.SignatureRequiredMethods defaults.
    /// </summary>
    CreditCard,
    Cash,
    Venmo,
    Zelle,
    CashApp,
    GiftCard,
    HouseAccount,
    StripePayByLink,
    StripeTapToPay
}

public enum TipSplitMethod
{
    Equal,
    Percentage,
    Custom
}

public enum CheckoutAnalyticsKind
{
    CheckoutStarted,
    CheckoutCompleted,
    PaymentMethod,
    TipAmount,
    RetailUpsellAccepted,
    MembershipPurchased,
    LoyaltyRedeemed,
    RefundProcessed
}
