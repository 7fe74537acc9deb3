using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static AlsaFen.Stubs.ServerStandIn;

namespace AlsaFen.Stubs;

/// <summary>
/// The collaboration part of the server stand-in, in memory: dev tokens, rooms with an owner and members
/// (editor/viewer), single-use invitations, TURN (no relay on one machine) and the signalling WebSocket
/// (subprotocol <c>audio-v1</c>) that relays offer/answer/ice between the connected members of a room.
/// </summary>
public sealed class CollabRooms
{
    private const string Subprotocol = "audio-v1";
    private const int MaxMessageBytes = 32 * 1024;
    private static readonly TimeSpan InviteLifetime = TimeSpan.FromMinutes(30);

    private readonly Lock _lock = new();
    private readonly Dictionary<string, string> _tokens = new(StringComparer.Ordinal);   // token → user id
    private readonly Dictionary<string, Room> _rooms = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Invite> _invites = new(StringComparer.Ordinal);

    private sealed class Room(string id, string owner)
    {
        public readonly string Id = id, Owner = owner;
        public readonly Dictionary<string, string> Members = new(StringComparer.Ordinal) { [owner] = "owner" };
        public readonly Dictionary<string, Peer> Sockets = new(StringComparer.Ordinal);
    }

    private sealed class Invite(string room, string role, DateTimeOffset expires)
    {
        public readonly string Room = room, Role = role;
        public readonly DateTimeOffset Expires = expires;
        public bool Used;
    }

    /// <summary>One member's signalling socket; sends are serialised.</summary>
    private sealed class Peer(WebSocket socket)
    {
        public readonly WebSocket Socket = socket;
        private readonly SemaphoreSlim _send = new(1, 1);

        public async Task SendAsync(JsonObject message)
        {
            await _send.WaitAsync();
            try
            {
                if (Socket.State == WebSocketState.Open)
                    await Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default);
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
            finally { _send.Release(); }
        }

        public async Task CloseAsync(string reason, WebSocketCloseStatus status = WebSocketCloseStatus.NormalClosure)
        {
            try { await Socket.CloseOutputAsync(status, reason, default); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        }
    }

    /// <summary>43 characters: 32 random bytes, base64url without padding (the program's invitation code form).</summary>
    private static string NewCode() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static JsonObject Signal(string type, string? from = null, string? role = null, JsonNode? payload = null) =>
        new() { ["version"] = 1, ["type"] = type, ["from"] = from, ["role"] = role, ["payload"] = payload };

    private static readonly IResult Unauthorized =
        Error(HttpStatusCode.Unauthorized, "unauthorized", "The access token is unknown or was revoked. Sign in again.");

    private string? UserOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (_lock) return _tokens.GetValueOrDefault(header["Bearer ".Length..].Trim());
    }

    /// <summary>The room <paramref name="id"/> when <paramref name="user"/> is a member (an owner when asked); else the error to answer. Call under the lock.</summary>
    private (Room? Room, IResult? Error) MemberRoom(string id, string user, bool owner = false)
    {
        if (!_rooms.TryGetValue(id, out var room))
            return (null, Error(HttpStatusCode.NotFound, "session_not_found", "The shared session does not exist or was closed."));
        if (!room.Members.ContainsKey(user))
            return (null, Error(HttpStatusCode.Forbidden, "not_member", "You are not a member of this shared session."));
        if (owner && room.Owner != user)
            return (null, Error(HttpStatusCode.Forbidden, "not_owner", "Only the owner of the session does this."));
        return (room, null);
    }

    private static string? Role(string? role) => role is "editor" or "viewer" ? role : null;

    private static readonly IResult BadRole = Error(HttpStatusCode.BadRequest, "invalid_role", "The role must be editor or viewer.");

    public void Map(WebApplication app)
    {
        app.MapPost("/api/v1/dev/token", async (HttpRequest request) =>
        {
            var name = Str(await BodyAsync(request), "name")?.Trim();
            if (name is not { Length: > 0 and <= 64 })
                return Error(HttpStatusCode.BadRequest, "invalid_name", "A dev token needs a name of 1 to 64 characters.");
            var user = "dev-" + new string(name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());
            var token = NewCode();
            lock (_lock) _tokens[token] = user;
            return Json(new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["user_id"] = user, ["expires_in"] = 12 * 3600 });
        });

