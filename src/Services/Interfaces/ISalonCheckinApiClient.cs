using SalonManagement.Models;
using SalonManagement.Models.Checkout;

namespace SalonManagement.Services.Interfaces;

/// <summary>Cloud check-in contract.</summary>
public interface ISalonCheckinApiClient
{
    /// <summary>When false, cloud integration is disabled.</summary>
    bool IsEnabled { get; }

    // ---- Existing ticket/catalogue/check-in API --------------------------

    /// <summary>Returns the cloud ticket matching the given scan result, or null if not found.</summary>
    Task<CloudTicketLookup?> GetTicketAsync(string scanCode, CancellationToken cancellationToken = default);

    /// <summary>Returns the display name for a salon ID, or null if not found.</summary>
    Task<string?> GetSalonNameAsync(string salonId, CancellationToken cancellationToken = default);

    /// <summary>Pulls the phone-booking catalogue (services/categories) from the cloud. Null when cloud is unavailable.</summary>
    Task<CloudSalonCatalogDto?> GetCatalogAsync(CancellationToken cancellationToken = default);

    /// <summary>Pushes the desk's catalogue to the cloud. Returns true on success.</summary>
    Task<bool> PushCatalogAsync(CloudSalonCatalogDto catalog, CancellationToken cancellationToken = default);

    /// <summary>Notifies the cloud that a ticket has been checked in.</summary>
    Task NotifyCheckInAsync(string ticketId, string clientId, string phone, string displayName, CancellationToken cancellationToken = default);

    /// <summary>Tells the cloud a ticket finished.</summary>
    Task NotifyCompleteAsync(string technicianId, string ticketId, string serviceId,
        decimal revenue, decimal tip, int durationMinutes, CancellationToken cancellationToken = default);

    // ---- Gift card cloud sync (offline-first) ----------------------------

    /// <summary>
    /// Looks the code up in the cloud. Returns null when the HTTP round failed
    /// (offline — caller should treat as "unknown", not "not found").
    /// </summary>
    Task<CloudGiftCardDto?> LookupGiftCardAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>Writes (upserts) a card to the cloud.</summary>
    Task<CloudGiftCardWriteResult> SellGiftCardAsync(CloudGiftCardDto card, CancellationToken cancellationToken = default);

    /// <summary>
    /// Debits a card in the cloud. <paramref name="localId"/> is forwarded as
    /// the idempotency key so a retry after a timeout can't double-debit.
    /// </summary>
    Task<CloudGiftCardWriteResult> RedeemGiftCardWriteAsync(string code, decimal amount, string? localId = null, CancellationToken cancellationToken = default);

    /// <summary>Voids a card in the cloud. <paramref name="redeemId"/> is forwarded as the idempotency key.</summary>
    Task<CloudGiftCardWriteResult> VoidGiftCardWriteAsync(string code, string? redeemId = null, CancellationToken cancellationToken = default);

    /// <summary>Returns cards changed in the cloud since the given UTC instant. Null when the round failed.</summary>
    Task<CloudGiftCardChangedDto?> GetChangedGiftCardsAsync(DateTime sinceUtc, CancellationToken cancellationToken = default);

    /// <summary>Lists every gift card this salon has issued. Null when the round failed.</summary>
    Task<IReadOnlyList<CloudGiftCardDto>?> ListGiftCardsAsync(CancellationToken cancellationToken = default);

    // ---- Client-facing gift card portal ----------------------------------

    /// <summary>
    /// Checks a card's remaining balance using the card code and PIN. Null on transport failure
    /// means offline — caller should fall back to local state or report unknown.
    /// </summary>
    Task<CloudGiftCardBalanceDto?> CheckGiftCardBalanceAsync(string code, string pin, CancellationToken cancellationToken = default);

    // ---- Phone booking (cloud) -------------------------------------------

    /// <summary>
    /// Pulls this salon's phone-booking appointments in a date window from the cloud.
    /// Null when the round failed (offline) — caller treats it as "unknown" and keeps the current list.
    /// </summary>
    Task<IReadOnlyList<CloudAppointmentDto>?> GetAppointmentsAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns appointments mutated in the cloud since the given UTC instant (incremental sync).
    /// Null when the round failed — caller treats it as "unknown" and keeps local state.
    /// </summary>
    Task<CloudAppointmentChangedDto?> GetChangedAppointmentsAsync(DateTime sinceUtc, CancellationToken cancellationToken = default);

