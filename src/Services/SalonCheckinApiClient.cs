/*
 * Wraps a cloud check-in and booking service behind ISalonCheckinApiClient. Each desk operation
 * becomes an HTTP call on one shared HttpClient, whose base address and timeout the constructor
 * sets. Nearly every method first checks the enabled flag and then a salon id from
 * ResolveConfiguredSalonId, which prefers options, then SalonCheckinSalonIdSource, then the id
 * remembered from the last successful ticket lookup. Most calls turn non-success statuses and
 * non-cancellation exceptions into a neutral result such as false, null, an empty list, Down or
 * Unavailable; appointment reads instead throw HttpRequestException when every route fails. Scan
 * lookups try the ticket-id route before the phone-and-visits route, and several reads and writes
 * try alternative route shapes in a fixed order.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
namespace SalonManagement.Services;

/// <summary>No-op when BaseUrl is empty — pure on-prem. When set, lookup falls back to the cloud salon service.</summary>
public sealed class SalonCheckinApiClient : ISalonCheckinApiClient
{
    /// <summary>
    /// One client carries every request. The constructor sets its BaseAddress and Timeout, and
    /// HttpClient rejects changes to those once it has sent a request, so construction must come
    /// before any use of this instance.
    /// </summary>
    private readonly HttpClient _http;
    private readonly SalonCheckinApiOptions _options;
    /// <summary>
    /// Used only in SendSmsAsync, where its AuthToken must be non-blank or no SMS is attempted.
    /// </summary>
    private readonly CloudSessionStore _session;
    private readonly SmsStoreWalletClient _smsWallet;
    /// <summary>
    /// Set once in the constructor from BaseUrl. Later edits to the options object do not flip it,
    /// although SalonId is still read live on each call.
    /// </summary>
    private readonly bool _enabled;
    // Sticky association: the scanned phone belongs to this salon (learned from a
    // successful lookup). Subsequent write-notifications use it when the salon id
    // isn't pinned via configuration. Worst case a notification lands on the wrong
    // salon — never a complete no-op.
    private string? _lastSalonId;

    /// <summary>
    /// Lets callers learn up front whether any method here can reach the network at all.
    /// </summary>
    public bool IsEnabled => _enabled;

    public SalonCheckinApiClient(HttpClient http, SalonCheckinApiOptions options, CloudSessionStore session, SmsStoreWalletClient smsWallet)
    {
        _http = http;
        _options = options;
        _session = session;
        _smsWallet = smsWallet;
        // A blank or whitespace BaseUrl disables the client. The early return below leaves _http
        // untouched, and every public method then returns its neutral value without sending a
        // request.
        _enabled = !string.IsNullOrWhiteSpace(_options.BaseUrl);
        if (!_enabled) return;
        // Forcing exactly one trailing slash matters because relative paths such as "api/..." are
        // resolved against the base. Without the slash the last segment of the base path would be
        // replaced rather than extended. A BaseUrl ending in "//" is trimmed and gets a single
        // slash back.
        _http.BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/");
        // The configured timeout is bounded to 5–60 seconds. For example 0 or 2 becomes 5, 30
        // stays 30 and 90 becomes 60.
        _http.Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.RequestTimeoutSeconds, 5, 60));
    }

    /// <summary>
    /// Resolves a scanned code in two stages. Codes that look like ticket ids first go through
    /// GetTicketByIdAsync against the resolved salon. If that stage does not settle the result, the
    /// code is reduced to a ten-digit phone and each candidate salon's visit list is searched. A
    /// blank scan returns Missing before any request is made.
    /// </summary>
    public async Task<CloudTicketLookup> GetTicketAsync(string scanCode, CancellationToken cancellationToken = default)
    {
        if (!_enabled) return CloudTicketLookup.Unavailable();
        string raw = (scanCode ?? string.Empty).Trim();
        if (raw.Length == 0) return CloudTicketLookup.Missing();

        // Ticket-shaped input is anything SalonCheckinTicketCode accepts as a check-in ticket or
        // short sequence, or text starting with "CHECKIN:", "T-" or "MB" in any case. Every other
        // input skips straight to the phone path.
        if (SalonCheckinTicketCode.IsCheckinTicket(raw) || SalonCheckinTicketCode.IsShortSequence(raw)
            || raw.StartsWith("CHECKIN:", StringComparison.OrdinalIgnoreCase)
            || raw.StartsWith("T-", StringComparison.OrdinalIgnoreCase)
            || raw.StartsWith("MB", StringComparison.OrdinalIgnoreCase))
        {
            // A Found result ends the lookup at once, and it also records the salon id inside
            // GetTicketByIdAsync.
            var byId = await GetTicketByIdAsync(raw, cancellationToken).ConfigureAwait(false);
            if (byId.Kind == CloudTicketLookupKind.Found) return byId;
            // A full ticket code that the cloud places at another salon is final; don't retry it as a phone.
            if (byId.Kind == CloudTicketLookupKind.OtherSalon
                && !SalonCheckinTicketCode.IsShortSequence(raw)
                && SalonCheckinTicketCode.TryParse(SalonCheckinTicketCode.Compact(raw), out string barcodePrefix, out _, out _)
                && barcodePrefix.Length > 2)
            {
                return byId;
            }
            // Unavailable is treated as final. It comes back when no salon id resolves or when the
            // by-id requests throw, so in those cases the phone path is not tried either.
            if (byId.Kind == CloudTicketLookupKind.Unavailable) return byId;
            // Not on the cloud, or this master has no pending tickets for the code.
            // Try the phone within the barcode instead.
        }

        // ToApiPhone receives the original scan string and does its own trimming. It returns null
        // for check-in ticket codes and for digit counts outside 10–15, and either case ends here
        // as Missing.
        string? phone = ToApiPhone(scanCode);
        if (string.IsNullOrWhiteSpace(phone)) return CloudTicketLookup.Missing();
        try
        {
            // Because ResolveConfiguredSalonId falls back to _lastSalonId, a salon learned from an
            // earlier scan also counts as preferred here when nothing is configured.
            string? preferred = ResolveConfiguredSalonId();
            // The candidate list puts the configured salon first, then the phone's memberships. An
            // empty list means no salon could be tried.
            var salonIds = await ResolveSalonIdsAsync(phone, cancellationToken).ConfigureAwait(false);
            if (salonIds.Count == 0) return CloudTicketLookup.Missing();

            foreach (string salonId in salonIds)
            {
                // GetVisitsAsync does not catch exceptions itself. A network or JSON failure from
                // any salon jumps to the catch below and yields Unavailable, even if later salons
                // were still untried.
                var visits = await GetVisitsAsync(salonId, phone, cancellationToken).ConfigureAwait(false);
                // PickTicket receives the raw scan as a hint. A ticket-like hint can select a
                // matching ticket, while a phone hint falls back to the newest ticket.
                var ticket = PickTicket(visits?.Tickets, scanCode ?? string.Empty);
                // A salon with no visits, a 404 or no pickable ticket is skipped. The first salon
                // that yields a ticket decides the result.
                if (ticket is null) continue;

                // The visit record's name and phone take precedence over the ticket's own fields.
                // The normalized phone fills in when the record has none.
                ticket.ClientName = visits?.Name ?? ticket.ClientName;
                ticket.ClientPhone = visits?.Phone ?? phone;
                // The sticky salon id is updated before the preferred-salon check. A ticket found
                // at a different salon therefore still changes which salon later writes resolve
                // to.
                _lastSalonId = salonId;
                // When a preferred salon exists and the match came from another salon, the caller
                // gets Foreign instead of the ticket. With no preferred salon, the match is
                // returned as Ok.
                if (!string.IsNullOrWhiteSpace(preferred)
                    && !string.Equals(preferred, salonId, StringComparison.OrdinalIgnoreCase))
                    return CloudTicketLookup.Foreign();
                return CloudTicketLookup.Ok(ticket);
            }

            return CloudTicketLookup.Missing();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return CloudTicketLookup.Unavailable();
        }
    }

    /// <summary>
    /// Looks up a ticket by code at the resolved salon only. Without a salon id it returns
    /// Unavailable, which GetTicketAsync treats as final. Each alias of the code is tried in turn.
    /// Missing is returned once every alias has produced 404, another failure status, a skipped 409
    /// or an empty body.
    /// </summary>
    private async Task<CloudTicketLookup> GetTicketByIdAsync(string scanCode, CancellationToken cancellationToken)
    {
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return CloudTicketLookup.Unavailable();

        // Aliases receives the configured salon name alongside the code. Blank aliases are dropped
        // and duplicates are removed case-insensitively, so each distinct form is requested once.
        var candidates = SalonCheckinTicketCode.Aliases(scanCode, ResolveConfiguredSalonName())
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // When no alias survives, the trimmed scan itself is the single candidate, so at least one
        // request is always made.
        if (candidates.Count == 0) candidates.Add(scanCode.Trim());

        try
        {
            foreach (string candidate in candidates)
            {
                // Both path segments are escaped, so characters such as "/" or "#" in an alias
                // stay inside one segment.
                using var response = await _http.GetAsync(
                    $"api/saloncheckin/{Uri.EscapeDataString(salonId!)}/ticket/{Uri.EscapeDataString(candidate)}",
                    cancellationToken).ConfigureAwait(false);

                // A 409 is final only for a full check-in ticket whose parsed prefix is longer
                // than two characters. Short sequences, non-check-in codes and codes with a prefix
                // of two characters or fewer move on to the next alias instead.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    if (SalonCheckinTicketCode.IsShortSequence(scanCode)
                        || !SalonCheckinTicketCode.IsCheckinTicket(scanCode)
                        || (SalonCheckinTicketCode.TryParse(SalonCheckinTicketCode.Compact(scanCode), out string conflictPrefix, out _, out _)
                            && conflictPrefix.Length <= 2))
                    {
                        continue;
                    }
                    return CloudTicketLookup.Foreign();
                }
                // A 404 and any other non-success status both advance to the next alias. An alias
                // that fails never ends the search on its own.
                if (response.StatusCode == HttpStatusCode.NotFound) continue;
                if (!response.IsSuccessStatusCode) continue;

                var ticket = await response.Content.ReadFromJsonAsync<CloudTicketDto>(cancellationToken: cancellationToken).ConfigureAwait(false);
                // A body that deserializes to null or lacks a TicketId counts as no match.
                if (ticket is null || string.IsNullOrWhiteSpace(ticket.TicketId)) continue;
                // Only a successful by-id hit records the salon id.
                _lastSalonId = salonId;
                return CloudTicketLookup.Ok(ticket);
            }
            return CloudTicketLookup.Missing();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return CloudTicketLookup.Unavailable();
        }
    }

    /// <summary>
    /// Returns null for 404 and other failure statuses. Exceptions and JSON errors are left to the
    /// caller, whose catch maps them to Unavailable.
    /// </summary>
    private async Task<CloudVisitsDto?> GetVisitsAsync(string salonId, string phone, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(
            $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/visits/{Uri.EscapeDataString(phone)}",
            cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode) return null;

        return await response.Content.ReadFromJsonAsync<CloudVisitsDto>(cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolution order is options.SalonId (trimmed), then SalonCheckinSalonIdSource.Read(), then
    /// the sticky _lastSalonId. Only the options value is trimmed here. Null comes back when all
    /// three are absent.
    /// </summary>
    private string? ResolveConfiguredSalonId()
    {
        if (!string.IsNullOrWhiteSpace(_options.SalonId))
            return _options.SalonId.Trim();

        return SalonCheckinSalonIdSource.Read() ?? _lastSalonId;
    }

    /// <summary>
    /// Supplies the salon name that GetTicketByIdAsync passes to SalonCheckinTicketCode.Aliases.
    /// </summary>
    private static string? ResolveConfiguredSalonName() => SalonCheckinSalonIdSource.ReadSalonName();

    /// <summary>
    /// Write notifications resolve their salon through the same chain as reads, so they can also
    /// land on the sticky id.
    /// </summary>
    private string? ResolveSalonIdForWrite() => ResolveConfiguredSalonId();

    /// <summary>
    /// Builds the ordered list of salons to search for a phone. The resolved salon comes first,
    /// followed by each membership not already present, compared case-insensitively. Blank
    /// membership ids are skipped, so the list can be empty.
    /// </summary>
    private async Task<List<string>> ResolveSalonIdsAsync(string phone, CancellationToken cancellationToken)
    {
        var ids = new List<string>();
        string? explicitId = ResolveConfiguredSalonId();
        if (!string.IsNullOrWhiteSpace(explicitId))
            ids.Add(explicitId);

        var memberships = await GetClientSalonsAsync(phone, cancellationToken).ConfigureAwait(false);
        foreach (var salon in memberships)
        {
            if (string.IsNullOrWhiteSpace(salon.SalonId)) continue;
            if (ids.Any(id => id.Equals(salon.SalonId, StringComparison.OrdinalIgnoreCase))) continue;
            ids.Add(salon.SalonId);
        }

        return ids;
    }

    /// <summary>
    /// Asks which salons know this phone. Failure statuses, a null body and non-cancellation
    /// exceptions all become an empty list, so a membership outage only narrows the search to the
    /// configured salon.
    /// </summary>
    private async Task<List<CloudSalonMembershipDto>> GetClientSalonsAsync(string phone, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync(
                $"api/saloncheckin/client/{Uri.EscapeDataString(phone)}/salons",
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new List<CloudSalonMembershipDto>();

            return await response.Content.ReadFromJsonAsync<List<CloudSalonMembershipDto>>(cancellationToken: cancellationToken).ConfigureAwait(false)
                   ?? new List<CloudSalonMembershipDto>();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new List<CloudSalonMembershipDto>();
        }
    }

    /// <summary>
    /// Chooses one ticket from a visit list; an empty or null list gives null. A hint that does not
    /// look like a phone is first matched with SalonCheckinTicketCode.SameTicket. Otherwise, or
    /// when nothing matches, the ticket with the latest Timestamp wins.
    /// </summary>
    private static CloudTicketDto? PickTicket(IReadOnlyList<CloudTicketDto>? tickets, string scanCode)
    {
        if (tickets is null || tickets.Count == 0) return null;

        string hint = (scanCode ?? string.Empty).Trim();
        if (!IsLikelyPhone(hint))
        {
            var byId = tickets.FirstOrDefault(t => SalonCheckinTicketCode.SameTicket(hint, t.TicketId));
            if (byId is not null) return byId;
        }

        // OrderByDescending is stable, so when timestamps tie, the ticket earlier in the list is
        // chosen.
        return tickets.OrderByDescending(t => t.Timestamp).FirstOrDefault();
    }

    /// <summary>
    /// Treats text as a phone when it holds 10 or 11 digits and carries none of the ticket markers
    /// or a leading "{". For example "555-123-4567" has 10 digits and no marker, so it is a phone,
    /// while "T-5551234567" is not.
    /// </summary>
    private static bool IsLikelyPhone(string value)
    {
        string text = value ?? string.Empty;
        string digits = new(text.Where(char.IsDigit).ToArray());
        if (digits.Length is < 10 or > 11) return false;
        return !SalonCheckinTicketCode.IsCheckinTicket(text)
               && !SalonCheckinTicketCode.IsShortSequence(text)
               && !text.StartsWith("T-", StringComparison.OrdinalIgnoreCase)
               && !text.StartsWith("APT-", StringComparison.OrdinalIgnoreCase)
               && !text.StartsWith("CHECKIN:", StringComparison.OrdinalIgnoreCase)
               && !text.StartsWith('{');
    }

    /// <summary>
    /// Normalizes a scan to the ten-digit phone the API routes expect. A "CHECKIN:" prefix is
    /// removed first. A JSON object's "phone" property replaces the text when present, and
    /// malformed JSON keeps the raw text. Only digits are then kept and must number 10–15.
    /// </summary>
    private static string? ToApiPhone(string scanCode)
    {
        string trimmed = (scanCode ?? string.Empty).Trim();
        if (trimmed.StartsWith("CHECKIN:", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed["CHECKIN:".Length..];
        // Check-in ticket codes never produce a phone. Returning null here makes GetTicketAsync
        // report Missing.
        if (SalonCheckinTicketCode.IsCheckinTicket(trimmed)) return null;
        if (trimmed.StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                if (doc.RootElement.TryGetProperty("phone", out var p))
                    trimmed = p.GetString() ?? trimmed;
            }
            catch
            {
                // keep raw
            }
        }

        string digits = new(trimmed.Where(char.IsDigit).ToArray());
        if (digits.Length is < 10 or > 15) return null;
        // A leading 1 on 11 or more digits is treated as a country code and dropped. For example
        // "CHECKIN:+1 (555) 123-4567" yields "15551234567" and then "5551234567".
        if (digits.Length >= 11 && digits.StartsWith('1')) digits = digits[1..];
        if (digits.Length < 10) return null;
        // For longer numbers only the last ten digits survive. For example 12 digits
        // "445551234567" does not start with 1 and becomes "5551234567".
        return digits[^10..];
    }

    /// <summary>
    /// Posts a check-in event for the resolved salon and returns quietly when disabled or when no
    /// salon resolves. Failures are swallowed, so callers cannot tell whether the event arrived.
    /// </summary>
    public async Task NotifyCheckInAsync(string ticketId, string? clientId, string phone, string displayName, CancellationToken cancellationToken = default)
    {
        if (!_enabled) return;
        string? salonId = ResolveSalonIdForWrite();
        if (string.IsNullOrWhiteSpace(salonId)) return;
        // When no client id is given, the ticket id is sent in its place, so the clientId field is
        // never blank.
        var body = new { salonNumber = salonId, clientId = string.IsNullOrWhiteSpace(clientId) ? ticketId : clientId,
                          type = "CheckIn", timestamp = DateTime.UtcNow, phone, displayName, ticketId };
        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/events/checkin", body,
                cancellationToken).ConfigureAwait(false);
            // The status is read but not acted on. A failed post looks the same to the caller as a
            // successful one.
            _ = response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Offline / cloud down — the booking already exists locally.
        }
    }

    /// <summary>
    /// Posts a technician turn-completion record with revenue, tip and duration. It returns
    /// silently when disabled or when no salon resolves, and transport failures are swallowed.
    /// </summary>
    public async Task NotifyCompleteAsync(string technicianId, string ticketId, string serviceId,
        decimal revenue, decimal tip, int durationMinutes, CancellationToken cancellationToken = default)
    {
        if (!_enabled) return;
        string? salonId = ResolveSalonIdForWrite();
        if (string.IsNullOrWhiteSpace(salonId)) return;
        var body = new { technicianId, ticketId, serviceId, revenue, tip, durationMinutes };
        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/turn/complete", body,
                cancellationToken).ConfigureAwait(false);
            _ = response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Completion stays authoritative locally; analytics catch up later.
        }
    }

    /// <summary>
    /// Maps the older update signature onto PublishDeskTicketAsync. newService becomes serviceName,
    /// newPrice becomes price and clientName is always null.
    /// </summary>
    public Task UpdateTicketAsync(string ticketId, string? status = null, string? technicianName = null,
        string? newService = null, decimal newPrice = 0, CancellationToken cancellationToken = default) =>
        PublishDeskTicketAsync(ticketId, status, technicianName, null, newService, newPrice, cancellationToken);

    /// <summary>
    /// Pushes one ticket's desk state to the cloud so the phone view can show it. The call returns
    /// early for a blank ticket id, a disabled client or an unresolved salon. The ticket id is
    /// trimmed and escaped into the path.
    /// </summary>
    public async Task PublishDeskTicketAsync(string ticketId, string? status, string? technicianName, string? clientName,
        string? serviceName, decimal price, CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(ticketId)) return;
        string? salonId = ResolveSalonIdForWrite();
        if (string.IsNullOrWhiteSpace(salonId)) return;
        // A missing service name marks the ticket as a consultation. In that case services is sent
        // as an empty array; when a service is present, services is null.
        var body = new
        {
            status,
            technicianName,
            serviceName,
            price,
            clientName,
            isConsultation = string.IsNullOrWhiteSpace(serviceName),
            services = string.IsNullOrWhiteSpace(serviceName)
                ? Array.Empty<object>()
                : null
        };
        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/ticket/{Uri.EscapeDataString(ticketId.Trim())}",
                body,
                cancellationToken).ConfigureAwait(false);
            _ = response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Ticket state is authoritative on the desk; phone display heals on the next heartbeat.
        }
    }

    /// <summary>
    /// Polls checkouts created on mobile that still await the desk. Every failure path yields an
    /// empty array, so "nothing pending" and "cloud unreachable" look the same to the caller.
    /// </summary>
    public async Task<IReadOnlyList<CloudMobileCheckoutDto>> GetPendingMobileCheckoutsAsync(CancellationToken cancellationToken = default)
    {
        if (!_enabled) return Array.Empty<CloudMobileCheckoutDto>();
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return Array.Empty<CloudMobileCheckoutDto>();

        try
        {
            using var response = await _http.GetAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/mobile-checkouts?pending=true",
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return Array.Empty<CloudMobileCheckoutDto>();
            return await response.Content.ReadFromJsonAsync<List<CloudMobileCheckoutDto>>(CatalogJson, cancellationToken).ConfigureAwait(false)
                   ?? new List<CloudMobileCheckoutDto>();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Array.Empty<CloudMobileCheckoutDto>();
        }
    }

    /// <summary>
    /// Acknowledges one mobile checkout, optionally linking the desk turn id and a note. True means
    /// the server returned a success status; a blank id, missing salon or transport failure gives
    /// false.
    /// </summary>
    public async Task<bool> AckMobileCheckoutAsync(
        string checkoutId,
        int? deskTurnId,
        string? note,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(checkoutId)) return false;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return false;

        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/mobile-checkouts/{Uri.EscapeDataString(checkoutId.Trim())}/ack",
                new { deskTurnId, note },
                cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Polls pending mobile clock punches in the same way as checkouts. Any failure returns an
    /// empty array.
    /// </summary>
    public async Task<IReadOnlyList<CloudMobileTimeClockDto>> GetPendingMobileTimeClockAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_enabled) return Array.Empty<CloudMobileTimeClockDto>();
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return Array.Empty<CloudMobileTimeClockDto>();

        try
        {
            using var response = await _http.GetAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/time-clock?pending=true",
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return Array.Empty<CloudMobileTimeClockDto>();
            return await response.Content.ReadFromJsonAsync<List<CloudMobileTimeClockDto>>(CatalogJson, cancellationToken).ConfigureAwait(false)
                   ?? new List<CloudMobileTimeClockDto>();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Array.Empty<CloudMobileTimeClockDto>();
        }
    }

    /// <summary>
    /// Acknowledges one mobile clock punch by trimmed id. Only a success status returns true.
    /// </summary>
    public async Task<bool> AckMobileTimeClockAsync(
        string punchId,
        string? note,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(punchId)) return false;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return false;

        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/time-clock/{Uri.EscapeDataString(punchId.Trim())}/ack",
                new { note },
                cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uploads a technician's snapshot for one calendar day. The time of day is dropped, so the
    /// path and the body's Day field both read yyyy-MM-dd. The caller's snapshot object is changed
    /// in place: SalonId and Day are overwritten before sending.
    /// </summary>
    public async Task<bool> PutTechnicianDayAsync(
        string techKey,
        DateTime day,
        CloudTechnicianDaySnapshotDto snapshot,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(techKey) || snapshot is null) return false;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return false;

        try
        {
            snapshot.SalonId = salonId;
            snapshot.Day = day.Date.ToString("yyyy-MM-dd");
            using var response = await _http.PutAsJsonAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/technician-day/{Uri.EscapeDataString(techKey.Trim())}/{day.Date:yyyy-MM-dd}",
                snapshot,
                CatalogJson,
                cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads back the snapshot stored for a technician and day, using the same yyyy-MM-dd path as
    /// the upload. A non-success status, a disabled client or an error gives null.
    /// </summary>
    public async Task<CloudTechnicianDaySnapshotDto?> GetTechnicianDayAsync(
        string techKey,
        DateTime day,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(techKey)) return null;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return null;

        try
        {
            using var response = await _http.GetAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/technician-day/{Uri.EscapeDataString(techKey.Trim())}/{day.Date:yyyy-MM-dd}",
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<CloudTechnicianDaySnapshotDto>(CatalogJson, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Revokes or restores mobile access for a staff phone at the resolved salon. True only on a
    /// success status.
    /// </summary>
    public async Task<bool> SetStaffMobileAccessAsync(
        string phone, string? name, bool blocked, CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(phone)) return false;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return false;

        // The blocked flag chooses the endpoint instead of being sent in the body.
        string path = blocked ? "revoke" : "restore";
        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/staff-mobile/{path}",
                new { phone, name },
                cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends the payment rails config unchanged as a PUT for the resolved salon. A null config
    /// returns false without a request.
    /// </summary>
    public async Task<bool> PushPaymentRailsAsync(PaymentRailsConfig config, CancellationToken cancellationToken = default)
    {
        if (!_enabled || config is null) return false;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return false;
        try
        {
            using var response = await _http.PutAsJsonAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/payment-rails",
                config,
                cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends the result of config.Normalize() rather than the object itself. The caller's instance
    /// is what gets normalized, not a value prepared separately here.
    /// </summary>
    public async Task<bool> PushClockSecurityAsync(MobileClockSecurityConfig config, CancellationToken cancellationToken = default)
    {
        if (!_enabled || config is null) return false;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return false;
        try
        {
            using var response = await _http.PutAsJsonAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/clock-security",
                config.Normalize(),
                cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Posts a staff inbox request as-is to the resolved salon. True on a success status only.
    /// </summary>
    public async Task<bool> PushStaffInboxAsync(StaffInboxPushRequest request, CancellationToken cancellationToken = default)
    {
        if (!_enabled || request is null) return false;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return false;
        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/staff-inbox",
                request,
                cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the salon catalog from the profile route with the catalog JSON options. Any failure
    /// gives null.
    /// </summary>
    public async Task<CloudSalonCatalogDto?> GetCatalogAsync(CancellationToken cancellationToken = default)
    {
        if (!_enabled) return null;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return null;

        try
        {
            using var response = await _http.GetAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId.Trim())}/profile",
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var dto = await response.Content.ReadFromJsonAsync<CloudSalonCatalogDto>(CatalogJson, cancellationToken).ConfigureAwait(false);
            // A profile without its own SalonId is stamped with the id used in the request, so
            // callers always see which salon the catalog belongs to.
            if (dto is not null && string.IsNullOrWhiteSpace(dto.SalonId))
                dto.SalonId = salonId;
            return dto;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uploads the catalog, taking the salon id from resolution rather than from catalog.SalonId.
    /// Only the listed catalog fields are copied into the body. Returns true on the first route
    /// that succeeds.
    /// </summary>
    public async Task<bool> PushCatalogAsync(CloudSalonCatalogDto catalog, CancellationToken cancellationToken = default)
    {
        if (!_enabled) return false;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return false;

        try
        {
            // Cloud API mounts catalog under /catalog; tolerate /profile if an older worker build is deployed.
            var body = new
            {
                salonId = salonId,
                salonName = catalog.SalonName,
                salonPhone = catalog.SalonPhone,
                salonAddress = catalog.SalonAddress,
                salonHours = catalog.SalonHours,
                timeZoneId = catalog.TimeZoneId,
                technicians = catalog.Technicians,
                categories = catalog.Categories,
                services = catalog.Services,
                upsells = catalog.Upsells
            };
            string encoded = Uri.EscapeDataString(salonId.Trim());
            // Routes are tried in order. A failure on /catalog moves on to /profile, and an
            // exception on either ends the loop with false.
            foreach (string path in new[]
                     {
                         $"api/saloncheckin/{encoded}/catalog",
                         $"api/saloncheckin/{encoded}/profile"
                     })
            {
                using var response = await _http.PostAsJsonAsync(path, body, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) return true;
            }

            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike most reads, this takes the salon id from the caller, not from resolution. A missing
    /// profile, a failure or a whitespace-only name gives null, and other names are returned
    /// trimmed.
    /// </summary>
    public async Task<string?> GetSalonNameAsync(string salonId, CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(salonId)) return null;
        try
        {
            using var response = await _http.GetAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId.Trim())}/profile",
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var profile = await response.Content.ReadFromJsonAsync<CloudSalonProfileDto>(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            string? name = profile?.SalonName?.Trim();
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tries up to three route shapes for one gift card code. The salon-scoped shape is added only
    /// when a salon id resolves. Each route's failure or exception moves on to the next, and null
    /// is returned when none yields a usable card.
    /// </summary>
    public async Task<CloudGiftCardDto?> LookupGiftCardAsync(string code, CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(code)) return null;
        string encoded = Uri.EscapeDataString(code.Trim());
        string? salonId = ResolveConfiguredSalonId();
        var paths = new List<string> { $"api/giftcards/{encoded}", $"api/giftcards/lookup?code={encoded}" };
        if (!string.IsNullOrWhiteSpace(salonId))
            paths.Add($"api/giftcards/{encoded}?salonId={Uri.EscapeDataString(salonId)}");

        foreach (string path in paths)
        {
            try
            {
                using var response = await _http.GetAsync(path, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) continue;
                var card = await response.Content.ReadFromJsonAsync<CloudGiftCardDto>(GiftCardJson, cancellationToken).ConfigureAwait(false);
                // A card counts as found when it has a positive ResolvedBalance or a non-blank
                // Code. A body that parses but has neither moves on to the next route.
                if (card is not null && (card.ResolvedBalance > 0 || !string.IsNullOrWhiteSpace(card.Code)))
                    return card;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Try next route shape.
            }
        }

        return null;
    }

    /// <summary>
    /// Reads appointments for the inclusive date range as yyyy-MM-dd strings. The POST list route
    /// is tried first, then three GET route shapes in order. Disabled or no salon gives an empty
    /// list, but all routes failing throws HttpRequestException.
    /// </summary>
    public async Task<IReadOnlyList<CloudAppointmentDto>> GetAppointmentsAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        if (!_enabled) return Array.Empty<CloudAppointmentDto>();
        string? salon = ResolveConfiguredSalonId();
        string fromYmd = from.Date.ToString("yyyy-MM-dd");
        string toYmd = to.Date.ToString("yyyy-MM-dd");
        if (string.IsNullOrWhiteSpace(salon)) return Array.Empty<CloudAppointmentDto>();

        var postList = await TryReadAppointmentListAsync(
                () => _http.PostAsJsonAsync("api/appointments/list", new
                {
                    salonId = salon,
                    from = fromYmd,
                    to = toYmd
                }, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        // A null result means the route failed. An empty list is a real answer and stops the
        // fallback chain.
        if (postList is not null) return postList;

        string encoded = Uri.EscapeDataString(salon);
        string[] paths =
        {
            $"api/appointments/salon/{encoded}/{fromYmd}/{toYmd}",
            $"api/appointments/range/{encoded}/{fromYmd}/{toYmd}",
            $"api/saloncheckin/{encoded}/appointments/{fromYmd}/{toYmd}"
        };

        foreach (string path in paths)
        {
            var list = await TryReadAppointmentListAsync(
                    () => _http.GetAsync(path, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);
            if (list is not null) return list;
        }

        // Throwing instead of returning empty lets callers tell "no appointments" apart from
        // "cloud unreachable".
        throw new HttpRequestException("Appointment API unreachable.");
    }

    /// <summary>
    /// Fetches appointments changed since a moment. A 404 gives null, other failure statuses throw,
    /// and the body may be either an envelope object or a bare array.
    /// </summary>
    public async Task<CloudAppointmentChangedDto?> GetChangedAppointmentsAsync(
        DateTime sinceUtc,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled) return null;
        string? salon = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salon)) return null;

        // An Unspecified kind is labelled UTC without shifting, while Local values are converted.
        // For example a Local 09:00 in a UTC-5 zone becomes 14:00 UTC.
        var since = sinceUtc.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(sinceUtc, DateTimeKind.Utc)
            : sinceUtc.ToUniversalTime();

        try
        {
            using var response = await _http.PostAsJsonAsync("api/appointments/changed", new
            {
                salonId = salon,
                since
            }, cancellationToken).ConfigureAwait(false);
            // A 404 gives null instead of an exception, so callers can treat a missing feed
            // differently from an outage.
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Appointment change feed returned {(int)response.StatusCode}.");

            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A body starting with "[" skips envelope parsing. Any other body is read as
            // CloudAppointmentChangedDto first.
            var envelope = body.TrimStart().StartsWith('[')
                ? null
                : JsonSerializer.Deserialize<CloudAppointmentChangedDto>(body, GiftCardJson);
            if (envelope is not null) return envelope;

            var bare = JsonSerializer.Deserialize<List<CloudAppointmentDto>>(body, GiftCardJson);
            // A bare array is wrapped with ServerTime and Revision set to the local clock's
            // current UTC time. A JSON null body yields an empty item list.
            return bare is null
                ? new CloudAppointmentChangedDto { Items = new(), ServerTime = DateTime.UtcNow, Revision = DateTime.UtcNow }
                : new CloudAppointmentChangedDto { Items = bare, ServerTime = DateTime.UtcNow, Revision = DateTime.UtcNow };
        }
        catch (HttpRequestException)
        {
            // HttpRequestException, including the one thrown for bad statuses above, passes
            // through unchanged. The next clause wraps every other non-cancellation error, JSON
            // errors included, into HttpRequestException.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new HttpRequestException("Appointment API unreachable.", ex);
        }
    }

    /// <summary>
    /// Runs one request and returns null whenever the route cannot be used, so callers can try the
    /// next. Accepted bodies are a bare array, or an object whose Items, Appointments or Data list
    /// is non-null, checked in that order.
    /// </summary>
    private async Task<IReadOnlyList<CloudAppointmentDto>?> TryReadAppointmentListAsync(
        Func<Task<HttpResponseMessage>> send,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await send().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A blank successful body means zero appointments, not failure.
            if (string.IsNullOrWhiteSpace(body)) return Array.Empty<CloudAppointmentDto>();
            try
            {
                var bare = JsonSerializer.Deserialize<List<CloudAppointmentDto>>(body, GiftCardJson);
                if (bare is not null) return bare;
            }
            catch
            {
                // Fall through to envelope / structure shapes.
            }
            // Reached when the body was not a bare array. An object with none of the three lists
            // falls through to null.
            var wrapped = JsonSerializer.Deserialize<CloudAppointmentListDto>(body, GiftCardJson);
            if (wrapped?.Items is not null) return wrapped.Items;
            if (wrapped?.Appointments is not null) return wrapped.Appointments;
            if (wrapped?.Data is not null) return wrapped.Data;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Try the next route shape.
        }

        return null;
    }

    /// <summary>
    /// Thin wrapper returning only the cloud id on success. Taken and Down both become null, so
    /// callers lose the conflict message.
    /// </summary>
    public async Task<string?> PushAppointmentAsync(CloudAppointmentDto appointment, CancellationToken cancellationToken = default)
    {
        var result = await PushAppointmentWriteAsync(appointment, cancellationToken).ConfigureAwait(false);
        return result.Kind == CloudWriteKind.Success ? result.CloudId : null;
    }

    /// <summary>
    /// Creates an appointment in the cloud. Down is returned when disabled, when ResolvedName is
    /// blank or when no salon resolves. The first successful route's response decides the result,
    /// and a 409 reports Taken straight away.
    /// </summary>
    public async Task<CloudAppointmentWriteResult> PushAppointmentWriteAsync(
        CloudAppointmentDto appointment,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(appointment.ResolvedName))
            return CloudAppointmentWriteResult.Down();

        string? salon = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salon)) return CloudAppointmentWriteResult.Down();

        // A default start falls back to the current local time.
        DateTime start = appointment.ResolvedStart == default ? DateTime.Now : appointment.ResolvedStart;
        // Duration prefers DurationMinutes. Otherwise it is derived from EndTime with a floor of
        // 15, else 60. For example EndTime 10:05 against start 10:00 gives 5, raised to 15;
        // EndTime 11:30 gives 90.
        int duration = appointment.DurationMinutes > 0
            ? appointment.DurationMinutes
            : appointment.EndTime != default
                ? Math.Max(15, (int)(AsLocal(appointment.EndTime) - start).TotalMinutes)
                : 60;

        var body = new
        {
            // Camel + aliases: the cloud may map appointment.id vs appointmentId.
            appointmentId = appointment.ResolvedId,
            id = appointment.ResolvedId,
            localId = appointment.LocalId,
            clientName = appointment.ResolvedName,
            name = appointment.ResolvedName,
            clientPhone = appointment.ResolvedPhone,
            phone = appointment.ResolvedPhone,
            serviceId = appointment.ServiceId,
            serviceName = appointment.ResolvedService,
            service = appointment.ResolvedService,
            technicianId = appointment.TechnicianId,
            technicianName = appointment.TechnicianName,
            scheduledTime = start,
            start,
            end = start.AddMinutes(duration),
            durationMinutes = duration,
            notes = appointment.Notes,
            source = appointment.Source,
            salonId = salon
        };

        // These hold the last route's status and message so the post-loop checks can choose
        // between Taken and Down.
        HttpStatusCode? lastStatus = null;
        string? lastMessage = null;
        // Two route shapes are tried in order. Failure statuses and exceptions on the first fall
        // through to the second.
        foreach (string path in new[] { "api/appointments", "api/appointments/create" })
        {
            try
            {
                using var response = await _http.PostAsJsonAsync(path, body, GiftCardJson, cancellationToken).ConfigureAwait(false);
                lastStatus = response.StatusCode;
                string payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // A conflict means the slot is taken. It returns immediately, with the server's
                // message when there is one or a fixed prompt otherwise.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    return CloudAppointmentWriteResult.Taken(
                        ReadApiMessage(payload) ?? "That time was just booked online. Pick another opening.");
                }
                if (!response.IsSuccessStatusCode)
                {
                    lastMessage = ReadApiMessage(payload);
                    continue;
                }
                try
                {
                    // The server's ResolvedId is preferred. An unparsable body or a blank id falls
                    // back to the caller's id, or to null when that is also blank.
                    var created = JsonSerializer.Deserialize<CloudAppointmentDto>(payload, GiftCardJson);
                    if (!string.IsNullOrWhiteSpace(created?.ResolvedId))
                        return CloudAppointmentWriteResult.Ok(created!.ResolvedId);
                }
                catch
                {
                    // Fall back to caller id below.
                }

                return CloudAppointmentWriteResult.Ok(
                    string.IsNullOrWhiteSpace(appointment.ResolvedId) ? null : appointment.ResolvedId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastMessage = ex.Message;
            }
        }

        // Reached when the last recorded status was 409 but the request did not return, such as
        // when reading its body threw.
        if (lastStatus == HttpStatusCode.Conflict)
        {
            return CloudAppointmentWriteResult.Taken(
                lastMessage ?? "That time was just booked online. Pick another opening.");
        }

        return CloudAppointmentWriteResult.Down();
    }

    /// <summary>
    /// Extracts a trimmed string "message" property from a JSON object body. Blank input,
    /// non-object roots, non-string values, whitespace text and unparsable text all give null.
    /// </summary>
    private static string? ReadApiMessage(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var msg)
                && msg.ValueKind == JsonValueKind.String)
            {
                string? text = msg.GetString();
                return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }
        }
        catch
        {
            // Plain-text body.
        }

        return null;
    }

    /// <summary>
    /// UTC values are converted to local time. Local and Unspecified values are only relabelled
    /// Local, with the clock reading kept, so an Unspecified 10:00 stays 10:00.
    /// </summary>
    private static DateTime AsLocal(DateTime value) =>
        value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : DateTime.SpecifyKind(value, DateTimeKind.Local);

    /// <summary>
    /// Publishes opening hours as minutes, week days, holidays and the technician roster with
    /// SalonDeskClock's time zone id. Null week day or holiday lists are sent as empty arrays, and
    /// each tuple becomes a named JSON object.
    /// </summary>
    public async Task<bool> PushBookingScheduleAsync(
        int openMinutes,
        int closeMinutes,
        IReadOnlyList<(string Id, string Name, bool Enabled, string Turns, bool Active)> technicians,
        IReadOnlyList<CloudBookingWeekDay>? weekDays = null,
        IReadOnlyList<CloudBookingHoliday>? holidays = null,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled) return false;
        string? salon = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salon)) return false;

        try
        {
            using var response = await _http.PutAsJsonAsync(
                $"api/appointments/schedule/{Uri.EscapeDataString(salon)}",
                new
                {
                    openMinutes,
                    closeMinutes,
                    timeZoneId = SalonDeskClock.PublishTimeZoneId(),
                    weekDays = weekDays ?? [],
                    holidays = holidays ?? [],
                    technicians = technicians.Select(t => new
                    {
                        id = t.Id,
                        name = t.Name,
                        enabled = t.Enabled,
                        turns = t.Turns,
                        active = t.Active
                    }).ToList()
                },
                GiftCardJson,
                cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Marks a remote appointment checked in by external id, local id or both. It returns false
    /// only when disabled or when both ids are blank. The salon id is sent even if it resolves to
    /// null.
    /// </summary>
    public async Task<bool> CheckInRemoteAppointmentAsync(string? externalId, string? localId, CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(externalId) && string.IsNullOrWhiteSpace(localId)) return false;
        try
        {
            using var response = await _http.PostAsJsonAsync("api/appointments/check-in", new
            {
                appointmentId = externalId,
                localId,
                salonId = ResolveConfiguredSalonId()
            }, GiftCardJson, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Cancels a remote appointment by external id. The salon id, possibly null, goes in the body.
    /// </summary>
    public async Task<bool> CancelRemoteAppointmentAsync(string? externalId, CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(externalId)) return false;
        try
        {
            using var response = await _http.PostAsJsonAsync("api/appointments/cancel", new
            {
                appointmentId = externalId,
                salonId = ResolveConfiguredSalonId()
            }, GiftCardJson, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Issues a gift card in the cloud. Amount is used when positive, otherwise InitialValue; a
    /// card with neither positive returns Down without a request. A blank source is sent as "DESK".
    /// </summary>
    public async Task<CloudGiftCardWriteResult> SellGiftCardAsync(CloudGiftCardDto card, CancellationToken cancellationToken = default)
    {
        if (!_enabled || (card.Amount <= 0 && card.InitialValue <= 0)) return CloudGiftCardWriteResult.Down();
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return CloudGiftCardWriteResult.Down();

        try
        {
            using var response = await _http.PostAsJsonAsync("api/giftcards", new
            {
                salonId,
                localId = card.LocalId,
                code = card.Code,
                amount = card.Amount > 0 ? card.Amount : card.InitialValue,
                source = string.IsNullOrWhiteSpace(card.Source) ? "DESK" : card.Source,
                purchaserName = card.PurchaserName,
                purchaserPhone = card.PurchaserPhone,
                recipientName = card.RecipientName,
                recipientPhone = card.RecipientPhone,
                recipientEmail = card.RecipientEmail,
                message = card.Message,
                expiresAt = card.ExpiresAt
            }, GiftCardJson, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so a 409 can return the server's message.
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                return CloudGiftCardWriteResult.Taken(
                    ReadApiMessage(body) ?? "Gift card code is already issued.");
            }

            if (!response.IsSuccessStatusCode) return CloudGiftCardWriteResult.Down();
            // A success whose body deserializes to null still counts as Down.
            var saved = JsonSerializer.Deserialize<CloudGiftCardDto>(body, GiftCardJson);
            return saved is null ? CloudGiftCardWriteResult.Down() : CloudGiftCardWriteResult.Ok(saved);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return CloudGiftCardWriteResult.Down();
        }
    }

    /// <summary>
    /// Fetches gift cards changed since a moment, normalizing the time to UTC the same way as
    /// GetChangedAppointmentsAsync. Unlike that method, every failure here gives null rather than
    /// an exception.
    /// </summary>
    public async Task<CloudGiftCardChangedDto?> GetChangedGiftCardsAsync(DateTime sinceUtc, CancellationToken cancellationToken = default)
    {
        if (!_enabled) return null;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return null;

        var since = sinceUtc.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(sinceUtc, DateTimeKind.Utc)
            : sinceUtc.ToUniversalTime();

        try
        {
            using var response = await _http.PostAsJsonAsync("api/giftcards/changed", new
            {
                salonId,
                since
            }, GiftCardJson, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<CloudGiftCardChangedDto>(body, GiftCardJson);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lists all of the salon's gift cards. Null means failure, while an empty list is a valid
    /// answer.
    /// </summary>
    public async Task<IReadOnlyList<CloudGiftCardDto>?> ListGiftCardsAsync(CancellationToken cancellationToken = default)
    {
        if (!_enabled) return null;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return null;

        try
        {
            string path = $"api/giftcards?salonId={Uri.EscapeDataString(salonId)}";
            using var response = await _http.GetAsync(path, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<List<CloudGiftCardDto>>(body, GiftCardJson);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks a balance with a code and PIN. Only ASCII digits of the PIN are kept and exactly four
    /// must remain, so "12-34" is sent as "1234" while "123" or "12345" return null without a
    /// request.
    /// </summary>
    public async Task<CloudGiftCardBalanceDto?> CheckGiftCardBalanceAsync(
        string code,
        string pin,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(code)) return null;
        string digits = new string((pin ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        if (digits.Length != 4) return null;

        try
        {
            using var response = await _http.PostAsJsonAsync("api/giftcards/balance", new
            {
                salonId = ResolveConfiguredSalonId(),
                code = code.Trim(),
                pin = digits
            }, GiftCardJson, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<CloudGiftCardBalanceDto>(GiftCardJson, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Boolean view of RedeemGiftCardWriteAsync with no local id. Taken and Down both become false.
    /// </summary>
    public async Task<bool> RedeemRemoteGiftCardAsync(string code, decimal amount, CancellationToken cancellationToken = default)
    {
        var result = await RedeemGiftCardWriteAsync(code, amount, null, cancellationToken).ConfigureAwait(false);
        return result.Kind == CloudWriteKind.Success;
    }

    /// <summary>
    /// Redeems a positive amount from a card. The same localId is sent under both localId and
    /// checkoutLocalId. A 400, 404 or 409 is reported as Taken with the server message; other
    /// failures or an empty body are Down.
    /// </summary>
    public async Task<CloudGiftCardWriteResult> RedeemGiftCardWriteAsync(
        string code,
        decimal amount,
        string? localId = null,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(code) || amount <= 0)
            return CloudGiftCardWriteResult.Down();

        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return CloudGiftCardWriteResult.Down();

        try
        {
            using var response = await _http.PostAsJsonAsync("api/giftcards/redeem", new
            {
                code,
                amount,
                salonId,
                localId,
                checkoutLocalId = localId
            }, GiftCardJson, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.BadRequest
                or HttpStatusCode.NotFound
                or HttpStatusCode.Conflict)
            {
                return CloudGiftCardWriteResult.Taken(
                    ReadApiMessage(body) ?? "Gift card could not be redeemed.");
            }

            if (!response.IsSuccessStatusCode) return CloudGiftCardWriteResult.Down();
            var card = JsonSerializer.Deserialize<CloudGiftCardDto>(body, GiftCardJson);
            return card is null ? CloudGiftCardWriteResult.Down() : CloudGiftCardWriteResult.Ok(card);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return CloudGiftCardWriteResult.Down();
        }
    }

    /// <summary>
    /// Voids an earlier redemption, sending redeemId under both redeemId and localId. Status
    /// handling matches the redeem call: 400, 404 and 409 are Taken, other failures Down.
    /// </summary>
    public async Task<CloudGiftCardWriteResult> VoidGiftCardWriteAsync(
        string code,
        string? redeemId = null,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(code)) return CloudGiftCardWriteResult.Down();

        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return CloudGiftCardWriteResult.Down();

        try
        {
            using var response = await _http.PostAsJsonAsync("api/giftcards/redeem/void", new
            {
                code,
                salonId,
                redeemId,
                localId = redeemId
            }, GiftCardJson, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.BadRequest
                or HttpStatusCode.NotFound
                or HttpStatusCode.Conflict)
            {
                return CloudGiftCardWriteResult.Taken(
                    ReadApiMessage(body) ?? "Gift card redeem could not be voided.");
            }

            if (!response.IsSuccessStatusCode) return CloudGiftCardWriteResult.Down();
            var card = JsonSerializer.Deserialize<CloudGiftCardDto>(body, GiftCardJson);
            return card is null ? CloudGiftCardWriteResult.Down() : CloudGiftCardWriteResult.Ok(card);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return CloudGiftCardWriteResult.Down();
        }
    }

    /// <summary>
    /// Sends an SMS through the wallet client, not through _http. Digits are taken from the phone,
    /// and exactly ten get a leading 1. For example "(555) 123-4567" becomes "+15551234567", while
    /// nine digits return false. The call also needs a session token and a salon id.
    /// </summary>
    public async Task<bool> SendSmsAsync(string phone, string message, CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(message)) return false;
        string digits = new(phone.Where(char.IsDigit).ToArray());
        if (digits.Length == 10) digits = "1" + digits;
        if (digits.Length < 11) return false;
        string toE164 = "+" + digits;
        string? authToken = _session.AuthToken;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(authToken) || string.IsNullOrWhiteSpace(salonId)) return false;

        try
        {
            var result = await _smsWallet.SendAsync(authToken, salonId, toE164, message.Trim(), cancellationToken)
                .ConfigureAwait(false);
            return result.Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends a plain-text email through the cloud. The only address check is that it contains "@";
    /// subject and body must be non-blank and are trimmed. True on a success status.
    /// </summary>
    public async Task<bool> SendEmailAsync(
        string to,
        string subject,
        string body,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace(subject) ||
            string.IsNullOrWhiteSpace(body))
            return false;
        if (!to.Contains('@', StringComparison.Ordinal)) return false;

        try
        {
            using var response = await _http.PostAsJsonAsync("api/email/send", new
            {
                to = to.Trim(),
                subject = subject.Trim(),
                body = body.Trim(),
                isHtml = false
            }, GiftCardJson, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the salon's marketing settings. Any failure or a disabled client gives null.
    /// </summary>
    public async Task<CloudMarketingSettingsDto?> GetMarketingSettingsAsync(CancellationToken cancellationToken = default)
    {
        if (!_enabled) return null;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return null;
        try
        {
            using var response = await _http.GetAsync(
                $"api/marketing/settings?salonId={Uri.EscapeDataString(salonId)}",
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<CloudMarketingSettingsDto>(GiftCardJson, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Saves marketing settings and returns the server's copy. The caller's object has its SalonId
    /// overwritten with the resolved id before sending.
    /// </summary>
    public async Task<CloudMarketingSettingsDto?> SaveMarketingSettingsAsync(
        CloudMarketingSettingsDto settings,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled) return null;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return null;
        settings.SalonId = salonId;
        try
        {
            using var response = await _http.PutAsJsonAsync("api/marketing/settings", settings, GiftCardJson, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<CloudMarketingSettingsDto>(GiftCardJson, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Upserts a client into the marketing list with opt-in always set to true and the source fixed
    /// as "desk". The birthday parts may be null.
    /// </summary>
    public async Task<bool> UpsertMarketingClientAsync(
        string phone,
        string name,
        int? birthdayMonth,
        int? birthdayDay,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled) return false;
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return false;
        try
        {
            using var response = await _http.PostAsJsonAsync("api/marketing/clients", new
            {
                salonId,
                phone,
                name,
                birthdayMonth,
                birthdayDay,
                marketingOptIn = true,
                source = "desk"
            }, GiftCardJson, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads clients with birthdays in the next 30 days, the window fixed in the query. Any failure
    /// gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CloudMarketingClientDto>> GetUpcomingBirthdaysAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_enabled) return Array.Empty<CloudMarketingClientDto>();
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return Array.Empty<CloudMarketingClientDto>();
        try
        {
            using var response = await _http.GetAsync(
                $"api/marketing/birthdays?salonId={Uri.EscapeDataString(salonId)}&days=30",
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return Array.Empty<CloudMarketingClientDto>();
            return await response.Content.ReadFromJsonAsync<List<CloudMarketingClientDto>>(GiftCardJson, cancellationToken)
                       .ConfigureAwait(false) ?? new();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Array.Empty<CloudMarketingClientDto>();
        }
    }

    /// <summary>
    /// Reads the salon's marketing send logs, returning an empty list on any failure.
    /// </summary>
    public async Task<IReadOnlyList<CloudMarketingLogDto>> GetMarketingLogsAsync(CancellationToken cancellationToken = default)
    {
        if (!_enabled) return Array.Empty<CloudMarketingLogDto>();
        string? salonId = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salonId)) return Array.Empty<CloudMarketingLogDto>();
        try
        {
            using var response = await _http.GetAsync(
                $"api/marketing/logs?salonId={Uri.EscapeDataString(salonId)}",
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return Array.Empty<CloudMarketingLogDto>();
            return await response.Content.ReadFromJsonAsync<List<CloudMarketingLogDto>>(GiftCardJson, cancellationToken)
                       .ConfigureAwait(false) ?? new();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Array.Empty<CloudMarketingLogDto>();
        }
    }

    /// <summary>
    /// Reads the salon's client directory. A 404 or a null body yields an empty directory stamped
    /// with the salon id, while other failures give null. That lets callers tell "no clients" apart
    /// from "unreachable".
    /// </summary>
    public async Task<CloudClientDirectoryDto?> GetSalonClientsAsync(CancellationToken cancellationToken = default)
    {
        if (!_enabled) return null;
        string? salon = ResolveConfiguredSalonId();
        if (string.IsNullOrWhiteSpace(salon)) return null;
        try
        {
            using var response = await _http.GetAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salon)}/clients",
                cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new CloudClientDirectoryDto { SalonId = salon };
            if (!response.IsSuccessStatusCode) return null;
            var directory = await response.Content.ReadFromJsonAsync<CloudClientDirectoryDto>(GiftCardJson, cancellationToken)
                .ConfigureAwait(false);
            return directory ?? new CloudClientDirectoryDto { SalonId = salon };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds an SMS promo text. The AI chat route is tried first and the marketing generator
    /// second. A disabled client or a request with neither prompt nor occasion gets Error
    /// "offline", and both routes failing gets Error "unreachable".
    /// </summary>
    public async Task<CloudPromoTemplateDto?> GeneratePromoTemplateAsync(
        string? prompt,
        string? occasion = null,
        string? language = null,
        string? salonName = null,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled) return new CloudPromoTemplateDto { Error = "offline" };
        if (string.IsNullOrWhiteSpace(prompt) && string.IsNullOrWhiteSpace(occasion))
            return new CloudPromoTemplateDto { Error = "offline" };

        // The idea is the prompt when present, else the occasion. The language defaults to "en".
        string idea = string.IsNullOrWhiteSpace(prompt) ? (occasion ?? string.Empty).Trim() : prompt.Trim();
        string lang = string.IsNullOrWhiteSpace(language) ? "en" : language.Trim();
        string occasionText = (occasion ?? string.Empty).Trim();
        // The opt-out line is chosen by language prefix, with "vi" and "es" having their own lines
        // and every other code using the English line. It is embedded in the system prompt as the
        // required ending.
        string optOut = lang.StartsWith("vi", StringComparison.OrdinalIgnoreCase) ? "Soạn STOP để tắt."
            : lang.StartsWith("es", StringComparison.OrdinalIgnoreCase) ? "Responda STOP para salir."
            : "Reply STOP to opt out.";
        string systemPrompt = "You write short nail salon SMS promotions for front-desk staff. "
                              + "Return ONLY the SMS body. No quotes, no markdown, no explanation. "
                              + "Max 240 characters. Use {hi} for the greeting and {salon} for the salon name. "
                              + $"End with \"{optOut}\" "
                              + "Tone: warm and professional. No ALL CAPS. At most one emoji.";
        // With an occasion the chat message becomes "occasion: idea". For example an occasion
        // "Holiday" and the prompt "20% off gel" give "Holiday: 20% off gel".
        string message = occasionText.Length == 0 ? idea : $"{occasionText}: {idea}";

        // The chat route returns non-null even for a recognized configuration failure, so the
        // marketing route runs only when chat is unreachable or returns nothing usable.
        var chat = await TryGenerateViaChatAsync(message, lang, systemPrompt, salonName, occasionText, cancellationToken)
            .ConfigureAwait(false);
        if (chat is not null) return chat;

        var marketing = await TryGenerateViaMarketingAsync(idea, occasionText, lang, salonName, cancellationToken)
            .ConfigureAwait(false);
        return marketing ?? new CloudPromoTemplateDto { Error = "unreachable" };
    }

    /// <summary>
    /// Calls the chat endpoint with the system prompt and a context of salon name and occasion. A
    /// failure status, an empty cleaned reply or an exception gives null, which lets the caller
    /// fall back.
    /// </summary>
    private async Task<CloudPromoTemplateDto?> TryGenerateViaChatAsync(
        string message,
        string language,
        string systemPrompt,
        string? salonName,
        string occasion,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("api/ai/chat", new
            {
                message,
                language,
                systemPrompt,
                context = new { salonName = (salonName ?? string.Empty).Trim(), occasion }
            }, GiftCardJson, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            var chat = await response.Content.ReadFromJsonAsync<CloudAiChatReplyDto>(GiftCardJson, cancellationToken)
                .ConfigureAwait(false);
            string body = CleanGeneratedSms(chat?.Reply);
            if (body.Length == 0) return null;
            // Replies that read like configuration errors are still returned as text, but with
            // FromAi false and Error "ai-config" so the desk can flag them.
            if (LooksLikeAiFailure(body))
                return new CloudPromoTemplateDto { Text = body, FromAi = false, Error = "ai-config" };

            return new CloudPromoTemplateDto { Text = body, FromAi = true };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    private async Task<CloudPromoTemplateDto?> TryGenerateViaMarketingAsync(
        string prompt,
        string occasion,
        string language,
        string? salonName,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("api/marketing/generate-template", new
            {
                salonId = ResolveConfiguredSalonId(),
                salonName = (salonName ?? string.Empty).Trim(),
                prompt,
                occasion,
                language
            }, GiftCardJson, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<CloudPromoTemplateDto>(GiftCardJson, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Strips surrounding quotes and backticks from the model's reply and caps its length for SMS
    /// use. A null reply gives an empty string, which the caller treats as no result.
    /// </summary>
    private static string CleanGeneratedSms(string? raw)
    {
        string text = (raw ?? string.Empty).Trim().Trim('"', '\'', '`');
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            var lines = text.Split('\n');
            text = string.Join('\n', lines.Skip(1).TakeWhile(line => !line.StartsWith("```", StringComparison.Ordinal))).Trim();
        }

        // Replies longer than 320 characters are cut to the first 320 and re-trimmed. A
        // 400-character reply keeps only its first 320.
        return text.Length <= 320 ? text : text[..320].Trim();
    }

    /// <summary>
    /// Flags a reply as an error message when it contains any of these phrases, matched
    /// case-insensitively anywhere in the text.
    /// </summary>
    private static bool LooksLikeAiFailure(string text) =>
        text.Contains("not configured", StringComparison.OrdinalIgnoreCase)
        || text.Contains("chua duoc cau hinh", StringComparison.OrdinalIgnoreCase)
        || text.Contains("deployment was not found", StringComparison.OrdinalIgnoreCase)
        || text.Contains("API key", StringComparison.OrdinalIgnoreCase)
        || text.Contains("request failed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both option sets only enable case-insensitive property matching. Keeping them separate lets
    /// catalog and gift card parsing diverge without touching each other's callers.
    /// </summary>
    private static readonly JsonSerializerOptions CatalogJson = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions GiftCardJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Shape of the per-salon visits response. PickTicket tolerates Tickets being null when the
    /// JSON sends null, and the empty-list default covers a missing property.
    /// </summary>
    private sealed class CloudVisitsDto
    {
        public string? SalonId { get; set; }
        public string? ClientId { get; set; }
        public string? Name { get; set; }
        public string? Phone { get; set; }
        public int Points { get; set; }
        public List<CloudTicketDto> Tickets { get; set; } = new();
    }

    /// <summary>
    /// One salon a phone belongs to. A blank SalonId is skipped when candidates are built.
    /// </summary>
    private sealed class CloudSalonMembershipDto
    {
        public string SalonId { get; set; } = string.Empty;
        public string? SalonName { get; set; }
    }

    private sealed class CloudAiChatReplyDto
    {
        public string? Reply { get; set; }
    }

    private sealed class CloudSalonProfileDto
    {
        public string? SalonName { get; set; }
    }
}
