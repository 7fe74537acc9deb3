using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using AlsaFen.Core.Collaboration.P2p;
using AlsaFen.Core.Licensing;

namespace AlsaFen.Core.Collaboration;

/// <summary>
/// The desktop's hook into the shared-editing system: owns the DAW ⇄ collaboration bridge, the P2P
/// transport + its signaling link + a REST client for each shared DawSession, and keeps them
/// in step with the tick loop.
/// </summary>
public sealed class CollaborationService
{
    /// <summary>
    /// Keyed weakly on the LicenseManager, so the service lives exactly as long as that manager and
    /// a second For call on the same one returns the same instance.
    /// </summary>
    private static readonly ConditionalWeakTable<LicenseManager, CollaborationService> Shared = new();

    /// <summary>One per LicenseManager — the server handle, the media store (one cache — snapshot bytes are
    /// content-addressed, so a project opened twice shares its blobs), and the room identities behind each
    /// shared tab.</summary>
    public static CollaborationService For(LicenseManager license) =>
        Shared.GetValue(license, l => new CollaborationService(l, AppPaths.DataDirectory,
            Environment.GetEnvironmentVariable("VIBEDAW_COLLAB_SERVER"),
            Environment.GetEnvironmentVariable("VIBEDAW_COLLAB_DEV_USER"))
        { AppVersion = l.AppVersion });

    /// <summary>The app version this process runs (major.minor.patch) — matched against the hosting peer's
    /// at join; the relay offers its newer update on a mismatch.</summary>
    public string AppVersion { get; init; } = "";

    private readonly LicenseManager? _license;
    private readonly string? _serverOverride;
    private readonly string? _devUser;
    private readonly Dictionary<DawSession, Active> _active = new();
    private (string Token, string UserId, DateTimeOffset ValidUntil)? _devIdentity;

    /// <summary>Bridge, servers and transports all written against this explicit form; the app goes through <see cref="For"/>.</summary>
    public CollaborationService(LicenseManager? license, string dataDirectory, string? serverOverride = null, string? devUser = null)
    {
        _license = license;
        // A trailing slash is trimmed because routes are built as "{ServerUrl}/api/…"; keeping it
        // would produce a double slash.
        _serverOverride = string.IsNullOrWhiteSpace(serverOverride) ? null : serverOverride.TrimEnd('/');
        _devUser = string.IsNullOrWhiteSpace(devUser) ? null : devUser.Trim();
        // The media store is capped at 20 GiB: 20 × 1024 × 1024 × 1024 = 21,474,836,480 bytes.
        Media = new MediaStore(Path.Combine(dataDirectory, "CollabMedia"), 20L * 1024 * 1024 * 1024);
    }

    public MediaStore Media { get; }

    /// <summary>Which server signs us in / is joined — an explicit override (or the env knob of the signed-in product), else the signed-in product's server (<see cref="LicenseManager.ServerUrl"/>).</summary>
    public string ServerUrl => _serverOverride ?? _license?.ServerUrl ?? LicenseKeyring.ServerFromEnvironment();

    /// <summary>True when the dev login is in play (a dev user is set, e.g. through <c>VIBEDAW_COLLAB_DEV_USER</c>).</summary>
    public bool DevMode => _devUser != null;

    /// <summary>The product the rooms are scoped to — every instance serves every product from one server, so rooms and their identities must not leak across products.</summary>
    public string ProductId => _license?.ProductId ?? "daw";

    private bool LocalServer => Uri.TryCreate(ServerUrl, UriKind.Absolute, out var u) && (u.IsLoopback || u.Host == "localhost");

    /// <summary>Placement mitigation (see <see cref="P2pOptions.RelayOnly"/>): relay everything this instance
    /// carries until restart. The collaboration flow sets it; nothing in code flips it back to false.</summary>
    public bool RelayOnly { get; set; }

    /// <summary>Raised (on the tick thread) when a session's state changed — for the app to react (e.g. stop playback when
    /// playback is frozen, or revert to a local tab when the session ended).</summary>
    public event Action<DawSession>? Changed;

    /// <summary>Raised when a request inside a shared session is rejected by the room itself (e.g. closing a tab that holds an
    /// in-flight share change). The app may show the notice; nothing retries — the next snapshot the session still holds mends the picture.</summary>
    public event Action<DawSession, string>? Notice;

    /// <summary>Raised when something arrives for a shared session that the local instance cannot absorb at once — a new file to download,
    /// or an import that failed to apply where it actually was. The foreground path is the usual heartbeat (and, while the app is open,
    /// normally brief), but a background instance has nothing else to wake it — the app list keys off this so a recording lands without a hop
    /// through the window.</summary>
    public event Action<DawSession>? WakeRequested;

