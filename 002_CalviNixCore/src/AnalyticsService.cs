/*
 * Sends product analytics events and client error reports as JSON POSTs without making callers
 * wait. Track and ReportError start a send and discard the task; each send builds its body, adds a
 * bearer token when the token store has one, and gives up after 8 seconds. Every failure,
 * including a timeout, is caught and dropped. Both bodies carry the device id from the token store
 * plus the app version, build and OS description captured once at construction.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CalviNix.Core;

/// <summary>Fire-and-forget product metrics. Backend: POST /api/analytics/event.</summary>
public sealed class AnalyticsService
{
    private readonly HttpClient _http;
    private readonly string _mainBaseUrl;
    private readonly ITokenStore _tokens;
    private readonly string _appVersion;
    private readonly string _appBuild;
    private readonly string _osVersion;
    private readonly string _arch;

    public AnalyticsService(
        HttpClient http,
        string mainBaseUrl,
        ITokenStore tokens,
        string appVersion,
        string? appBuild = null)
    {
        _http = http;
        // The trailing slash is removed because endpoint paths are appended with a leading slash,
        // which would otherwise give a double slash.
        _mainBaseUrl = mainBaseUrl.TrimEnd('/');
        _tokens = tokens;
        _appVersion = appVersion;
        // An explicit build is trimmed; a null or blank one is derived from the version.
        _appBuild = string.IsNullOrWhiteSpace(appBuild) ? DeriveBuild(appVersion) : appBuild.Trim();
        _osVersion = RuntimeInformation.OSDescription;
        _arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// "Build" клиента = последний числовой компонент версии.
    /// Если числовых компонентов нет — версия без пробелов по краям; пустая версия → "0".
    /// </summary>
    public static string DeriveBuild(string? version)
    {
        // Scans parts from the end and returns the last one that parses as a long: "1.4.27" gives
        // "27", "2.0-beta" gives "2" because "0-beta" does not parse, and "beta" gives "beta".
        if (string.IsNullOrWhiteSpace(version)) return "0";
        // Empty segments are dropped and each segment is trimmed, so "1..5 " splits into "1" and
        // "5".
        var parts = version.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = parts.Length - 1; i >= 0; i--)
            if (long.TryParse(parts[i], out _)) return parts[i];
        return version.Trim();
    }

    public string BuildPayload(string eventName, IReadOnlyDictionary<string, object>? props)
    {
        // Built-in fields go in first, so caller properties with the same key overwrite them.
        var merged = new Dictionary<string, object>
        {
            ["os_version"] = _osVersion,
            ["cpu_arch"] = _arch,
            ["client_app_version"] = _appVersion,
            ["client_app_build"] = _appBuild,
            ["platform"] = "windows",
        };
        if (props is not null)
            foreach (var kvp in props) merged[kvp.Key] = kvp.Value;

        // The @ prefix lets the keyword serve as a member name; it serializes as "event".
        return JsonSerializer.Serialize(new
        {
            @event = eventName,
            device_id = _tokens.GetOrCreateDeviceId(),
            properties = merged,
        });
    }

    /// <summary>
    /// The async method runs synchronously up to its first await, so the payload and device id are
    /// built on the caller's thread, inside the try that catches errors.
    /// </summary>
    public void Track(string eventName, Dictionary<string, object>? props = null)
        => _ = SendAsync(eventName, props);

    /// <summary>Build the JSON body for an error report. Truncates message to 1000 characters.</summary>
    public string BuildErrorPayload(string context, string errorType, string message, string? phone)
    {
        // A null message fails the pattern and stays null; a 1500-character message keeps its
        // first 1000 characters.
        var trimmed = message is { Length: > 1000 } ? message[..1000] : message;
        // A null phone is still written, as a JSON null.
        return JsonSerializer.Serialize(new
        {
            context,
            error_type = errorType,
            message = trimmed,
            client_os = "windows",
            client_app_version = _appVersion,
            client_app_build = _appBuild,
            client_os_version = _osVersion,
            device_id = _tokens.GetOrCreateDeviceId(),
            phone,
        });
    }

    public void ReportError(string context, string errorType, string message, string? phone = null)
        => _ = SendErrorAsync(context, errorType, message, phone);

    private async Task SendErrorAsync(string context, string errorType, string message, string? phone)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/client/error");
            req.Content = new StringContent(BuildErrorPayload(context, errorType, message, phone),
                Encoding.UTF8, "application/json");
            var token = _tokens.GetToken();
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The timeout cancels the send, and the resulting exception is caught below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            // The response is neither read nor checked; a failing status code counts the same as
            // success.
            await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
        }
        catch { }
    }

    private async Task SendAsync(string eventName, IReadOnlyDictionary<string, object>? props)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/analytics/event");
            req.Content = new StringContent(BuildPayload(eventName, props), Encoding.UTF8, "application/json");
            var token = _tokens.GetToken();
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
        }
        catch
        {
            // swallow — analytics must never affect the UI.
        }
    }
}
