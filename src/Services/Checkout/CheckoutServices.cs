/*
 * Closes out salon checkouts: splits a finished transaction's net service revenue into
 * per-employee commission rows, records analytics events, builds the text or link behind a payment
 * QR code, and opens the modal checkout window. CommissionEngine reads employees and tip records
 * and writes all rows in one repository call. The QR service reads salon payment-rail settings and
 * may block on a Stripe request, falling back to plain text. CheckoutLauncher moves onto the UI
 * thread, shows the dialog while kiosk presence is paused, then releases hardware and refreshes
 * the current floor or desk view after a completed checkout.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using SalonManagement.Configuration;
using SalonManagement.Models.Checkout;
using SalonManagement.Repositories.Checkout;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Subscription;
using SalonManagement.ViewModels;
using SalonManagement.ViewModels.Checkout;
using SalonManagement.Views.Checkout;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services.Checkout;

/// <summary>
/// Each participant's service share is weighted by their tips, and the last participant absorbs
/// rounding so the shares add up exactly to the pool.
/// </summary>
public sealed class CommissionEngine : ICommissionEngine
{
    private readonly ICheckoutRepository _repo;
    private readonly IEmployeeRepository _employees;

    public CommissionEngine(ICheckoutRepository repo, IEmployeeRepository employees)
    {
        _repo = repo;
        _employees = employees;
    }

    public async Task StoreAsync(CheckoutTransaction tx, IReadOnlyList<TipAllocationRecord> tips)
    {
        // Several tip records for the same employee are summed into one amount.
        var tipByEmp = tips.GroupBy(t => t.EmployeeId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        // The primary tech is always at index 0, which the fallback weights and the retail
        // assignment rely on.
        var participants = new List<int> { tx.EmployeeId };
        if (tx.PartnerEmployeeId is > 0 && tx.PartnerEmployeeId != tx.EmployeeId)
            participants.Add(tx.PartnerEmployeeId.Value);
        // Any other tipped employee with a positive id joins the split, and the Contains check
        // keeps a tipped partner from being listed twice.
        foreach (var id in tipByEmp.Keys.Where(id => id > 0 && id != tx.EmployeeId))
        {
            if (!participants.Contains(id))
                participants.Add(id);
        }

        // A discount larger than the service total clamps the pool to zero rather than producing
        // negative shares.
        var servicePool = tx.ServiceTotal - tx.DiscountTotal;
        if (servicePool < 0) servicePool = 0;

        var isDual = tx.IsDual || participants.Count > 1;
        var weights = participants
            .Select(id => tipByEmp.TryGetValue(id, out var t) && t > 0 ? t : 0m)
            .ToList();
        // If any participant has no tip, this falls back to the primary tech, plus equal weights
        // for everyone else on a dual ticket.
        if (weights.Any(w => w <= 0))
            weights = participants.Select((_, i) => i == 0 ? 1m : isDual ? 1m : 0m).ToList();
        if (weights.Sum() <= 0)
            weights = new List<decimal> { 1m };

        var weightSum = weights.Sum();
        var usedService = 0m;
        var rows = new List<CheckoutCommission>();

        for (var i = 0; i < participants.Count; i++)
        {
            var empId = participants[i];
            var emp = await _employees.GetByIdAsync(empId);
            var tip = tipByEmp.TryGetValue(empId, out var t) ? t : 0m;
            // Example: a pool of 100 with three equal weights gives 33.33 and 33.33, and the last
            // participant gets the remaining 33.34.
            var share = i == participants.Count - 1
                ? Math.Max(0, servicePool - usedService)
                : Math.Round(servicePool * weights[i] / weightSum, 2, MidpointRounding.AwayFromZero);
            if (i != participants.Count - 1)
                usedService += share;

            // Retail revenue goes only to the primary tech; partners and tipped helpers get 0.
            var retail = empId == tx.EmployeeId ? tx.RetailTotal : 0m;
            rows.Add(new CheckoutCommission
            {
                CheckoutTransactionId = tx.Id,
                EmployeeId = empId,
                EmployeeName = emp?.FullName ?? tips.FirstOrDefault(x => x.EmployeeId == empId)?.EmployeeName ?? (empId == tx.EmployeeId ? "Tech" : "Partner"),
                ServiceRevenue = share,
                RetailRevenue = retail,
                CommissionAmount = Math.Round(share * (emp?.CommissionPercent ?? 0) / 100m, 2),
                TipAmount = tip,
            });
        }

        // Rows are written in one call only after every participant has been processed.
        await _repo.AddCommissionsAsync(rows);
    }
}

public sealed class CheckoutAnalytics : ICheckoutAnalytics
{
    private readonly ICheckoutRepository _repo;

    public CheckoutAnalytics(ICheckoutRepository repo) => _repo = repo;

    /// <summary>
    /// Wraps the arguments into a single event record and returns the repository's task without
    /// awaiting it.
    /// </summary>
    public Task TrackAsync(CheckoutAnalyticsKind kind, int? transactionId, int? turnId, string? payload) =>
        _repo.AddAnalyticsAsync(new AnalyticsEvent { Kind = kind, CheckoutTransactionId = transactionId, TurnId = turnId, Payload = payload });
}

public sealed class CheckoutQrPaymentService : ICheckoutQrPaymentService
{
    private readonly CheckoutOptions _options;
    private readonly ISalonSettingsRepository _settings;
    /// <summary>
    /// One static client is shared by all instances, so its timeout and version header apply to
    /// every Stripe call.
    /// </summary>
    private static readonly HttpClient StripeHttp = CreateStripeClient();

    public CheckoutQrPaymentService(CheckoutOptions options, ISalonSettingsRepository settings)
    {
        _options = options;
        _settings = settings;
    }

    public string BuildPayload(CheckoutPaymentMethod method, decimal amount, string ticketNumber)
    {
        // Settings are fetched by blocking on the async call, so BuildPayload stalls whichever
        // thread calls it until the read finishes.
        var rails = PaymentRailsConfig.Parse(_settings.GetAsync().GetAwaiter().GetResult().PaymentRailsJson);
        // Salon settings take priority over configured options; a blank value counts as missing,
        // and the result is trimmed or empty.
        var venmo = First(rails.VenmoHandle, _options.VenmoHandle);
        var cashApp = First(rails.CashAppHandle, _options.CashAppHandle);
        var zelle = First(rails.ZelleTarget, _options.ZelleTarget);
        // With no display name, the Zelle target itself is shown.
        var zelleName = string.IsNullOrWhiteSpace(rails.ZelleDisplayName) ? zelle : rails.ZelleDisplayName.Trim();
        var note = Uri.EscapeDataString($"Ticket {ticketNumber}");
        // A rail case applies only when its handle is non-blank; otherwise it falls to the generic
        // text. Currency text with C uses the current culture.
        return method switch
        {
            CheckoutPaymentMethod.Venmo when !string.IsNullOrWhiteSpace(venmo) =>
                $"https://venmo.com/{venmo.TrimStart('@')}?txn=pay&amount={amount:0.00}&note={note}",
            CheckoutPaymentMethod.CashApp when !string.IsNullOrWhiteSpace(cashApp) =>
                $"https://cash.app/{NormalizeCashApp(cashApp)}/{amount:0.00}",
            CheckoutPaymentMethod.Zelle when !string.IsNullOrWhiteSpace(zelle) =>
                $"Zelle to {zelleName} ({zelle}) · {amount:C} · Ticket {ticketNumber}",
            CheckoutPaymentMethod.StripePayByLink =>
                TryCreateStripeCheckoutUrl(rails, amount, ticketNumber)
                ?? $"Stripe Pay by Link · {amount:C} · Ticket {ticketNumber}",
            _ => $"{method} {amount:C} · {ticketNumber}",
        };
    }

    private static string? TryCreateStripeCheckoutUrl(PaymentRailsConfig rails, decimal amount, string ticketNumber)
    {
        // Returns null when Stripe or pay-by-link is off, no key is set, or the amount is under
        // 0.50, so the caller uses the text fallback.
        if (!rails.StripeEnabled || !rails.StripePayByLinkEnabled || string.IsNullOrWhiteSpace(rails.StripeSecretKey) || amount < 0.50m)
            return null;

        try
        {
            // Example: 12.345 becomes 1234.5 cents and rounds away from zero to 1235.
            var cents = (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
            // A blank currency defaults to usd; Stripe expects lowercase codes.
            var currency = string.IsNullOrWhiteSpace(rails.Currency) ? "usd" : rails.Currency.Trim().ToLowerInvariant();
            var form = new Dictionary<string, string>
            {
                ["mode"] = "payment",
                ["success_url"] = "https://api.salon-pay.example/payments/stripe/success?session_id={CHECKOUT_SESSION_ID}",
                ["cancel_url"] = "https://api.salon-pay.example/payments/stripe/cancel",
                ["line_items[0][price_data][currency]"] = currency,
                ["line_items[0][price_data][product_data][name]"] = $"Salon ticket {ticketNumber}",
                ["line_items[0][price_data][unit_amount]"] = cents.ToString(),
                ["line_items[0][quantity]"] = "1",
                ["metadata[ticketId]"] = ticketNumber,
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.stripe.com/v1/checkout/sessions")
            {
                Content = new FormUrlEncodedContent(form),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", rails.StripeSecretKey.Trim());
            // The send is synchronous, so the caller can wait up to the client's 20-second
            // timeout.
            using var response = StripeHttp.Send(request);
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Any non-success status yields null instead of an error.
            if (!response.IsSuccessStatusCode)
                return null;

            using var doc = JsonDocument.Parse(body);
            // The hosted checkout page address is taken from the session's url property.
            return doc.RootElement.TryGetProperty("url", out var url) ? url.GetString() : null;
        }
        catch
        {
            // Network, timeout and JSON failures all become null, leaving the caller the
            // plain-text payload.
            return null;
        }
    }

    /// <summary>
    /// Every request carries a fixed Stripe-Version header so the response shape does not follow
    /// the account's default API version.
    /// </summary>
    private static HttpClient CreateStripeClient() =>
        new()
        {
            Timeout = TimeSpan.FromSeconds(20),
            DefaultRequestHeaders = { { "Stripe-Version", "2024-06-20" } },
        };

    private static string NormalizeCashApp(string handle)
    {
        var h = handle.Trim();
        // Example: abc becomes $abc; a handle already starting with $ is returned unchanged.
        return h.StartsWith('$') ? h : "$" + h.TrimStart('$');
    }

    /// <summary>
    /// The fallback is used only when the preferred value is null or whitespace.
    /// </summary>
    private static string First(string? preferred, string? fallback) =>
        string.IsNullOrWhiteSpace(preferred) ? (fallback ?? string.Empty).Trim() : preferred.Trim();
}

public sealed class CheckoutLauncher : ICheckoutLauncher
{
    private readonly IServiceProvider _services;
    private readonly IKioskPresenceService _presence;
    private readonly INavigationService _navigation;

    public CheckoutLauncher(IServiceProvider services, IKioskPresenceService presence, INavigationService navigation)
    {
        _services = services;
        _presence = presence;
        _navigation = navigation;
    }

    public Task<SalonManagement.Services.Interfaces.TicketScanResult?> TryFinishAsync(int turnId, int employeeId, decimal? tipHint) =>
        ShowAsync(turnId, employeeId, tipHint);

    /// <summary>
    /// Returns true only for a non-null result with Ok set; a view model that declines to launch
    /// gives false.
    /// </summary>
    public async Task<bool> TryCheckOutAsync(int turnId, int employeeId, decimal? tipHint, bool splitTip)
    {
        var result = await ShowAsync(turnId, employeeId, tipHint);
        return result is not null && result.Ok;
    }

    private async Task<SalonManagement.Services.Interfaces.TicketScanResult?> ShowAsync(int turnId, int employeeId, decimal? tipHint)
    {
        // The subscription check comes before any UI or dispatcher work.
        if (!SubscriptionUiGate.EnsureMutation("Checkout"))
            return SalonManagement.Services.Interfaces.TicketScanResult.Fail("Subscription required for checkout.");

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return SalonManagement.Services.Interfaces.TicketScanResult.Fail("Checkout UI is not available.");

        // Off the UI thread, the method re-runs itself through the dispatcher, and Unwrap turns
        // the nested task into the inner result.
        if (!dispatcher.CheckAccess())
        {
            return await dispatcher.InvokeAsync(() => ShowAsync(turnId, employeeId, tipHint)).Task.Unwrap();
        }

        var vm = _services.GetRequiredService<CheckoutViewModel>();

        await vm.LoadAsync(turnId, employeeId, tipHint);
        // Null, not a failure result, signals that no checkout window was shown.
        if (!vm.CanLaunch)
            return null;

        var window = new CheckoutWindow
        {
            DataContext = vm,
            Owner = Application.Current?.MainWindow,
        };
        // The view model gets its host window before the dialog opens.
        vm.AttachHost(window);

        // The finally block resumes presence even if the dialog throws.
        _presence.PauseForModal();
        var dialogOk = false;
        try
        {
            // ShowDialog blocks until the window closes and is true only when the dialog result
            // was set to true.
            dialogOk = window.ShowDialog() == true;
            return dialogOk == true
                ? vm.CompletionResult
                : SalonManagement.Services.Interfaces.TicketScanResult.Fail("Checkout cancelled.");
        }
        finally
        {
            _presence.ResumeAfterModal();
            // Hardware is released after every dialog, completed or cancelled.
            vm.ReleaseHardware();
            if (dialogOk == true)
                RefreshActivitiesFloor();
        }
    }

    private void RefreshActivitiesFloor()
    {
        // Only the view currently on screen is refreshed; the desk checkout refreshes are started
        // without awaiting them.
        if (_navigation.CurrentView is TechnicianFloorViewModel floor && floor.RefreshCommand.CanExecute(null))
            floor.RefreshCommand.Execute(null);

        if (_navigation.CurrentView is ReceptionistHomeViewModel receptionHome
            && receptionHome.Workspace is DeskCheckoutViewModel deskCheckout
            && deskCheckout.RefreshCommand.CanExecute(null))
        {
            _ = deskCheckout.RefreshCommand.ExecuteAsync(null);
        }

        if (_navigation.CurrentView is OwnerHomeViewModel ownerHome
            && ownerHome.Workspace is DeskCheckoutViewModel ownerDeskCheckout
            && ownerDeskCheckout.RefreshCommand.CanExecute(null))
        {
            _ = ownerDeskCheckout.RefreshCommand.ExecuteAsync(null);
        }
    }

}