    /// <summary>The collab session for a shared project tab, or null.</summary>
    public CollabSession? Find(DawSession session) => _active.TryGetValue(session, out var a) ? a.Collab : null;

    public bool IsActive(DawSession session) => _active.ContainsKey(session);

    /// <summary>How this client shows up to the room: the signed-in account's local part, or the OS user when signed out.</summary>
    public string DisplayName =>
        _devUser ?? (_license?.Record?.Email is { Length: > 0 } email ? email.Split('@')[0] : Environment.UserName);

    /// <summary>The sign-in identity: the dev login (cached for 12 hours) when a dev user is set, else the signed-in account's token and user id.</summary>
    private async Task<(string Token, string UserId)> IdentityAsync(CancellationToken ct)
    {
        if (_devUser != null)
        {
            // A cached dev identity is reused only while it has more than a minute left, so a
            // token about to lapse is never handed to a request that may outlast it.
            if (_devIdentity is { ValidUntil: var until } id && until > DateTimeOffset.UtcNow.AddMinutes(1)) return (id.Token, id.UserId);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var resp = await http.PostAsJsonAsync($"{ServerUrl}/api/v1/dev/token", new JsonObject { ["name"] = _devUser }, ct);
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadFromJsonAsync<JsonObject>(ct) ?? throw new IOException("Empty dev token answer.");
            var token = json["access_token"]!.GetValue<string>();
            var userId = json["user_id"]!.GetValue<string>();
            // The cache lifetime is set locally to 12 hours from now, not read from the server's
            // answer.
            _devIdentity = (token, userId, DateTimeOffset.UtcNow.AddHours(12));
            return (token, userId);
        }
        // Without a dev user, collaborating needs a LicenseManager; a service built with a null
        // license fails here before any room call.
        if (_license == null) throw new InvalidOperationException("Sign in to your account (File → License…) to collaborate.");
        return (await _license.AccessTokenAsync(ct), _license.UserId ?? throw new InvalidOperationException("The account has no user id; sign in again."));
    }

    private async Task<string> TokenAsync(CancellationToken ct) => (await IdentityAsync(ct)).Token;

    /// <summary>
    /// A new client is made per hosted or joined session; it belongs to that session's Active entry
    /// and is disposed with it, or by the caller if starting fails.
    /// </summary>
    private CollabServerClient NewApi() => new(ServerUrl, TokenAsync, _license?.SiteGate ?? "", log: null, devMode: DevMode);

    /// <summary>Host the shared editing of an open project tab: create a room, attach a session sourced from the tab's DAW, and
    /// return the invitation link to give others.</summary>
    public async Task<string> HostAsync(DawSession session, CancellationToken ct)
    {
        // One room per tab: the check comes before any server call, so a second host attempt
        // creates no orphan room.
        if (_active.ContainsKey(session)) throw new InvalidOperationException("This project is already shared.");
        var (_, userId) = await IdentityAsync(ct);
        var api = NewApi();
        try
        {
            var created = await api.CreateAsync(ProductId, ct);
            // The host seats itself as owner, while the invitation minted with the room is
            // recorded as an editor invite.
            var a = Start(session, api, created.SessionId, userId, "owner", host: true);
            a.Invite = created.Invite;
            a.InviteRole = "editor";
            return CollabServerClient.InviteLink(created.Invite);
        }
        catch
        {
            // If creating the room or starting the session throws, the client is disposed here;
            // once Start succeeds, ownership has passed to the Active entry.
            api.Dispose();
            throw;
        }
    }

    /// <summary>Mint a fresh invitation (link) for the shared session of <paramref name="session"/> — owner only; the new code is the one to hand over.</summary>
    public async Task<string> InviteAsync(DawSession session, string role, CancellationToken ct)
    {
        var a = Require(session);
        if (!a.Collab.IsHost) throw new InvalidOperationException("Only the owner of the session invites.");
        // Only editor and viewer can be handed out; owner is never a grantable role.
        if (role is not ("editor" or "viewer")) throw new ArgumentException("Role must be editor or viewer.");
        var invite = await a.Api.InviteAsync(a.SessionId, role, ct);
        a.Invite = invite;
        a.InviteRole = role;
        Changed?.Invoke(session);
        return CollabServerClient.InviteLink(invite);
    }

