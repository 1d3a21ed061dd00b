/*
 * Reaches a SalonCheckin kiosk over the local network, using the URL and PIN stored in salon
 * settings. TestConnectionAsync probes /local/health and then /local/clients with the PIN and
 * salon ID. It turns each failure into a user-facing message instead of throwing. GetTicketAsync
 * looks up a scanned code at /local/ticket and maps the JSON reply to a SalonCheckinLocalTicket,
 * returning null whenever anything is missing or fails. Both methods share one static HttpClient
 * and one case-insensitive JSON options instance.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SalonManagement.Configuration;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class KioskLanClient : IKioskLanClient
{
    /// <summary>
    /// Shared by all instances; when a request runs past 8 seconds it surfaces as
    /// TaskCanceledException, which TestConnectionAsync reports as a time-out.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON names bind to the PascalCase properties of
    /// LanTicketDto.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly ISalonSettingsRepository _settings;
    private readonly SalonCheckinApiOptions _apiOptions;

    public KioskLanClient(ISalonSettingsRepository settings, SalonCheckinApiOptions apiOptions)
    {
        _settings = settings;
        _apiOptions = apiOptions;
    }

    public async Task<KioskLanTestResult> TestConnectionAsync(
        string? urlOverride = null,
        string? pinOverride = null,
        CancellationToken cancellationToken = default)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        // Non-blank overrides take priority over stored settings, so values can be tested before
        // they are saved; both sources are trimmed.
        var pin = string.IsNullOrWhiteSpace(pinOverride)
            ? (settings.KioskLanPin ?? string.Empty).Trim()
            : pinOverride!.Trim();
        var url = ClientDirectoryService.NormalizeLanUrl(
            string.IsNullOrWhiteSpace(urlOverride) ? settings.KioskLanUrl : urlOverride);
        // An empty URL after normalization ends the test before any request is sent; the endpoint
        // paths are appended straight onto the normalized URL.
        if (url.Length == 0)
        {
            return new KioskLanTestResult
            {
                Message = "Enter the SalonCheckin Wi-Fi URL (example: http://192.168.1.50:5283)."
            };
        }

        if (pin.Length == 0)
        {
            return new KioskLanTestResult
            {
                Message = "Enter the SalonCheckin LAN PIN."
            };
        }

        try
        {
            // Health is checked first, so an unreachable or disabled kiosk is reported apart from
            // a PIN or salon problem.
            using var healthResponse = await Http
                .GetAsync($"{url}/local/health", cancellationToken)
                .ConfigureAwait(false);
            if (!healthResponse.IsSuccessStatusCode)
            {
                return new KioskLanTestResult
                {
                    Message =
                        $"Kiosk reachable but health failed ({(int)healthResponse.StatusCode}). Is SalonCheckin LAN pull on?"
                };
            }

            // A missing salon ID is sent as an empty query value rather than being left out.
            var salonId = Uri.EscapeDataString(
                SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions) ?? string.Empty);
            using var clientsRequest = new HttpRequestMessage(
                HttpMethod.Get,
                $"{url}/local/clients?salonId={salonId}&pin={Uri.EscapeDataString(pin)}");
            // The PIN goes both in the query string and in the X-Lan-Pin header;
            // TryAddWithoutValidation skips header value parsing.
            clientsRequest.Headers.TryAddWithoutValidation("X-Lan-Pin", pin);
            using var clientsResponse = await Http
                .SendAsync(clientsRequest, cancellationToken)
                .ConfigureAwait(false);

            // Statuses are checked from most specific to most general: 401 wrong PIN, 403 salon
            // mismatch, 503 LAN pull off, then any other non-success code.
            if (clientsResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new KioskLanTestResult
                {
                    Message = "Wrong LAN PIN. Copy the PIN from SalonCheckin → System settings."
                };
            }

            if (clientsResponse.StatusCode == HttpStatusCode.Forbidden)
            {
                return new KioskLanTestResult
                {
                    Message = "Salon ID does not match this check-in kiosk."
                };
            }

            if (clientsResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                return new KioskLanTestResult
                {
                    Message = "LAN pull is off on SalonCheckin. Turn it on, then test again."
                };
            }

            if (!clientsResponse.IsSuccessStatusCode)
            {
                return new KioskLanTestResult
                {
                    Message =
                        $"PIN check failed ({(int)clientsResponse.StatusCode}). Confirm URL and that SalonCheckin is running."
                };
            }

            return new KioskLanTestResult
            {
                Ok = true,
                Message = "SalonCheckin LAN OK — desk can pull tickets when cloud is down."
            };
        }
        catch (TaskCanceledException)
        {
            // Cancellation through the caller's token also raises TaskCanceledException and gets
            // this same time-out message.
            return new KioskLanTestResult
            {
                Message = "Timed out. Same Wi-Fi? Is SalonCheckin running with LAN pull on?"
            };
        }
        catch (HttpRequestException)
        {
            return new KioskLanTestResult
            {
                Message = "Cannot reach SalonCheckin. Check the Wi-Fi URL and that the kiosk PC is on."
            };
        }
        catch (Exception ex)
        {
            // Any other failure is reported with its exception message instead of propagating.
            return new KioskLanTestResult { Message = "LAN test failed: " + ex.Message };
        }
    }

    public async Task<SalonCheckinLocalTicket?> GetTicketAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        // A null or blank scan returns null before settings are read.
        var scan = (code ?? string.Empty).Trim();
        if (scan.Length == 0)
            return null;

        try
        {
            var settings = await _settings.GetAsync().ConfigureAwait(false);
            var pin = (settings.KioskLanPin ?? string.Empty).Trim();
            var url = ClientDirectoryService.NormalizeLanUrl(settings.KioskLanUrl);
            // No overrides exist here, so a missing stored URL or PIN quietly yields null.
            if (url.Length == 0 || pin.Length == 0)
                return null;

            var salonId = Uri.EscapeDataString(
                SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions) ?? string.Empty);
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"{url}/local/ticket?code={Uri.EscapeDataString(scan)}&salonId={salonId}&pin={Uri.EscapeDataString(pin)}");
            request.Headers.TryAddWithoutValidation("X-Lan-Pin", pin);
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Any non-success status, such as an unknown code, gives null rather than an error.
            if (!response.IsSuccessStatusCode)
                return null;

            var dto = await response.Content
                .ReadFromJsonAsync<LanTicketDto>(Json, cancellationToken)
                .ConfigureAwait(false);
            // A reply is usable only with a ticket number or a barcode value; since && binds
            // tighter than ||, this reads as "dto is null, or both are blank".
            if (dto is null || string.IsNullOrWhiteSpace(dto.TicketNumber) && string.IsNullOrWhiteSpace(dto.BarcodeValue))
                return null;

            // When only the barcode came back, the display number is derived from the scanned code
            // instead.
            var ticketNumber = string.IsNullOrWhiteSpace(dto.TicketNumber)
                ? SalonCheckinTicketCode.DisplayNumber(scan)
                : dto.TicketNumber.Trim();

            // Gaps are filled with defaults: a blank name becomes "Guest" and a blank status
            // becomes "CheckedIn". The phone keeps only digits, e.g. "(555) 123-4567" becomes
            // "5551234567".
            return new SalonCheckinLocalTicket
            {
                TicketNumber = ticketNumber,
                BarcodeValue = dto.BarcodeValue ?? string.Empty,
                CustomerName = string.IsNullOrWhiteSpace(dto.CustomerName) ? "Guest" : dto.CustomerName.Trim(),
                CustomerPhone = new string((dto.CustomerPhone ?? string.Empty).Where(char.IsDigit).ToArray()),
                ServiceName = FirstService(dto.ServiceName, dto.ServicesText),
                TechnicianName = dto.TechnicianName ?? string.Empty,
                Status = string.IsNullOrWhiteSpace(dto.Status) ? "CheckedIn" : dto.Status,
                TotalPrice = dto.TotalPrice,
                Timestamp = dto.Timestamp
            };
        }
        catch
        {
            // Settings, network and JSON failures all collapse to null, the same result as a code
            // that was not found.
            return null;
        }
    }

    /// <summary>
    /// Prefers the single service name; otherwise takes the first comma-separated entry, e.g.
    /// "Manicure, Pedicure" gives "Manicure".
    /// </summary>
    private static string FirstService(string? service, string? servicesText)
    {
        if (!string.IsNullOrWhiteSpace(service))
            return service.Trim();
        if (string.IsNullOrWhiteSpace(servicesText))
            return string.Empty;
        return servicesText.Split(',')[0].Trim();
    }

    /// <summary>
    /// Fields absent from the JSON leave TotalPrice at 0 and Timestamp at the default DateTime.
    /// </summary>
    private sealed class LanTicketDto
    {
        public string? TicketNumber { get; set; }
        public string? BarcodeValue { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public string? ServiceName { get; set; }
        public string? ServicesText { get; set; }
        public string? TechnicianName { get; set; }
        public string? Status { get; set; }
        public decimal TotalPrice { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