        app.MapPost("/api/v1/collab/sessions", (HttpRequest request) =>
        {
            if (UserOf(request) is not { } user) return Unauthorized;
            var room = new Room(Guid.NewGuid().ToString("N"), user);
            var code = NewCode();
            var expires = DateTimeOffset.UtcNow + InviteLifetime;
            lock (_lock)
            {
                _rooms[room.Id] = room;
                _invites[code] = new Invite(room.Id, "editor", expires);
            }
            return Json(new JsonObject
            {
                ["session_id"] = room.Id, ["invite"] = code, ["max_peers"] = 8, ["expires_at"] = expires.ToString("O"),
            }, HttpStatusCode.Created);
        });

        app.MapPost("/api/v1/collab/sessions/{id}/invites", async (HttpRequest request, string id) =>
        {
            if (UserOf(request) is not { } user) return Unauthorized;
            if (Role(Str(await BodyAsync(request), "role")) is not { } role) return BadRole;
            var code = NewCode();
            var expires = DateTimeOffset.UtcNow + InviteLifetime;
            lock (_lock)
            {
                if (MemberRoom(id, user, owner: true).Error is { } error) return error;
                _invites[code] = new Invite(id, role, expires);
            }
            return Json(new JsonObject { ["invite"] = code, ["role"] = role, ["expires_at"] = expires.ToString("O") }, HttpStatusCode.Created);
        });

        app.MapPost("/api/v1/collab/join", async (HttpRequest request) =>
        {
            if (UserOf(request) is not { } user) return Unauthorized;
            var code = Str(await BodyAsync(request), "invite") ?? "";
            lock (_lock)
            {
                if (!_invites.TryGetValue(code, out var invite))
                    return Error(HttpStatusCode.NotFound, "invite_not_found", "This invitation code is not known to the server.");
                if (invite.Used)
                    return Error(HttpStatusCode.Conflict, "invite_used", "This invitation was already used.");
                if (invite.Expires < DateTimeOffset.UtcNow)
                    return Error(HttpStatusCode.Gone, "invite_expired", "This invitation has expired. Ask the owner for a new one.");
                if (!_rooms.TryGetValue(invite.Room, out var room))
                    return Error(HttpStatusCode.Gone, "session_closed", "The shared session of this invitation was closed.");
                invite.Used = true;
                if (room.Owner != user) room.Members[user] = invite.Role;
                return Json(new JsonObject { ["session_id"] = room.Id, ["role"] = room.Members[user] });
            }
        });

        app.MapPost("/api/v1/collab/sessions/{id}/leave", async (HttpRequest request, string id) =>
        {
            if (UserOf(request) is not { } user) return Unauthorized;
            List<Peer> closing;
            string reason;
            lock (_lock)
            {
                var (room, error) = MemberRoom(id, user);
                if (room is null) return error!;
                if (room.Owner == user)
                {
                    // The owner leaving closes the room for everyone.
                    _rooms.Remove(id);
                    foreach (var code in _invites.Where(i => i.Value.Room == id).Select(i => i.Key).ToList()) _invites.Remove(code);
                    closing = [.. room.Sockets.Values];
                    reason = "session closed";
                }
                else
                {
                    room.Members.Remove(user);
                    closing = room.Sockets.TryGetValue(user, out var own) ? [own] : [];
                    reason = "left";
                }
            }
            foreach (var peer in closing) await peer.CloseAsync(reason);
            return Json(new JsonObject());
        });

        app.MapPost("/api/v1/collab/sessions/{id}/members", async (HttpRequest request, string id) =>
        {
            if (UserOf(request) is not { } user) return Unauthorized;
            var body = await BodyAsync(request);
            var (action, member) = (Str(body, "action"), Str(body, "user_id") ?? "");
            Peer? kicked = null;
            lock (_lock)
            {
                var (room, error) = MemberRoom(id, user, owner: true);
                if (room is null) return error!;
                if (member == room.Owner)
                    return Error(HttpStatusCode.BadRequest, "invalid_member", "The owner's own membership cannot be changed.");
                if (action == "role")
                {
                    if (Role(Str(body, "role")) is not { } role) return BadRole;
                    room.Members[member] = role;
                }
                else if (action == "kick")
                {
                    if (!room.Members.Remove(member))
                        return Error(HttpStatusCode.NotFound, "member_not_found", "No such member in this session.");
                    // A removed member's tokens are refused from now on and its socket is closed.
                    foreach (var token in _tokens.Where(t => t.Value == member).Select(t => t.Key).ToList()) _tokens.Remove(token);
                    room.Sockets.TryGetValue(member, out kicked);
                }
                else return Error(HttpStatusCode.BadRequest, "invalid_action", "The action must be kick or role.");
            }
            if (kicked is not null) await kicked.CloseAsync("removed from the session", WebSocketCloseStatus.PolicyViolation);
            return Json(new JsonObject());
        });