    /// <summary>Join a shared session by invitation link (or its 43-char code): once the server accepted the code, the room's current state is
    /// imported into the session <paramref name="target"/> gives — a fresh open tab — and that tab taken over by the shared room. Returns the room's session id.</summary>
    public async Task<string> JoinAsync(string invitation, Func<DawSession> target, CancellationToken ct)
    {
        var invite = CollabServerClient.ParseInvite(invitation)
            ?? throw new ArgumentException("Paste the invitation link (gasstudio://collab/join/…) or its 43-character code.");
        var (_, userId) = await IdentityAsync(ct);
        var api = NewApi();
        try
        {
            var label = await api.JoinAsync(invite, ct);
            // The target (a new tab) is made only after the server accepted the code.
            var session = target();
            if (_active.ContainsKey(session))
                throw new InvalidOperationException("This project tab is already shared.");
            // A joiner is seated as editor locally, whatever role the invitation carries.
            Start(session, api, label, userId, "editor", host: false);
            return label;
        }
        catch
        {
            api.Dispose();
            throw;
        }
    }

    private Active Start(DawSession session, CollabServerClient api, string sessionId, string user, string role, bool host)
    {
        // Token and TURN credentials are passed as callbacks, so every reconnect fetches fresh
        // ones instead of reusing values from the start.
        var signaling = new WebSocketSignaling(api.SignalUri(sessionId), TokenAsync, ct => api.TurnCredentialsAsync(sessionId, ct), _license?.SiteGate ?? "");
        var transport = new P2pCollabTransport(sessionId, user, role, signaling,
            new P2pOptions { AllowLoopback = LocalServer, RelayOnly = RelayOnly }, DisplayName, AppVersion);
        var options = new CollabSessionOptions { DisplayName = DisplayName };
        var collab = host ? CollabSession.Host(session, transport, Media, options) : CollabSession.Join(session, transport, Media, options);
        var a = new Active { Collab = collab, Transport = transport, Signaling = signaling, Api = api, SessionId = sessionId };
        // Registered before the event handlers are wired and signaling starts, so a callback that
        // fires at once already finds the tab in _active.
        _active[session] = a;
        collab.WakeRequested += () => WakeRequested?.Invoke(session);
        collab.Changed += () => Changed?.Invoke(session);
        collab.Notice += message => Notice?.Invoke(session, message);
        signaling.ConnectionChanged += (connected, error) =>
        {
            // The handler writes into the captured Active even after it has been removed from
            // _active; Status reads these fields only through _active.
            a.SignalingConnected = connected;
            a.SignalingError = connected ? null : error;
            WakeRequested?.Invoke(session);                    // a status nobody sees if the app is closed
        };
        // Signaling starts last, once the transport, session and handlers all exist.
        signaling.Start();
        Changed?.Invoke(session);
        return a;
    }

    private Active Require(DawSession session) =>
        _active.TryGetValue(session, out var a) ? a : throw new InvalidOperationException("This project is not shared.");

    /// <summary>Stop sharing this session: detach the bridge, hang up, release the room server-side (so the next joiner starts fresh), tear down.</summary>
    public async Task LeaveAsync(DawSession session, CancellationToken ct = default)
    {
        // Removing first makes a second LeaveAsync, or a Tick or Detach racing it, a no-op instead
        // of a double dispose.
        if (!_active.Remove(session, out var a)) return;
        a.Collab.Leave();
        // Without this immediate tick, the Leave would only go out on the next app tick, and the
        // entry has already been removed from _active.
        a.Collab.Tick();                                       // run the leave + disconnect now
        // A cancelled token throws here, skipping the server leave and the dispose.
        await Task.Delay(150, ct);                             // best effort: let the Leave frame reach every mesh peer before the hang-up
        // Only CollabServerException is swallowed; any other failure propagates before the local
        // resources are disposed.
        try { await a.Api.LeaveAsync(a.SessionId, ct); } catch (CollabServerException) { /* server unreachable — drop locally */ }
        await DisposeAsync(a);
        Changed?.Invoke(session);
    }

    /// <summary>Remove a participant from the shared session: server reject (the key bumps, so the token is dead on the next attempt) + kick by the entry's user id. Owner only.</summary>
    public async Task KickAsync(DawSession session, string userId, CancellationToken ct = default)
    {
        var a = Require(session);
        if (!a.Collab.IsHost) throw new InvalidOperationException("Only the owner removes members.");
        // The server is updated first, so the disconnected peer cannot be reseated under its old
        // authorization.
        await a.Api.ManageAsync(a.SessionId, "kick", userId, role: null, ct);
        a.Transport.Disconnect(userId);
        Changed?.Invoke(session);
    }

