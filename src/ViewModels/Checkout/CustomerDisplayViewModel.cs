/*
 * Holds the figures and payment lines shown to the customer; Update replaces all of them at once,
 * and each generated property notifies bound views of changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace SalonManagement.ViewModels.Checkout;

/// <summary>MVVM state for the read-only customer-facing display during Checkout.</summary>
public partial class CustomerDisplayViewModel : Base.ViewModelBase
{
    /// <summary>
    /// The toolkit generates a public property such as CustomerName from each field, and Update
    /// sets those properties so bindings refresh.
    /// </summary>
    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _ticketNumber = string.Empty;
    [ObservableProperty] private string _serviceName = string.Empty;
    [ObservableProperty] private decimal _serviceTotal;
    [ObservableProperty] private decimal _retailTotal;
    [ObservableProperty] private decimal _tipTotal;
    [ObservableProperty] private decimal _grandTotal;
    [ObservableProperty] private decimal _amountPaid;
    [ObservableProperty] private decimal _balanceDue;

    public ObservableCollection<string> Payments { get; } = new();

    /// <summary>
    /// Values are stored exactly as passed; balance is not derived from grand and paid here.
    /// </summary>
    public void Update(string customer, string ticket, string service, decimal serviceTotal,
        decimal retail, decimal tip, decimal grand, decimal paid, decimal balance,
        System.Collections.Generic.IEnumerable<string> payments)
    {
        CustomerName = customer;
        TicketNumber = ticket;
        ServiceName = service;
        ServiceTotal = serviceTotal;
        RetailTotal = retail;
        TipTotal = tip;
        GrandTotal = grand;
        AmountPaid = paid;
        BalanceDue = balance;
        // Clearing first stops lines from an earlier update lingering.
        Payments.Clear();
        foreach (string line in payments) Payments.Add(line);
    }
}