        app.MapGet("/api/v1/collab/sessions/{id}/turn", (HttpRequest request, string id) =>
        {
            if (UserOf(request) is not { } user) return Unauthorized;
            lock (_lock) if (MemberRoom(id, user).Error is { } error) return error;
            return Json(new JsonObject { ["urls"] = new JsonArray() });
        });

        app.Map("/api/v1/collab/sessions/{id}/signal", SignalAsync);
    }

    /// <summary>
    /// The signalling socket of a member: <c>peers</c> (the members connected before it) on connect,
    /// <c>peer_joined</c>/<c>peer_left</c> to the others, and offer/answer/ice relayed to the member named
    /// in <c>to</c> with the sender's id and current role.
    /// </summary>
    private async Task SignalAsync(HttpContext context, string id)
    {
        if (UserOf(context.Request) is not { } user) { await Unauthorized.ExecuteAsync(context); return; }
        if (!context.WebSockets.IsWebSocketRequest || !context.WebSockets.WebSocketRequestedProtocols.Contains(Subprotocol))
        {
            await Error(HttpStatusCode.BadRequest, "websocket_required", "Connect with a WebSocket and the audio-v1 subprotocol.").ExecuteAsync(context);
            return;
        }
        IResult? refused;
        lock (_lock) refused = MemberRoom(id, user).Error;
        if (refused is not null) { await refused.ExecuteAsync(context); return; }

        using var socket = await context.WebSockets.AcceptWebSocketAsync(Subprotocol);
        var self = new Peer(socket);
        Peer? replaced;
        List<string> present;
        List<Peer> others;
        string role;
        lock (_lock)
        {
            if (!_rooms.TryGetValue(id, out var room) || !room.Members.TryGetValue(user, out role!)) return;
            room.Sockets.Remove(user, out replaced);
            present = [.. room.Sockets.Keys];
            others = [.. room.Sockets.Values];
            room.Sockets[user] = self;
        }
        if (replaced is not null) await replaced.CloseAsync("connected again");
        await self.SendAsync(new JsonObject { ["version"] = 1, ["type"] = "peers", ["payload"] = new JsonArray([.. present.Select(p => (JsonNode)p)]) });
        foreach (var other in others) await other.SendAsync(Signal("peer_joined", user, role));

        var buffer = new byte[MaxMessageBytes + 1];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var length = 0;
                WebSocketReceiveResult result;
                do
                {
                    if (length >= buffer.Length) { await self.CloseAsync("message too large"); return; }
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    length += result.Count;
                } while (!result.EndOfMessage);
                await RelayAsync(id, user, buffer.AsSpan(0, length).ToArray());
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            List<Peer> left = [];
            lock (_lock)
                if (_rooms.TryGetValue(id, out var room) && room.Sockets.TryGetValue(user, out var current) && current == self)
                {
                    room.Sockets.Remove(user);
                    left = [.. room.Sockets.Values];
                }
            foreach (var other in left) await other.SendAsync(Signal("peer_left", user));
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", default); }
                catch (WebSocketException) { }
        }
    }

    /// <summary>Relays one offer/answer/ice message to the connected member it names; anything else is dropped.</summary>
    private async Task RelayAsync(string id, string user, byte[] json)
    {
        JsonObject? message;
        try { message = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return; }
        if (Str(message, "type") is not ("offer" or "answer" or "ice") || Str(message, "to") is not { } to) return;
        Peer? target;
        string? role;
        lock (_lock)
        {
            if (!_rooms.TryGetValue(id, out var room) || !room.Members.TryGetValue(user, out role)) return;
            room.Sockets.TryGetValue(to, out target);
        }
        if (target is not null)
            await target.SendAsync(Signal(Str(message, "type")!, user, role, message!["payload"]?.DeepClone()));
    }
}