    /// <summary>Change the role of a participant: server update (upsert — also re-seats an offline one) + kick by the entry's user id (thus the HTTP token dies and the mesh
    /// re-seats on the new authorization at the next connection attempt). Owner only; editor/viewer.</summary>
    public async Task SetRoleAsync(DawSession session, string userId, string role, CancellationToken ct = default)
    {
        var a = Require(session);
        if (!a.Collab.IsHost) throw new InvalidOperationException("Only the owner changes roles.");
        if (role is not ("editor" or "viewer")) throw new ArgumentException("Role must be editor or viewer.");
        await a.Api.ManageAsync(a.SessionId, "role", userId, role, ct);
        // Disconnecting forces the peer to reconnect and pick up the new role; the role change
        // does not reach the live link otherwise.
        a.Transport.Disconnect(userId);
        Changed?.Invoke(session);
    }

    /// <summary>Poll one shared session (called from the app's tick loop) and drop it once it ended.</summary>
    public void Tick(DawSession session)
    {
        if (!_active.TryGetValue(session, out var a)) return;
        a.Collab.Tick();
        if (a.Collab.IsEnded)
        {
            // Removed before the event is raised, so a Changed handler already sees the tab as
            // inactive.
            _active.Remove(session);
            // The dispose is fire-and-forget so the tick loop never waits on socket teardown.
            _ = DisposeAsync(a);
            Changed?.Invoke(session);
        }
    }

    /// <summary>A shared tab is closing: hang up politely in the background (the room stays open for the others).</summary>
    public void Detach(DawSession session)
    {
        if (!_active.Remove(session, out var a)) return;
        // Leave and tick run synchronously so the Leave frame goes out before the tab is gone; the
        // server call and teardown move off the caller's thread.
        a.Collab.Leave();
        a.Collab.Tick();
        // Runs with no cancellation token, since the closing tab has none left to honour.
        _ = Task.Run(async () =>
        {
            try { await a.Api.LeaveAsync(a.SessionId, CancellationToken.None); }
            catch (CollabServerException) { /* server unreachable — disconnect tells the others */ }
            await DisposeAsync(a);
        });
    }

    /// <summary>
    /// The bridge is disposed first, then the transport it drives, then signaling, and finally the
    /// HTTP client that signaling's callbacks still use.
    /// </summary>
    private static async Task DisposeAsync(Active a)
    {
        a.Collab.Dispose();
        a.Transport.Dispose();
        await a.Signaling.DisposeAsync();
        a.Api.Dispose();
    }

    /// <summary>Supervision snapshot for a tab: everything the local instance (or a supervising peer) reads from the card —
    /// session mode, the live room, both connection layers (the server's signal lane, each peer's direct-P2P-or-relayed), and the local
    /// offer counts. The presence roll always shows the local client too, so a fresh session reads as "you're here — you're the only one".</summary>
    public JsonObject Status(DawSession session)
    {
        if (!_active.TryGetValue(session, out var a))
            return new JsonObject { ["active"] = false, ["server"] = ServerUrl, ["devMode"] = DevMode };
        var sess = a.Collab;
        var payload = new JsonObject
        {
            ["active"] = true, ["server"] = ServerUrl, ["devMode"] = DevMode,
            ["sessionId"] = a.SessionId, ["role"] = CollabParticipant.RoleName(sess.LocalRole), ["host"] = sess.IsHost,
            ["status"] = sess.Status.ToString().ToLowerInvariant(),
            ["signaling"] = a.SignalingConnected, ["signalingError"] = a.SignalingError,
            ["seq"] = sess.Seq,
            ["pending"] = sess.PendingCount, ["downloads"] = sess.DownloadCount,
            ["invite"] = a.Invite is { } inv ? CollabServerClient.InviteLink(inv) : null,
            ["inviteRole"] = a.InviteRole,
            ["participants"] = new JsonArray(sess.Participants.Select(p => (JsonNode)new JsonObject
            {
                ["userId"] = p.UserId, ["name"] = p.Name, ["role"] = CollabParticipant.RoleName(p.Role), ["local"] = p.IsLocal,
                ["link"] = CollabLinkStates.Name(p.IsLocal ? CollabLinkState.DirectP2p : p.Link),   // the local row is this client's own transport
                ["verificationCode"] = p.VerificationCode,
                ["selectedTrack"] = p.SelectedTrackId,
                ["editingClip"] = p.EditingClip is (var t, var c) ? new JsonObject { ["trackId"] = t, ["clipId"] = c } : null,
            }).ToArray()),
        };
        return payload;
    }

    private sealed class Active
    {
        public required CollabSession Collab;
        public required P2pCollabTransport Transport;
        public required WebSocketSignaling Signaling;
        public required CollabServerClient Api;
        public required string SessionId;
        public string? Invite;
        public string? InviteRole;
        public bool SignalingConnected;
        public string? SignalingError;
    }
}
