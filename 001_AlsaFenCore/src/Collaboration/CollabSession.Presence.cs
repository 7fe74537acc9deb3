/*
 * Keeps every participant's selected track and edited clip in step, and treats the edited clip as
 * a lock. TickPresence, run every tick, copies the local selection into the local participant,
 * clears clips of remote peers whose presence is older than LockTimeout, and ships the local
 * presence: the host broadcasts it to greeted guests, and a guest sends it to the host once
 * welcomed. HostPresence stores a guest's report and rebroadcasts it; GuestPresence applies
 * relayed reports, including name, role, slot and link. EditorOf exposes the resulting remote
 * locks to the interface.
 */
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Collaboration;

public sealed partial class CollabSession
{
    /// <summary>
    /// The presence last sent, compared with the current one to choose between PresenceInterval and
    /// PresenceHeartbeat.
    /// </summary>
    private string? _lastPresenceKey;

    /// <summary>Who currently edits a clip, if anybody (for showing remote locks in the interface).</summary>
    public CollabParticipant? EditorOf(ulong trackId, ulong clipId)
        => _participants.Values.FirstOrDefault(p => !p.IsLocal && p.EditingClip == (trackId, clipId));

    /// <summary>Ships the local presence (selection, clip being edited) and locks whose holders timed out.</summary>
    private bool TickPresence()
    {
        var now = _options.Clock();
        var us = _participants[LocalUserId];
        us.SelectedTrackId = _session.SelectedTrackId;
        us.EditingClip = _session.SelectedClip;
        us.PresenceAt = now;

        // Locks of peers that stopped reporting their presence expire.
        var expired = false;
        foreach (var p in _participants.Values)
        {
            // Only remote entries expire; the local one is refreshed above on every tick.
            if (!p.IsLocal && p.EditingClip is not null && now - p.PresenceAt > _options.LockTimeout)
            {
                p.EditingClip = null;
                expired = true;
            }
        }

        // Track 3 with no edited clip gives "3|".
        var key = $"{us.SelectedTrackId}|{us.EditingClip}";
        // A changed selection goes out once PresenceInterval has passed; an unchanged one is
        // re-sent only after PresenceHeartbeat, which keeps peers' view of our lock from timing
        // out.
        var due = key != _lastPresenceKey
            ? now - _lastPresenceSent >= _options.PresenceInterval
            : now - _lastPresenceSent >= _options.PresenceHeartbeat;
        // A guest sends nothing before WELCOME or without a known host, but still reports lock
        // expiry.
        if (!due || (!IsHost && (!_welcomed || _hostId is null)))
        {
            return expired;
        }

        _lastPresenceSent = now;
        _lastPresenceKey = key;
        if (IsHost)
        {
            BroadcastPresence(us);
        }
        else
        {
            Send(_hostId!, "PEER_PRESENCE", PresencePayload(us));
        }

        // True makes Tick raise Changed.
        return true;
    }

    /// <summary>
    /// MinValue makes the first check due at once.
    /// </summary>
    private DateTime _lastPresenceSent = DateTime.MinValue;

    private JsonObject PresencePayload(CollabParticipant p)
    {
        var payload = new JsonObject
        {
            ["user"] = p.UserId,
            ["name"] = p.DisplayName,
            ["role"] = CollabParticipant.RoleName(p.Role),
            ["slot"] = p.Slot,
            ["link"] = CollabLinkStates.Name(p.IsLocal ? CollabLinkState.DirectP2p : p.Link),
            ["selectedTrack"] = p.SelectedTrackId,
        };
        // "clip" is omitted when nothing is edited, so ReadClip yields null at the receiver and
        // the lock clears.
        if (p.EditingClip is var (track, clip))
        {
            payload["clip"] = new JsonObject { ["trackId"] = track, ["clipId"] = clip };
        }

        return payload;
    }

    private void BroadcastPresence(CollabParticipant about)
    {
        var payload = PresencePayload(about);
        foreach (var (user, guest) in _guests)
        {
            // Only guests that sent HELLO, are still connected and are not the subject receive it;
            // each gets its own clone because a JsonNode can have only one parent.
            if (guest.Hello && user != about.UserId && _participants.TryGetValue(user, out var p) && CollabLinkStates.IsConnected(p.Link))
            {
                Send(user, "PEER_PRESENCE", (JsonObject)payload.DeepClone());
            }
        }
    }

    private static ulong? OptId(JsonObject o, string key)
    {
        if (o[key] is null)
        {
            return null;
        }

        if (o[key] is JsonValue v && v.TryGetValue<ulong>(out var u))
        {
            return u;
        }

        // Whole, non-negative doubles below 2^53 are accepted: 12.0 gives 12, while 12.5 or -1
        // throws.
        if (o[key] is JsonValue d && d.TryGetValue<double>(out var f) && f >= 0 && f == Math.Floor(f) && f < 9007199254740992)
        {
            return (ulong)f;
        }

        throw new CollabProtocolException("invalid_payload", $"'{key}' must be an id.");
    }

    private static (ulong Track, ulong Clip)? ReadClip(JsonObject payload)
    {
        // A missing or non-object "clip" means no lock; an id of the wrong type throws from OptId.
        if (payload["clip"] is not JsonObject c || OptId(c, "trackId") is not { } track || OptId(c, "clipId") is not { } clip)
        {
            return null;
        }

        return (track, clip);
    }

    private void HostPresence(string user, JsonObject payload, int bytes)
    {
        if (bytes > 4096)
        {
            throw new CollabProtocolException("too_large", "Presence message is too large.");
        }

        var participant = Participant(user);
        participant.SelectedTrackId = OptId(payload, "selectedTrack");
        participant.EditingClip = ReadClip(payload);
        // The time stamp comes from the host's own clock, not from the guest.
        participant.PresenceAt = _options.Clock();
        BroadcastPresence(participant);
    }

    private void GuestPresence(JsonObject payload)
    {
        var user = CollabProtocol.Str(payload, "user", 128);
        // Our own relayed presence and empty ids are ignored.
        if (user == LocalUserId || user.Length == 0)
        {
            return;
        }

        var participant = Participant(user);
        participant.DisplayName = CleanName(CollabProtocol.OptStr(payload, "name", 200));
        participant.Role = CollabParticipant.ParseRole(CollabProtocol.OptStr(payload, "role", 16)) ?? participant.Role;
        // The slot is clamped to -1…4096, so 9999 becomes 4096.
        participant.Slot = (int)Math.Clamp(CollabProtocol.OptLong(payload, "slot", participant.Slot), -1, 4096);
        if (user != _hostId) // the host sets its own link state locally
        {
            // Unrecognised link names become Disconnected.
            participant.Link = CollabProtocol.OptStr(payload, "link", 32) switch
            {
                "DIRECT_P2P" => CollabLinkState.DirectP2p,
                "TURN_RELAY" => CollabLinkState.TurnRelay,
                "CONNECTING" => CollabLinkState.Connecting,
                "FAILED" => CollabLinkState.Failed,
                _ => CollabLinkState.Disconnected,
            };
        }

        participant.SelectedTrackId = OptId(payload, "selectedTrack");
        participant.EditingClip = ReadClip(payload);
        participant.PresenceAt = _options.Clock();
    }
}
