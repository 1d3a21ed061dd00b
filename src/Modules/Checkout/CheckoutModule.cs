/*
 * Registers the checkout feature with dependency injection, binding the "Checkout" configuration
 * section into one shared CheckoutOptions instance. Almost every checkout service is a singleton,
 * while the view models are transient. IEmployeeDayService is resolved through a factory. When
 * checkout is disabled it returns the plain EmployeeDayService. Otherwise it returns a
 * CheckoutAwareEmployeeDayService that wraps it with the launcher, the session service and the
 * options. IConfiguration must already be registered, because both factories call
 * GetRequiredService when first resolved.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SalonManagement.Configuration;
using SalonManagement.Repositories;
using SalonManagement.Repositories.Checkout;
using SalonManagement.Services;
using SalonManagement.Services.Checkout;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels;
using SalonManagement.ViewModels.Checkout;

namespace SalonManagement.Modules.Checkout;

public static class CheckoutModule
{
    /// <summary>
    /// Returns the same collection it was given, so callers can chain further registrations.
    /// </summary>
    public static IServiceCollection AddCheckoutModule(this IServiceCollection services)
    {
        // The factory runs on first resolution, not here, so the options reflect configuration as
        // it stands at that moment and stay fixed for the app lifetime.
        services.AddSingleton(sp =>
        {
            var options = new CheckoutOptions();
            // If the section is absent, Bind changes nothing and the defaults from the
            // CheckoutOptions constructor remain.
            sp.GetRequiredService<IConfiguration>().GetSection("Checkout").Bind(options);
            return options;
        });

        // The repository is a singleton, so it holds one context for the whole app lifetime and
        // shares it across every caller; each of its calls runs inside SalonDbGate.
        services.AddSingleton<ICheckoutRepository, CheckoutRepository>();
        services.AddSingleton<ICheckoutTicketAdapter, CheckoutTicketAdapter>();
        services.AddSingleton<ICheckoutCalculator, CheckoutCalculator>();
        services.AddSingleton<ILoyaltyEngine, LoyaltyEngine>();
        services.AddSingleton<IMembershipEngine, MembershipEngine>();
        services.AddSingleton<IRetailUpsellEngine, RetailUpsellEngine>();
        services.AddSingleton<ICommissionEngine, CommissionEngine>();
        services.AddSingleton<ICheckoutAnalytics, CheckoutAnalytics>();
        services.AddSingleton<ICheckoutQrPaymentService, CheckoutQrPaymentService>();
        services.AddSingleton<ICheckoutReceiptService, CheckoutReceiptService>();
        services.AddSingleton<ISignatureCaptureService, SignatureCaptureService>();
        services.AddSingleton<IRefundEngine, RefundEngine>();
        services.AddSingleton<ICheckoutSessionService, CheckoutSessionService>();
        services.AddSingleton<ICheckoutLauncher, CheckoutLauncher>();
        services.AddSingleton<IDeskCheckoutAuditService, DeskCheckoutAuditService>();
        services.AddSingleton<ILinkedTicketRepository, LinkedTicketRepository>();
        services.AddSingleton<IRevenueAllocationService, RevenueAllocationService>();
        services.AddSingleton<IDualTicketService, DualTicketService>();
        services.AddSingleton<IDualTicketReportService, DualTicketReportService>();
        services.AddSingleton<IMobileCheckoutImportService, MobileCheckoutImportService>();
        services.AddSingleton<IMobileTimeClockImportService, MobileTimeClockImportService>();
        services.AddSingleton<ITechnicianDaySyncService, TechnicianDaySyncService>();
        // Transient, so each window or page that resolves a view model gets a fresh instance on
        // top of the shared singletons.
        services.AddTransient<DualTicketViewModel>();

        services.AddTransient<CheckoutViewModel>();
        services.AddTransient<CustomerDisplayViewModel>();

        // The concrete type is registered by itself so the factory below can fetch it as the inner
        // service, and anyone resolving EmployeeDayService directly gets that same unwrapped
        // instance.
        services.AddSingleton<EmployeeDayService>();
        services.AddSingleton<IEmployeeDayService>(sp =>
        {
            var inner = sp.GetRequiredService<EmployeeDayService>();
            var options = sp.GetRequiredService<CheckoutOptions>();
            // With checkout disabled, callers of IEmployeeDayService get the inner service with no
            // checkout behaviour layered on.
            if (!options.Enabled) return inner;
            return new CheckoutAwareEmployeeDayService(
                inner,
                sp.GetRequiredService<ICheckoutLauncher>(),
                sp.GetRequiredService<ICheckoutSessionService>(),
                options);
        });

        return services;
    }
}
