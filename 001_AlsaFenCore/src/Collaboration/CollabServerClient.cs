using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Collaboration.P2p;
using AlsaFen.Core.Licensing;

namespace AlsaFen.Core.Collaboration;

/// <summary>
/// REST client of the collaboration server: creates rooms, mints and redeems invitations, manages members,
/// hands out TURN credentials and names the signaling socket of a room. Every call carries a fresh access
/// token; failures answered by the server surface as <see cref="CollabServerException"/>.
/// </summary>
public sealed class CollabServerClient : IDisposable
{
    /// <summary>Prefix of an invitation link; the 43-character code follows it.</summary>
    public const string InvitePrefix = "gasstudio://collab/join/";

    /// <summary>Length of an invitation code (32 random bytes, base64url without padding).</summary>
    public const int InviteLength = 43;

    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string>> _accessToken;
    private readonly string _siteGate;
    private readonly Action<string>? _log;

    public CollabServerClient(string serverUrl, Func<CancellationToken, Task<string>> accessToken, string siteGate = "",
        Action<string>? log = null, bool devMode = false, HttpMessageHandler? handler = null)
    {
        // Tokens travel on every call, so only HTTPS (or plain HTTP on loopback) is accepted; the dev
        // login runs against a development server and is exempt.
        if (!devMode && !LicenseKeyring.IsAcceptableServer(serverUrl))
            throw new ArgumentException("The collaboration server must use HTTPS (plain HTTP is accepted only for loopback).", nameof(serverUrl));
        ServerUrl = serverUrl.TrimEnd('/');
        _accessToken = accessToken;
        _siteGate = siteGate;
        _log = log;
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    public string ServerUrl { get; }

    /// <summary>The invitation link for a code.</summary>
    public static string InviteLink(string invite) => InvitePrefix + invite;

    /// <summary>The code of an invitation link, or of a bare code; null when the text is neither.</summary>
    public static string? ParseInvite(string? text)
    {
        if (text is null) return null;
        var code = text.Trim();
        if (code.StartsWith(InvitePrefix, StringComparison.OrdinalIgnoreCase))
            code = code[InvitePrefix.Length..].TrimEnd('/');
        return code.Length == InviteLength && code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? code : null;
    }

    /// <summary>Creates a room for <paramref name="productId"/>; the answer carries the first (editor) invitation.</summary>
    public async Task<CollabRoom> CreateAsync(string productId, CancellationToken ct)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/v1/collab/sessions", new JsonObject { ["product"] = productId }, ct);
        return new CollabRoom(
            Str(answer, "session_id"),
            Str(answer, "invite"),
            (int)(answer["max_peers"]?.GetValue<double>() ?? 0),
            answer["expires_at"]?.GetValue<string>() is { } expires ? DateTimeOffset.Parse(expires, System.Globalization.CultureInfo.InvariantCulture) : DateTimeOffset.UtcNow.AddMinutes(30),
            (int)(answer["protocol_version"]?.GetValue<double>() ?? CollabProtocol.Version));
    }

    /// <summary>Mints a single-use invitation with <paramref name="role"/> (owner only); returns its code.</summary>
    public async Task<string> InviteAsync(string sessionId, string role, CancellationToken ct)
        => Str(await SendAsync(HttpMethod.Post, $"/api/v1/collab/sessions/{Escape(sessionId)}/invites", new JsonObject { ["role"] = role }, ct), "invite");

    /// <summary>Redeems an invitation code; returns the room's session id.</summary>
    public async Task<string> JoinAsync(string invite, CancellationToken ct)
        => Str(await SendAsync(HttpMethod.Post, "/api/v1/collab/join", new JsonObject { ["invite"] = invite }, ct), "session_id");

    /// <summary>Leaves a room; the owner leaving closes it.</summary>
    public Task LeaveAsync(string sessionId, CancellationToken ct)
        => SendAsync(HttpMethod.Post, $"/api/v1/collab/sessions/{Escape(sessionId)}/leave", new JsonObject(), ct);

    /// <summary>Owner: applies <paramref name="action"/> ("kick" or "role") to a member.</summary>
    public Task ManageAsync(string sessionId, string action, string userId, string? role, CancellationToken ct)
        => SendAsync(HttpMethod.Post, $"/api/v1/collab/sessions/{Escape(sessionId)}/members",
            new JsonObject { ["action"] = action, ["user_id"] = userId, ["role"] = role }, ct);

    /// <summary>TURN credentials for a room, or null when the server offers no relay.</summary>
    public async Task<TurnCredentials?> TurnCredentialsAsync(string sessionId, CancellationToken ct)
    {
        var answer = await SendAsync(HttpMethod.Get, $"/api/v1/collab/sessions/{Escape(sessionId)}/turn", null, ct);
        var urls = (answer["urls"] as JsonArray ?? [])
            .Select(u => u is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .OfType<string>().ToList();
        if (urls.Count == 0) return null;
        var expires = answer["expires_at"]?.GetValue<string>() is { } at
            ? DateTimeOffset.Parse(at, System.Globalization.CultureInfo.InvariantCulture)
            : DateTimeOffset.UtcNow.AddSeconds(answer["ttl"]?.GetValue<double>() ?? 600);
        return new TurnCredentials(urls, Str(answer, "username"), Str(answer, "credential"), expires);
    }

    /// <summary>The signaling WebSocket of a room.</summary>
    public Uri SignalUri(string sessionId)
    {
        var builder = new UriBuilder(ServerUrl + $"/api/v1/collab/sessions/{Escape(sessionId)}/signal");
        // The explicit or default port carries over: 443 and 80 are also the defaults of wss and ws.
        builder.Scheme = builder.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return builder.Uri;
    }

    public void Dispose() => _http.Dispose();

    private static string Escape(string segment) => Uri.EscapeDataString(segment);

    private static string Str(JsonObject o, string name)
        => o[name] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0
            ? s
            : throw new CollabServerException(HttpStatusCode.OK, "invalid_answer", $"The collaboration server answered without '{name}'.");

    private async Task<JsonObject> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, ServerUrl + path);
        if (body is not null) request.Content = JsonContent.Create(body);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _accessToken(ct));
        if (_siteGate.Length > 0) request.Headers.Add("Cookie", LicenseClient.GateCookie + "=" + _siteGate);

        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonObject? answer = null;
        try { answer = text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null; }
        catch (System.Text.Json.JsonException) { /* not JSON: an error page of a proxy */ }

        if (response.IsSuccessStatusCode)
            return answer ?? new JsonObject();

        var code = answer?["error"]?["code"]?.GetValue<string>() ?? response.StatusCode.ToString();
        var message = answer?["error"]?["message"]?.GetValue<string>() ?? response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "The collaboration server refused the request. Sign in again.",
            HttpStatusCode.NotFound or HttpStatusCode.Gone => "The shared session or invitation no longer exists.",
            HttpStatusCode.Conflict => "The invitation was already used.",
            HttpStatusCode.TooManyRequests => "Too many requests. Wait a moment and try again.",
            _ => $"The collaboration server failed ({(int)response.StatusCode} {code}).",
        };
        _log?.Invoke($"{method} {path}: {(int)response.StatusCode} {code}");
        throw new CollabServerException(response.StatusCode, code, message);
    }
}
