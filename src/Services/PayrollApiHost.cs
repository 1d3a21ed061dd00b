/*
 * Hosts a read-only JSON API on the loopback address that exposes payroll data from
 * IPayrollApiService. Start launches RunAsync in the background, which reads the settings once,
 * binds an HttpListener and hands each incoming request to HandleAsync on its own task. Stop
 * cancels the loop, stops the listener and clears the state so Start can run again. HandleAsync
 * answers preflight requests, checks the optional shared key, maps the lower-cased path to a
 * service call run through SalonDbGate, and writes the result with WriteAsync.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using SalonManagement.Data;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Runs the payroll HTTP API on `http://127.0.0.1:PORT/` when payroll API is enabled.
/// Read-only: this PC's salon data → local QuickBooks bridge (staff Settings).
/// </summary>
public sealed class PayrollApiHost : IPayrollApiHost, IDisposable
{
    /// <summary>
    /// Outgoing property names are written in camelCase, and incoming names are matched without
    /// regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly IPayrollApiService _api;
    private readonly ISalonSettingsRepository _settings;
    private readonly IAuditService _audit;
    private readonly SalonDbGate _gate;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public bool IsListening => _listener?.IsListening == true;
    public string? ListenUrl { get; private set; }

    public PayrollApiHost(
        IPayrollApiService api,
        ISalonSettingsRepository settings,
        IAuditService audit,
        SalonDbGate gate)
    {
        _api = api;
        _settings = settings;
        _audit = audit;
        _gate = gate;
    }

    public void Start()
    {
        // A second Start while a loop exists does nothing; Stop resets _loop so a restart is
        // possible.
        if (_loop is not null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    public void Stop()
    {
        // Cancelling the token ends the WaitAsync in RunAsync, so the loop exits through the
        // OperationCanceledException handler.
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _loop = null;
        ListenUrl = null;
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            // Settings are read once per start, so a changed port, enable flag or key only takes
            // effect after Stop and Start.
            var settings = await _settings.GetAsync();
            if (!settings.PayrollApiEnabled)
            {
                return;
            }

            // Falls back to 5088 when the stored port is zero, negative or outside the accepted
            // range.
            var port = settings.PayrollApiPort is > 0 and < 65535 ? settings.PayrollApiPort : 5088;
            var url = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            _listener = listener;
            ListenUrl = url;
            // The audit write goes through the gate like the other database work.
            await _gate.RunAsync(() => _audit.LogAsync("PayrollApiStarted", url));

            while (!token.IsCancellationRequested && listener.IsListening)
            {
                var context = await listener.GetContextAsync().WaitAsync(token);
                // Not awaited, so the loop accepts the next connection while earlier requests are
                // still being answered.
                _ = Task.Run(() => HandleAsync(context, settings.PayrollApiKey), token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await _gate.RunAsync(() => _audit.LogAsync("PayrollApiFailed", ex.Message));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx, string? apiKey)
    {
        try
        {
            // Preflight requests get an empty 204 before the key check.
            if (ctx.Request.HttpMethod == "OPTIONS")
            {
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }

            // With no key configured, every request is served without a header check.
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                // QB staff middleware sends X-NailSalon-Staff-Key (Railway); older scripts may use X-Payroll-Key.
                var supplied = ctx.Request.Headers["X-NailSalon-Staff-Key"] ?? ctx.Request.Headers["X-Payroll-Key"];
                // The first header present wins: a wrong staff-key header is rejected even if the
                // payroll-key header matches.
                if (!string.Equals(supplied, apiKey, StringComparison.Ordinal))
                {
                    ctx.Response.StatusCode = 401;
                    await WriteAsync(ctx, new { error = "Unauthorized" });
                    return;
                }
            }

            // Normalised for matching: "/API/Health/" becomes "/api/health", and the root becomes
            // an empty string, which matches no route.
            var path = (ctx.Request.Url?.AbsolutePath ?? "/").TrimEnd('/').ToLowerInvariant();
            var query = ctx.Request.QueryString;
            // The default range is the last seven days including today, from today minus 6 through
            // today; periodStart and periodEnd take precedence over from and to.
            var from = ParseDay(query["periodStart"] ?? query["from"], DateTime.Today.AddDays(-6));
            var to = ParseDay(query["periodEnd"] ?? query["to"], DateTime.Today);

            // The handlers share the app's DbContext, so each request runs inside the gate.
            object? body = await _gate.RunAsync<object?>(async () => path switch
            {
                "/api/health" => new { ok = true, service = "SalonManagement" },
                "/api/staff/payroll-export" => await _api.ExportAsync(from, to),
                "/api/payroll/employees" => await _api.GetEmployeesAsync(),
                "/api/payroll/time-entries" => await _api.GetTimeEntriesAsync(from, to),
                "/api/payroll/attendance" => await _api.GetAttendanceAsync(from, to),
                "/api/payroll/records" => await _api.GetRecordsAsync(from, to),
                "/api/payroll/commissions" => await _api.GetCommissionsAsync(from, to),
                "/api/payroll/tips" => await _api.GetTipsAsync(from, to),
                "/api/payroll/adjustments" => await _api.GetAdjustmentsAsync(from, to),
                "/api/payroll/overtime" => await _api.GetOvertimeAsync(from, to),
                "/api/payroll/audit" => await _api.GetAuditAsync(from, to),
                "/api/payroll/reconciliation" => await _api.GetReconciliationAsync(from, to),
                _ => null
            });

            // Any null result, whether from an unknown path or from a handler returning null, is
            // reported as 404.
            ctx.Response.StatusCode = body is null ? 404 : 200;
            await WriteAsync(ctx, body ?? new { error = "Not found" });
        }
        catch (Exception ex)
        {
            try
            {
                // The exception message is returned to the caller; the inner catch covers a
                // response that was already closed or partly written.
                ctx.Response.StatusCode = 500;
                await WriteAsync(ctx, new { error = ex.Message });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Parses with the current culture and drops the time of day; missing or unparsable text gives
    /// the fallback.
    /// </summary>
    private static DateTime ParseDay(string? text, DateTime fallback)
        => DateTime.TryParse(text, out var d) ? d.Date : fallback;

    private static async Task WriteAsync(HttpListenerContext ctx, object body)
    {
        var json = JsonSerializer.Serialize(body, Json);
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentEncoding = Encoding.UTF8;
        // The length is set before writing, and Close ends the response, so WriteAsync must be the
        // last use of ctx.
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>
    /// Disposing only stops the listener; it does not await the background loop.
    /// </summary>
    public void Dispose() => Stop();
}
