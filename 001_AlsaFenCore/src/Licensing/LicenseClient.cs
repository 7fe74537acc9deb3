using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AlsaFen.Core.Licensing;

/// <summary>
/// Talks to the license server.
///
/// The flow is passwordless: <see cref="RequestCodeAsync"/> mails a 6-digit code,
/// <see cref="ConfirmCodeAsync"/> trades it for session tokens, and
/// <see cref="ActivateAsync"/> binds this computer.
///
/// The HTTP message handler is injectable so the protocol can be tested without a
/// server; in the product it is always the default handler.
/// </summary>
public sealed class LicenseClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _appVersion;

    /// <summary>
    /// Default HTTP timeout.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    public LicenseClient(string serverUrl, string appVersion, HttpMessageHandler? handler = null)
    {
        // Only HTTPS servers, or plain HTTP on loopback, get past this check, so tokens and the
        // gate cookie never travel unencrypted to a remote host.
        if (!LicenseKeyring.IsAcceptableServer(serverUrl))
            throw new ArgumentException(
                "The license server must use HTTPS (plain HTTP is accepted only for loopback).",
                nameof(serverUrl));

        // Trimming the trailing slash lets every path below start with "/" without producing "//"
        // in the URL.
        ServerUrl = serverUrl.TrimEnd('/');
        // The version is capped at 40 characters because it goes into both the User-Agent header
        // and every login body.
        _appVersion = appVersion.Length > 40 ? appVersion[..40] : appVersion;

        // Redirects are not followed, so UnlockSiteAsync can see the 302/303 that carries the gate
        // cookie, and no request body or bearer token is re-sent to another location. Cookies are
        // off because the gate cookie is added by hand and must not leak between servers.
        _http = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        }, disposeHandler: true)
        {
            // The timeout surfaces as a TaskCanceledException while ct is not cancelled; the send
            // paths turn that into NoNetwork rather than Cancelled.
            Timeout = DefaultTimeout
        };
        // An empty version becomes "0" so the product token is never "Northwind Music Studio/"
        // with nothing after the slash.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Northwind Music Studio/" + (_appVersion.Length > 0 ? _appVersion : "0"));
    }

    public string ServerUrl { get; }

    /// <summary>
    /// Access cookie value for a test server running App Gate: the <c>gas_gate</c> cookie,
    /// or empty when the server is open. <see cref="UnlockSiteAsync"/> stores it, and every
    /// request from then on carries it. The server answers 401 SITE_LOCKED when the cookie
    /// is missing or expired.
    /// </summary>
    public string SiteGate { get; set; } = "";

    public void Dispose() => _http.Dispose();

    // ------------------------------------------------------------------
    // API endpoints.
    // ------------------------------------------------------------------

    /// <summary>
    /// Starts a login: the server mails a 6-digit code to <paramref name="email"/> and
    /// returns the challenge (whose device secret must be kept for the confirmation).
    /// </summary>
    public async Task<LicenseChallenge> RequestCodeAsync(
        string email, string deviceId, string deviceName, string platform, CancellationToken ct)
    {
        // The address is lower-cased before it is sent, and the challenge keeps this same
        // normalized form. The check after it is only a coarse shape test (length 1..254, an '@',
        // no space); the server decides whether the address is real.
        email = email.Trim().ToLowerInvariant();
        if (email.Length is 0 or > 254 || !email.Contains('@') || email.Contains(' '))
            throw new LicenseException(LicenseError.InvalidInput, "Enter the e-mail address of your account.");

        var body = new JsonObject
        {
            ["email"] = email,
            ["device_id"] = deviceId,
            ["device_name"] = deviceName,
            ["platform"] = platform,
            ["app_version"] = _appVersion
        };
        // loginStage is true so that a 401/403 reads as a wrong or expired code, and a 429 reads
        // as rate limiting, not as the device limit.
        JsonObject answer = await PostAsync("/api/v1/auth/login", body, accessToken: null,
            loginStage: true, ct);
        // A missing expires_in defaults to 600 seconds. The value is read as a double and
        // truncated, so 599.9 becomes 599.
        return new LicenseChallenge(
            Str(answer, "challenge_id"),
            Str(answer, "device_secret"),
            (int)(answer["expires_in"]?.GetValue<double>() ?? 600),
            email);
    }

    /// <summary>Confirms the 6-digit code and returns the session tokens.</summary>
    public async Task<LicenseTokens> ConfirmCodeAsync(
        LicenseChallenge challenge, string code, CancellationToken ct)
    {
        code = code.Trim();
        // char.IsAsciiDigit rejects non-ASCII digits such as Arabic-Indic numerals, which
        // char.IsDigit would let through.
        if (code.Length != 6 || !code.All(char.IsAsciiDigit))
            throw new LicenseException(LicenseError.InvalidInput, "The code from the e-mail has six digits.");

        var body = new JsonObject
        {
            ["challenge_id"] = challenge.ChallengeId,
            ["device_secret"] = challenge.DeviceSecret,
            ["code"] = code
        };
        JsonObject answer = await PostAsync("/api/v1/auth/verify", body, accessToken: null,
            loginStage: true, ct);
        return Tokens(answer);
    }

    /// <summary>Rotates the session (refresh-token rotation acknowledged explicitly).</summary>
    public async Task<LicenseTokens> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        var body = new JsonObject { ["refresh_token"] = refreshToken };
        // Refresh sends no bearer token and counts as login stage, so a rejected refresh token
        // reports "code is wrong", not "session no longer valid".
        JsonObject answer = await PostAsync("/api/v1/auth/refresh", body, accessToken: null,
            loginStage: true, ct);
        return Tokens(answer);
    }

    /// <summary>
    /// Binds this computer and returns the signed license envelope for it.
    /// </summary>
    public async Task<LicenseEnvelope> ActivateAsync(
        string accessToken, string productId, CancellationToken ct)
    {
        var body = new JsonObject { ["product_id"] = productId };
        JsonObject answer = await PostAsync("/api/v1/licenses/activate", body, accessToken, loginStage: false, ct);
        var envelope = new LicenseEnvelope
        {
            Payload = Str(answer, "payload"),
            Signature = Str(answer, "signature")
        };
        // Str turns a missing or null field into "", so an empty string here means the server left
        // the envelope out.
        if (envelope.Payload.Length == 0 || envelope.Signature.Length == 0)
            throw new LicenseException(LicenseError.ServerError, "The server returned no license document.");
        return envelope;
    }

    /// <summary>
    /// Deactivates this computer so the seat can go somewhere else.
    /// </summary>
    public Task UnbindAsync(string accessToken, string productId, string deviceId, CancellationToken ct)
    {
        var body = new JsonObject { ["product_id"] = productId, ["device_id"] = deviceId };
        return PostAsync("/api/v1/licenses/unbind", body, accessToken, loginStage: false, ct);
    }

    /// <summary>Revokes the session server-side; best-effort.</summary>
    public async Task LogoutAsync(string accessToken, CancellationToken ct)
    {
        try
        {
            // Only InvalidCode (a 401/403 for an already-revoked session) is swallowed. Network,
            // rate-limit and server errors still reach the caller.
            await PostAsync("/api/v1/auth/logout",
                new JsonObject { ["all_sessions"] = false },
                accessToken, loginStage: false, ct);
        }
        catch (LicenseException ex) when (ex.Error == LicenseError.InvalidCode)
        {
            // The session is already gone server-side — signing out is still done.
        }
    }

    // ------------------------------------------------------------------
    // Site gate (App Gate), pre-launch test servers only.
    // ------------------------------------------------------------------

    /// <summary>
    /// Enters the site access password on a test server and returns the gate cookie value.
    /// Posts the App Gate form; success is a redirect that carries the cookie, a wrong
    /// password is a 401 or 403. An answer without the gate cookie succeeds and returns an
    /// empty value (no gate in the way).
    /// </summary>
    public async Task<string> UnlockSiteAsync(string password, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ServerUrl + "/gate?next=/")
        {
            Content = new FormUrlEncodedContent(
                new[] { new KeyValuePair<string, string>("password", password) })
        };

        HttpResponseMessage response;
        try
        {
            // The request goes through the same client, so this 20-second timeout and the redirect
            // setting also apply here. Unlike PostAsync, a cancellation by ct is not caught here
            // and reaches the caller as OperationCanceledException.
            response = await _http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new LicenseException(LicenseError.NoNetwork,
                "The license server is unreachable. Check the internet connection.", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new LicenseException(LicenseError.NoNetwork,
                "The license server did not answer in time.", ex);
        }
        using (response)
        {
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new LicenseException(LicenseError.SiteLocked, "The site access password is wrong.");
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new LicenseException(LicenseError.RateLimited,
                    "Too many attempts. Wait a few minutes and try again.");
            // 302 and 303 count as success because redirects are not followed; the cookie arrives
            // on the redirect itself.
            if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.Redirect
                or HttpStatusCode.SeeOther))
                throw new LicenseException(LicenseError.ServerError,
                    $"The license server failed ({(int)response.StatusCode}). Try again later.");

            if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
                foreach (string set in cookies)
                {
                    // Only the name=value pair before the first ';' matters; attributes such as
                    // Path or Expires are dropped.
                    string firstPair = set.Split(';', 2)[0].Trim();
                    if (firstPair.StartsWith("gas_gate=", StringComparison.Ordinal))
                    {
                        // Everything after "gas_gate=" is kept. An empty value is stored as empty,
                        // which then reads as "no gate".
                        SiteGate = firstPair[(GateCookie.Length + 1)..];
                        return SiteGate;
                    }
                }

            // If no gate cookie is found, any earlier value is cleared, so later requests stop
            // sending a stale cookie.
            SiteGate = "";
            return "";
        }
    }

    public const string GateCookie = "gas_gate";

    // ------------------------------------------------------------------

    private static LicenseTokens Tokens(JsonObject answer)
    {
        // The user and device ids may come back empty; only missing tokens count as a failed
        // answer.
        var tokens = new LicenseTokens(
            Str(answer, "access_token"),
            Str(answer, "refresh_token"),
            (int)(answer["expires_in"]?.GetValue<double>() ?? 600),
            Str(answer, "user_id"),
            Str(answer, "device_id"));
        if (tokens.AccessToken.Length == 0 || tokens.RefreshToken.Length == 0)
            throw new LicenseException(LicenseError.ServerError, "The server returned no session tokens.");
        return tokens;
    }

    /// <summary>
    /// GetValue&lt;string&gt; throws InvalidOperationException when the field is present but not a
    /// JSON string, for example a number. Only a missing field or a JSON null reads as "".
    /// </summary>
    private static string Str(JsonObject o, string name) => o[name]?.GetValue<string>() ?? "";

    private async Task<JsonObject> PostAsync(
        string path, JsonObject body, string? accessToken, bool loginStage, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ServerUrl + path)
        {
            Content = JsonContent.Create(body)
        };
        if (accessToken != null)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", accessToken);
        // The gate cookie is sent on every API call while it is set, including logout and refresh.
        if (SiteGate.Length > 0)
            request.Headers.Add("Cookie", GateCookie + "=" + SiteGate);

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new LicenseException(LicenseError.NoNetwork,
                "The license server is unreachable. Check the internet connection.", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new LicenseException(LicenseError.NoNetwork,
                "The license server did not answer in time.", ex);
        }
        catch (OperationCanceledException)
        {
            // This is reached only when ct itself was cancelled, because the filtered clause above
            // takes timeouts.
            throw new LicenseException(LicenseError.Cancelled, "Cancelled.");
        }

        using (response)
        {
            string text;
            try
            {
                text = await response.Content.ReadAsStringAsync(ct);
            }
            catch (HttpRequestException ex)
            {
                throw new LicenseException(LicenseError.NoNetwork,
                    "The connection to the license server was lost.", ex);
            }

            JsonObject? answer = null;
            try
            {
                // A JSON array or a scalar also leaves answer null, because only an object is
                // accepted.
                answer = JsonNode.Parse(text) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                // Not JSON — an HTML error page from a proxy, presumably.
            }

            // A 2xx answer whose body is not a JSON object is treated as a server failure, never
            // as an empty success.
            if (response.IsSuccessStatusCode)
                return answer ?? throw new LicenseException(LicenseError.ServerError,
                    "The license server returned an unreadable answer.");

            // Without a JSON error code, the status name (for example "Forbidden") stands in for
            // it, so the SITE_LOCKED and ACTIVATION_CLOSED cases only match real server codes.
            string code = answer?["error"]?["code"]?.GetValue<string>()
                ?? response.StatusCode.ToString();

            // Error codes mapped to what the user should see.
            LicenseException error = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized when code == "SITE_LOCKED" =>
                    new LicenseException(LicenseError.SiteLocked,
                        "The license server is in pre-launch mode. Enter the site access password to continue."),
                HttpStatusCode.Forbidden when code == "ACTIVATION_CLOSED" =>
                    new LicenseException(LicenseError.ActivationClosed,
                        "Free activation is closed at the moment. Computers with an issued or purchased license still activate; contact Northwind support."),
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    new LicenseException(LicenseError.InvalidCode,
                        loginStage ? "The code is wrong or has expired. Request a new one."
                                   : "The session is no longer valid. Sign in again."),
                HttpStatusCode.BadRequest =>
                    new LicenseException(LicenseError.InvalidInput, "The server rejected the request: " + code),
                HttpStatusCode.TooManyRequests when loginStage =>
                    new LicenseException(LicenseError.RateLimited,
                        "Too many attempts. Wait a few minutes and try again."),
                HttpStatusCode.TooManyRequests =>
                    new LicenseException(LicenseError.DeviceLimit,
                        "All computers allowed by this license are already activated. Deactivate one of them in your account and try again."),
                _ => new LicenseException(LicenseError.ServerError,
                        $"The license server failed ({(int)response.StatusCode} {code}). Try again later.")
            };
            throw error;
        }
    }
}