    /// <summary>
    /// Pushes a desk appointment to the cloud. Returns the cloud's id on success; null on failure (offline).
    /// </summary>
    Task<string?> PushAppointmentAsync(CloudAppointmentDto appointment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Same as <see cref="PushAppointmentAsync"/> but returns a write result that tells the
    /// caller how the push went.
    /// </summary>
    Task<CloudAppointmentWriteResult> PushAppointmentWriteAsync(CloudAppointmentDto appointment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Pushes the desk's editable booking schedule (hours, technicians/off-days, per-day weekly +
    /// holiday hours) to the cloud. Returns true on success; false when offline.
    /// </summary>
    Task<bool> PushBookingScheduleAsync(int openMinutes, int closeMinutes,
        IReadOnlyList<(string Id, string Name, bool Enabled, string Turns, bool Active)> technicians,
        IReadOnlyList<CloudBookingWeekDay>? weekDays = null,
        IReadOnlyList<CloudBookingHoliday>? holidays = null,
        CancellationToken cancellationToken = default);

    /// <summary>Marks a previously pushed desk appointment as cancelled in the cloud.</summary>
    Task<bool> CancelRemoteAppointmentAsync(string externalId, CancellationToken cancellationToken = default);

    /// <summary>Marks a previously pushed desk appointment as Checked-In and links localId.</summary>
    Task<bool> CheckInRemoteAppointmentAsync(string externalId, string localId, CancellationToken cancellationToken = default);

    /// <summary>Pushes a desk gift-card redemption to the cloud.</summary>
    Task<bool> RedeemRemoteGiftCardAsync(string code, decimal amount, CancellationToken cancellationToken = default);

    // ---- Marketing & notifications ---------------------------------------

    /// <summary>Sends an SMS. Returns true on success; false on failure.</summary>
    Task<bool> SendSmsAsync(string phone, string message, CancellationToken cancellationToken = default);

    /// <summary>Sends an email. Returns true on success; false on failure.</summary>
    Task<bool> SendEmailAsync(string to, string subject, string body, CancellationToken cancellationToken = default);

    /// <summary>Gets the salon's notification settings from the cloud.</summary>
    Task<CloudMarketingSettingsDto?> GetMarketingSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>Saves notification settings to the cloud.</summary>
    Task<CloudMarketingSettingsDto?> SaveMarketingSettingsAsync(CloudMarketingSettingsDto settings, CancellationToken cancellationToken = default);

    /// <summary>Upserts a client into the cloud marketing directory.</summary>
    Task<bool> UpsertMarketingClientAsync(string phone, string name, int? birthdayMonth, int? birthdayDay, CancellationToken cancellationToken = default);

    /// <summary>Returns clients with upcoming birthdays, from the cloud.</summary>
    Task<IReadOnlyList<CloudMarketingClientDto>?> GetUpcomingBirthdaysAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns marketing log entries from the cloud for this salon.</summary>
    Task<IReadOnlyList<CloudMarketingLogDto>?> GetMarketingLogsAsync(CancellationToken cancellationToken = default);

    /// <summary>Pulls this salon's client directory from the cloud. Null = offline.</summary>
    Task<CloudClientDirectoryDto?> GetSalonClientsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks the cloud to draft a promotional announcement from a short marketing prompt.
    /// Null when the round failed.
    /// </summary>
    Task<CloudPromoTemplateDto?> GeneratePromoTemplateAsync(string prompt, string? occasion = null, string? language = null,
        string? salonName = null, CancellationToken cancellationToken = default);

    // ---- Back-office ticket sync (live tech status) ----------------------

    /// <summary>
    /// Pushes a ticket status change (with technician, service and price) to the cloud; a null status keeps the cloud's.
    /// </summary>
    Task UpdateTicketAsync(string ticketId, string? status = null, string? technicianName = null, string? newService = null, decimal newPrice = 0, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mirrors a desk ticket transition to the cloud.
    /// </summary>
    Task PublishDeskTicketAsync(string ticketId, string status, string? technicianName, string? clientName,
        string? serviceName, decimal price, CancellationToken cancellationToken = default);

    /// <summary>
    /// Pulls pending mobile checkouts from the cloud. Null when offline.
    /// </summary>
    Task<IReadOnlyList<CloudMobileCheckoutDto>?> GetPendingMobileCheckoutsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Desk acknowledges a mobile checkout.
    /// </summary>
    Task<bool> AckMobileCheckoutAsync(string checkoutId, int? deskTurnId, string? note, CancellationToken cancellationToken = default);

    /// <summary>
    /// Pulls pending time-clock punches captured on the mobile app.
    /// </summary>
    Task<IReadOnlyList<CloudMobileTimeClockDto>?> GetPendingMobileTimeClockAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Desk acknowledges a mobile time-clock punch.
    /// </summary>
    Task<bool> AckMobileTimeClockAsync(string punchId, string? note, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the cloud day snapshot for the given tech + calendar date.
    /// </summary>
    Task<bool> PutTechnicianDayAsync(string techKey, DateTime day, CloudTechnicianDaySnapshotDto snapshot, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the cloud day snapshot for the given tech + calendar date.
    /// </summary>
    Task<CloudTechnicianDaySnapshotDto?> GetTechnicianDayAsync(string techKey, DateTime day, CancellationToken cancellationToken = default);

    // ---- Mobile staff access ---------------------------------------------

    /// <summary>
    /// Desk grants or revokes mobile staff-app access for a single staff member.
    /// Returns true on success; false when the cloud round failed.
    /// </summary>
    Task<bool> SetStaffMobileAccessAsync(string phone, string name, bool blocked, CancellationToken cancellationToken = default);

    // ---- Cloud-side config pushes ----------------------------------------

    /// <summary>
    /// Mirrors the desk's payment-rail config to the cloud. Returns true on success; false when
    /// the round failed.
    /// </summary>
    Task<bool> PushPaymentRailsAsync(PaymentRailsConfig config, CancellationToken cancellationToken = default);

    // ---- Clocking-in security --------------------------------------------

    /// <summary>
    /// Mirrors the desk's clocking-in security policy to the cloud. Returns true on success;
    /// false on transport failure.
    /// </summary>
    Task<bool> PushClockSecurityAsync(MobileClockSecurityConfig config, CancellationToken cancellationToken = default);

    /// <summary>
    /// Broadcasts a command to staff mobile app inboxes.
    /// </summary>
    Task<bool> PushStaffInboxAsync(StaffInboxPushRequest request, CancellationToken cancellationToken = default);
}
