using AlsaFen.Core.Model;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Collaboration;

/// <summary>A shared editing session for one running DAW.</summary>
/// <remarks>
/// The host owns the canonical document: it assigns every operation a sequence number, validates it, and forwards
/// it to the other participants. Each participant edits the shared <see cref="DawSession.Project"/> through the
/// ordinary commands, and every commit is converted to a patch that is shipped to the others and merged under the
/// rules in <see cref="DocumentPatch"/>. <see cref="PumpHost"/> and <see cref="PumpGuest"/> run from <see cref="Tick"/>.
/// </remarks>
public sealed partial class CollabSession : IUndoOverride, IDisposable
{
    /// <summary>
    /// Every participant applies edits to this one DAW session; the collaboration only ever
    /// replaces its project through ApplyCollaborationProject.
    /// </summary>
    private readonly DawSession _session;
    private readonly ICollabTransport _transport;
    private readonly MediaStore _media;
    private readonly CollabDocument _doc;
    private readonly CollabSessionOptions _options;
    /// <summary>
    /// Filled from transport threads and drained only in Tick on the UI thread, so every other
    /// field is touched by one thread only.
    /// </summary>
    private readonly ConcurrentQueue<(string User, CollabLinkState? Link, byte[]? Data)> _inbox = new();
    /// <summary>
    /// Keyed by user id with ordinal comparison; the local user is always present, which Slot and
    /// TickPresence rely on.
    /// </summary>
    private readonly Dictionary<string, CollabParticipant> _participants = new(StringComparer.Ordinal);

    /// <summary>
    /// Null until a guest receives its first snapshot; IsSynced, Flush, Rebuild and GuestOperation
    /// all treat null as not yet joined.
    /// </summary>
    private JsonObject? _canonical; // the authoritative canonical document (host), the agreed base (guests)
    private JsonObject _localDoc = new(); // the local session's project as a document; basis for new patches
    private Project? _localProject; // the project instance last applied to the local session
    /// <summary>
    /// Kept in send order, and the host confirms in that order, so a confirmed operation is
    /// normally at index 0.
    /// </summary>
    private readonly List<CollabOperation> _pending = []; // local operations not yet seen back from the host
    private bool _needsRebuild; // our own transactions happened since the last projection from canonical
    private long _sendSequence;
    private bool _disposed;
    private string? _hostId;
    private bool _welcomed;
    /// <summary>
    /// Index into _pending of the first operation not yet sent; reset to 0 on WELCOME so everything
    /// unconfirmed is resent after a reconnect.
    /// </summary>
    private int _sentPending;

    public string DocumentId { get; private set; } = "";
    public bool IsHost { get; }
    public CollabRole LocalRole { get; private set; }
    public string LocalUserId => _transport.LocalUserId;
    public long Seq { get; private set; }
    /// <summary>
    /// Throws if the local participant was removed; a guest's slot stays -1 until WELCOME, so
    /// callers clamp it with Math.Max.
    /// </summary>
    public int Slot => _participants[LocalUserId].Slot;
    public int PendingCount => _pending.Count;
    public bool IsSynced => _canonical is not null;
    public bool IsEnded { get; private set; }

    public DawSession Session => _session;
    public MediaStore Media => _media;

    /// <summary>
    /// Participants without a slot (-1) sort last; ties are ordered by user id so the list order is
    /// stable between calls.
    /// </summary>
    public IReadOnlyList<CollabParticipant> Participants => _participants.Values
        .OrderBy(p => p.Slot < 0 ? int.MaxValue : p.Slot).ThenBy(p => p.UserId, StringComparer.Ordinal).ToList();

    /// <summary>The state of the shared session as seen from this participant.</summary>
    public CollabStatus Status
    {
        get
        {
            if (IsEnded)
            {
                return CollabStatus.Ended;
            }

            if (IsHost)
            {
                return CollabStatus.Live;
            }

            // A guest counts as offline once the host's link drops, but keeps its agreed base so
            // the pending edits can be resent later.
            if (_hostId is null || !_participants.TryGetValue(_hostId, out var host) || !CollabLinkStates.IsConnected(host.Link))
            {
                return _canonical is not null ? CollabStatus.Offline : CollabStatus.Connecting;
            }

            return _canonical is not null ? CollabStatus.Live : CollabStatus.Syncing;
        }
    }

    private CollabSession(DawSession session, ICollabTransport transport, MediaStore media, CollabSessionOptions options, bool host)
    {
        _session = session;
        _transport = transport;
        _media = media;
        _options = options;
        _doc = new CollabDocument(media);
        IsHost = host;
        // The host is always the owner; a guest starts from the transport's role and falls back to
        // viewer when the role cannot be parsed.
        LocalRole = host
            ? CollabRole.Owner
            : CollabParticipant.ParseRole(transport.RoleOf(transport.LocalUserId)) ?? CollabRole.Viewer;

        _participants[transport.LocalUserId] = new CollabParticipant
        {
            UserId = transport.LocalUserId,
            IsLocal = true,
            DisplayName = options.DisplayName,
            Role = LocalRole,
            Slot = host ? 0 : -1,
            Link = CollabLinkState.DirectP2p,
        };

        // The transport reports changes synchronously; everything they touch is processed on the UI thread in Tick.
        transport.LinkChanged += OnLinkChanged;
        transport.Received += OnReceived;
        media.Completed += OnMediaCompleted;
        // From here on the session routes undo and redo to this object until End hands them back.
        session.UndoOverride = this;

        // Connections that already exist are reported through the queue so that behaviour is identical to new ones.
        foreach (var peer in transport.ConnectedPeers)
        {
            // A null payload with a link state is the queue's marker for a link change rather than
            // a frame.
            _inbox.Enqueue((peer, CollabLinkState.DirectP2p, null));
        }
    }

    /// <summary>Creates the host's session over an existing DAW session.</summary>
    public static CollabSession Host(DawSession session, ICollabTransport transport, MediaStore media, CollabSessionOptions? options = null)
    {
        var collab = new CollabSession(session, transport, media, options ?? new CollabSessionOptions(), true);
        // StartHost runs after construction so the host has a canonical document before the first
        // Tick.
        collab.StartHost();
        return collab;
    }

    /// <summary>Creates a guest's session over an existing DAW session; the shared project replaces it on arrival.</summary>
    public static CollabSession Join(DawSession session, ICollabTransport transport, MediaStore media, CollabSessionOptions? options = null)
        => new(session, transport, media, options ?? new CollabSessionOptions(), false);

    /// <summary>Applies peer input, shares edits, serves media and clears undo history. Call from the UI thread.</summary>
    public void Tick()
    {
        if (_disposed)
        {
            return;
        }

        var notify = false;
        // Draining the whole queue before shipping anything means link changes and frames are
        // handled in the order they arrived.
        while (_inbox.TryDequeue(out var item))
        {
            notify = true;
            if (item.Link is { } link)
            {
                HandleLink(item.User, link);
            }
            else if (item.Data is { } data)
            {
                HandleFrame(item.User, data);
            }

            // A handler can dispose the session, and the rest of Tick must not run on a disposed
            // session.
            if (_disposed)
            {
                return;
            }
        }

        if (IsEnded)
        {
            if (notify)
            {
                Changed?.Invoke();
            }

            return;
        }

        // An undo group that has ended is shipped at once and its record closed.
        var groupEnded = _undo is [.., { Open: true }] && !_session.InUndoGroup;
        Flush(force: groupEnded);
        if (groupEnded)
        {
            _undo[^1].Open = false;
        }

        // The agreed state changed or a local change has to be reverted: re-project it.
        if (_needsRebuild && _session.CanApplyRemoteChanges)
        {
            // Rebuild projects from _localDoc, so the latest local commit must already be folded
            // in.
            Flush(force: true);
            Rebuild();
            notify = true;
        }

        // Operations are pumped after the rebuild so that confirmations and new local edits go out
        // in the same tick.
        PumpOperations();
        PumpMedia();
        notify |= TickPresence();

        // Media that finished downloading is reloaded only when the session can take remote
        // changes; until then the paths stay queued.
        if (_reload.Count > 0 && _session.CanApplyRemoteChanges)
        {
            var paths = _reload.ToList();
            _reload.Clear();
            _session.ReloadMedia(paths);
        }

        if (notify)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Raised on the UI thread whenever the local project or a peer's media state changed.</summary>
    public event Action? Changed;

    /// <summary>Raised on the UI thread with a message for the user (rejected clip locks, reverted changes…).</summary>
    public event Action<string>? Notice;

    /// <summary>Raised (possibly on a transport thread) when the session has input to process.</summary>
    public event Action? WakeRequested;

    /// <summary>A copy of the canonical collaboration document, for inspection and testing.</summary>
    public JsonObject? CanonicalDocument => (JsonObject?)_canonical?.DeepClone();

    private void OnLinkChanged(string user, CollabLinkState state)
    {
        _inbox.Enqueue((user, state, null));
        WakeRequested?.Invoke();
    }

    private void OnReceived(string user, byte[] frame)
    {
        _inbox.Enqueue((user, null, frame));
        WakeRequested?.Invoke();
    }

    /// <summary>Ships a commit of the local session as a patch, and folds it into the agreed base if we have one.</summary>
    private void Flush(bool force)
    {
        // Without an agreed base there is nothing to diff against, so local edits made before sync
        // are never shipped.
        if (_canonical is null || IsEnded)
        {
            return;
        }

        var project = _session.Project;
        // Projects are compared by reference: an unchanged instance means no commit happened since
        // the last flush.
        if (ReferenceEquals(project, _localProject))
        {
            return;
        }

        var now = _options.Clock();
        // Commits are batched to at most one per FlushInterval unless forced; a skipped commit is
        // picked up by a later flush.
        if (!force && now - _lastFlush < _options.FlushInterval)
        {
            return;
        }

        _lastFlush = now;
        var document = _doc.Build(project);
        // The diff is taken against the last local document, not the canonical one, so each
        // operation holds only this commit's steps.
        var steps = DocumentPatch.Diff(_localDoc, document);
        var before = _localDoc;
        // The local baseline moves forward even when the change is then refused; the rebuild that
        // follows puts the agreed state back.
        _localDoc = document;
        _localProject = project;
        if (steps.Count == 0)
        {
            return;
        }

        // A viewer's edit is not sent; the rebuild projects the canonical document again, which
        // reverts it.
        if (LocalRole == CollabRole.Viewer)
        {
            _needsRebuild = true;
            Notice?.Invoke("You joined as a viewer: changes are not shared and will be reverted.");
            return;
        }

        // While we cannot reach the host our edits would pile up here for the whole outage; past the limit the
        // change is rejected and reverted instead of growing without bound.
        if (!IsHost && _pending.Count >= _options.MaxPending)
        {
            _needsRebuild = true;
            Notice?.Invoke("Too many changes are waiting for the connection; the latest change was reverted.");
            return;
        }

        // The session's last command describes this commit only when its result is the exact
        // project being flushed.
        var last = _session.LastCommand is { } command && ReferenceEquals(command.After, project) ? command : null;
        // For example an undo of "Move clip" ships with the label "Undo Move clip"; an ordinary
        // edit uses the session's label, then the command id, then "Edit".
        var label = (_undoMode switch
        {
            UndoMode.Undo => "Undo ",
            UndoMode.Redo => "Redo ",
            _ => null,
        }) + (_undoMode == UndoMode.None ? _session.LocalUndoLabel ?? last?.Id ?? "Edit" : _undoLabel);
        var operation = new CollabOperation(
            CollabOperation.NewId(), LocalUserId, Seq, 0,
            last?.Id,
            last?.Args, label, steps);
        // The undo entry is recorded before sequencing so a lock rejection in SequenceLocal can
        // remove it again with ForgetUndo.
        RecordUndo(operation, before, document);

        if (IsHost)
        {
            SequenceLocal(operation);
        }
        else
        {
            _pending.Add(operation);
        }
    }

    private DateTime _lastFlush = DateTime.MinValue;

    /// <summary>Re-projects the canonical document together with the unconfirmed local operations.</summary>
    private void Rebuild()
    {
        _needsRebuild = false;
        if (_canonical is null)
        {
            return;
        }

        // Pending operations are replayed on a copy of the agreed document in send order, the same
        // order the host will apply them.
        var projected = (JsonObject)_canonical.DeepClone();
        foreach (var op in _pending)
        {
            DocumentPatch.Apply(projected, op.Steps);
        }

        // If the projection matches what the session already shows, the project is not replaced,
        // which keeps selection and undo state as they are.
        if (JsonNode.DeepEquals(projected, _localDoc))
        {
            return;
        }

        Project next;
        try
        {
            // The slot is clamped to 0 because a guest has no slot (-1) until WELCOME.
            next = _doc.ToProject(projected, Math.Max(0, Slot), _session.Project);
        }
        catch (CollabProtocolException ex) when (_pending.Count > 0)
        {
            // We built an operation that cannot apply on top of the agreed state; drop it and revert to the agreed
            // state instead of failing the session.
            _pending.Clear();
            _sentPending = 0;
            Notice?.Invoke("Your unconfirmed changes conflicted with a collaborator and were discarded: " + ex.Message);
            _needsRebuild = true;
            return;
        }
        catch (CollabProtocolException ex)
        {
            // The agreed state cannot be projected locally; a guest asks the host for a fresh snapshot.
            Notice?.Invoke("The shared project could not be applied: " + ex.Message);
            if (!IsHost)
            {
                RequestResync();
            }

            return;
        }

        ApplyToSession(next, initial: false);
    }

    private void ApplyToSession(Project project, bool initial)
    {
        _session.ApplyCollaborationProject(project, initial);
        // The session may hold a different instance than the one passed in, so the stored instance
        // is read back for the reference check in Flush.
        _localProject = _session.Project;
        // Rebuilding _localDoc from the applied project keeps the next diff limited to changes the
        // user makes afterwards.
        _localDoc = _doc.Build(_localProject);
    }

    // ---- Receiving -------------------------------------------------------------------------------------------

    private void HandleFrame(string user, byte[] frame)
    {
        try
        {
            var decoded = CollabProtocol.Decode(frame);
            switch (decoded)
            {
                // Media chunks are accepted from any peer, so a guest can receive files that
                // another guest serves.
                case CollabProtocol.Chunk chunk:
                    HandleChunk(user, chunk);
                    break;
                case CollabProtocol.Message message:
                    if (IsHost)
                    {
                        HandleAsHost(user, message);
                    }
                    else if (user == _hostId)
                    {
                        HandleAsGuest(user, message);
                    }

                    break;
            }
        }
        catch (CollabProtocolException ex)
        {
            // Any protocol error is answered with an ERROR and counts towards the sender's
            // disconnect limit.
            Strike(user, ex.Code, ex.Message);
        }
    }

    private void Strike(string user, string code, string message, string? opId = null)
    {
        var payload = new JsonObject { ["code"] = code, ["message"] = message };
        if (opId is not null)
        {
            payload["op"] = opId;
        }

        Send(user, "ERROR", payload);

        // Too many malformed messages inside a minute: the guest is not usable, disconnect it.
        var now = _options.Clock();
        // A first strike starts a one-minute window; after more than 20 strikes inside it the peer
        // is disconnected.
        var (since, count) = _strikes.GetValueOrDefault(user, (now, 0));
        if (now - since > TimeSpan.FromMinutes(1))
        {
            since = now;
            count = 0;
        }

        _strikes[user] = (since, ++count);
        if (count > 20)
        {
            _transport.Disconnect(user);
            Notice?.Invoke(Participant(user).Name + " was disconnected after repeated invalid messages.");
        }
    }

    private readonly Dictionary<string, (DateTime Since, int Count)> _strikes = new(StringComparer.Ordinal);

    /// <summary>
    /// Every outgoing message carries a sequence number that rises by one per message; the return
    /// value reports whether the transport accepted it.
    /// </summary>
    private bool Send(string user, string type, JsonObject payload)
        => _transport.Send(user, CollabProtocol.Encode(type, payload, ++_sendSequence));

    private CollabParticipant Participant(string user)
    {
        // Creates an entry for an unknown user with the transport's role, viewer by default, and
        // the Connecting link state.
        if (!_participants.TryGetValue(user, out var participant))
        {
            participant = new CollabParticipant
            {
                UserId = user,
                Role = CollabParticipant.ParseRole(_transport.RoleOf(user)) ?? CollabRole.Viewer,
                Link = CollabLinkState.Connecting,
            };
            _participants[user] = participant;
        }

        return participant;
    }

    private void HandleLink(string user, CollabLinkState state)
    {
        // The transport can report the local user's own link; that participant always stays
        // DirectP2p.
        if (user == LocalUserId)
        {
            return;
        }

        var participant = Participant(user);
        var wasConnected = CollabLinkStates.IsConnected(participant.Link);
        participant.Link = state;
        // The verification code and role are refreshed on every link change because a reconnect
        // can change both.
        participant.VerificationCode = _transport.VerificationCode(user);
        if (CollabParticipant.ParseRole(_transport.RoleOf(user)) is { } role)
        {
            participant.Role = role;
        }

        var isConnected = CollabLinkStates.IsConnected(state);
        if (IsHost)
        {
            HostLinkChanged(participant, wasConnected, isConnected);
        }
        else
        {
            GuestLinkChanged(participant, wasConnected, isConnected);
        }
    }

    /// <summary>Leave the session. The host closes it for everybody.</summary>
    public void Leave()
    {
        if (IsEnded)
        {
            return;
        }

        // Anything not yet shipped is flushed and pumped before BYE, so it reaches the host first.
        Flush(true);
        PumpOperations();
        foreach (var participant in _participants.Values.Where(p => !p.IsLocal && CollabLinkStates.IsConnected(p.Link)))
        {
            Send(participant.UserId, "BYE", new JsonObject { ["reason"] = IsHost ? "closed" : "left" });
        }

        End();
    }

    private void End()
    {
        if (IsEnded)
        {
            return;
        }

        IsEnded = true;
        if (ReferenceEquals(_session.UndoOverride, this))
        {
            _session.UndoOverride = null;
        }

        // The project keeps its contents; the undo history of the collaboration cannot survive a transport change.
        _session.ResetHistory();
        _undo.Clear();
        _redo.Clear();
        Changed?.Invoke();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        if (!IsEnded)
        {
            End();
        }

        // _disposed is set after End so that the Changed event raised by End is still delivered.
        _disposed = true;
        _transport.LinkChanged -= OnLinkChanged;
        _transport.Received -= OnReceived;
        _media.Completed -= OnMediaCompleted;
    }

    /// <summary>The host reported the guest's (re)connection state.</summary>
    private void GuestLinkChanged(CollabParticipant participant, bool wasConnected, bool connected)
    {
        // Only a peer with the owner role is treated as the host; link changes of other peers
        // affect nothing here.
        if (participant.Role != CollabRole.Owner)
        {
            return;
        }

        if (connected && !wasConnected)
        {
            _hostId = participant.UserId;
            _welcomed = false;
            SendHello();
        }
        else if (!connected && wasConnected && participant.UserId == _hostId)
        {
            _welcomed = false;
            // Do not drop canonical: the unconfirmed local operations must survive a transient disconnect.
            if (_downloads.Count > 0)
            {
                foreach (var download in _downloads.Values)
                {
                    // A download keeps its source; clearing Requested makes PumpMedia ask again
                    // once that source is connected.
                    download.Requested = false; // ask again once the new peer is known
                }
            }

            Notice?.Invoke(_canonical is null
                ? "Connection to the host was lost."
                : "Connection to the host was lost; your changes are kept and sent when it is back.");
        }
    }

    private void SendHello()
    {
        if (_hostId is null)
        {
            return;
        }

        Send(_hostId, "HELLO", new JsonObject
        {
            ["protocol"] = 1,
            ["format"] = 79,
            ["name"] = _options.DisplayName,
            ["doc"] = DocumentId.Length > 0 ? DocumentId : null,
            ["lastSeq"] = _canonical is null || _canonicalInvalid ? (long)-1 : (long)Seq,
        });
    }

    /// <summary>Ask the host for a fresh snapshot because our projection of the document failed locally.</summary>
    private void RequestResync()
    {
        _welcomed = false;
        // Until a snapshot arrives, incoming operations are ignored, because they would be applied
        // to a base that does not project.
        _canonicalInvalid = true;
        SendHello();
    }

    /// <summary>Whether our projection of the agreed document failed; operations are ignored until the snapshot is fixed.</summary>
    private bool _canonicalInvalid;

    // ---- Guest -----------------------------------------------------------------------------------------------

    private void HandleAsGuest(string host, CollabProtocol.Message message)
    {
        var payload = message.Payload;
        switch (message.Type)
        {
            case "WELCOME":
                GuestWelcome(payload);
                break;
            case "PROJECT_SNAPSHOT":
                GuestSnapshot(payload);
                break;
            case "PROJECT_OPERATION":
                GuestOperation(host, payload);
                break;
            case "PEER_PRESENCE":
                GuestPresence(payload);
                break;
            case "ASSET_ANNOUNCE":
                break;
            case "ASSET_REQUEST":
                HandleAssetRequest(host, payload);
                break;
            case "ERROR":
                HandlePeerError(host, payload);
                break;
            case "BYE":
                Notice?.Invoke("The host ended the shared session. The project stays open here as an unsaved copy.");
                End();
                break;
            default:
                throw new CollabProtocolException("unknown_type", $"Unknown message type '{message.Type}'.");
        }
    }

    private void GuestWelcome(JsonObject payload)
    {
        var doc = CollabProtocol.Str(payload, "doc", 64);
        var slot = (int)CollabProtocol.Long(payload, "slot");
        // Slot 0 belongs to the host and the host hands out no slot at or above 4096, so any other
        // value is a protocol error.
        if (slot is <= 0 or >= 4096)
        {
            throw new CollabProtocolException("invalid_payload", "Invalid slot.");
        }

        if (CollabParticipant.ParseRole(CollabProtocol.Str(payload, "role", 16)) is not { } role)
        {
            throw new CollabProtocolException("invalid_payload", "Invalid role.");
        }

        // A different document id means the host restarted its session; unsent changes no longer apply to it and
        // are discarded.
        if (DocumentId.Length > 0 && doc != DocumentId)
        {
            if (_pending.Count > 0)
            {
                Notice?.Invoke("The host restarted the shared session; unsent changes were discarded.");
            }

            _pending.Clear();
            _canonical = null;
            Seq = 0;
        }

        DocumentId = doc;
        var us = _participants[LocalUserId];
        us.Slot = slot;
        us.Role = LocalRole = role;
        if (payload["participants"] is JsonArray roster)
        {
            // At most 64 roster entries are read, so a large roster cannot make the guest create
            // unlimited participants.
            foreach (var peer in roster.OfType<JsonObject>().Take(64))
            {
                GuestPresence(peer);
            }
        }

        _welcomed = true;
        // Everything still unconfirmed before a reconnect is resent now.
        _sentPending = 0;
    }

    private void GuestSnapshot(JsonObject payload)
    {
        // A snapshot for another document id, for example one sent before a restart, is dropped.
        if (CollabProtocol.Str(payload, "doc", 64) != DocumentId)
        {
            return;
        }

        var seq = CollabProtocol.Long(payload, "seq");
        if (payload["document"] is not JsonObject document)
        {
            throw new CollabProtocolException("invalid_payload", "Missing document.");
        }

        // On the first snapshot the session's own project is replaced outright; later snapshots
        // are merged with pending operations through a rebuild.
        var initial = _localProject is null;
        // The snapshot is projected before anything is stored, so a document that fails to project
        // leaves the previous state in place.
        var project = _doc.ToProject(document, Slot, initial ? null : _session.Project);
        _canonical = (JsonObject)document.DeepClone();
        _canonicalInvalid = false;
        Seq = seq;
        if (initial)
        {
            _pending.Clear();
            ApplyToSession(project, initial: true);
        }
        else
        {
            _needsRebuild = true;
        }

        RequestMedia(_canonical, _hostId);
    }

    private void GuestOperation(string host, JsonObject payload)
    {
        if (_canonical is null || _canonicalInvalid)
        {
            return;
        }

        var operation = CollabOperation.FromJson(payload, host, sequenced: true);
        // Operations at or below Seq were already applied, for example those sent again after a
        // reconnect.
        if (operation.Seq <= Seq)
        {
            return; // duplicate
        }

        // A gap in the sequence means operations were missed, so the guest asks for a fresh
        // snapshot instead of applying out of order.
        if (operation.Seq != Seq + 1)
        {
            RequestResync();
            return;
        }

        DocumentPatch.Apply(_canonical, operation.Steps);
        Seq = operation.Seq;
        // The cached set of shared media hashes is stale once canonical changes.
        _sharedHashes = null;

        // Our own operation coming back confirmed; otherwise remote steps kept the projection in sync already, so
        // only the local portion of the stack and the displayed project are re-projected.
        var own = operation.Author == LocalUserId ? _pending.FindIndex(p => p.Id == operation.Id) : -1;
        // When our oldest pending operation comes back, the canonical state now equals the old
        // base plus that operation, so the projection needs no rebuild.
        if (own == 0)
        {
            _pending.RemoveAt(0);
            // For example with 3 pending and 2 sent, confirming the first leaves 2 pending and 1
            // sent.
            _sentPending = Math.Max(0, _sentPending - 1);
        }
        else
        {
            if (own > 0)
            {
                _pending.RemoveAt(own);
                // The sent count moves down only when the removed operation was among those
                // already sent.
                if (_sentPending > own)
                {
                    _sentPending--;
                }
            }

            _needsRebuild = true;
        }

        if (operation.Author != LocalUserId)
        {
            RequestMedia(operation.Steps, host);
        }
    }

    private void HandlePeerError(string user, JsonObject payload)
    {
        var code = CollabProtocol.OptStr(payload, "code", 64) ?? "error";
        var message = CollabProtocol.OptStr(payload, "message", 400) ?? code;

        // An error naming a hash from the source of a download ends that download; other peers'
        // errors about a hash fall through.
        if (CollabProtocol.OptStr(payload, "hash", 64) is { } hash && _downloads.TryGetValue(hash, out var download) && download.Source == user)
        {
            _downloads.Remove(hash);
            Notice?.Invoke("A media file is not available from " + Participant(user).Name + ".");
            return;
        }

        // The host rejected an operation we sent; drop it and let the projection fall back to the agreed state.
        if (!IsHost && CollabProtocol.OptStr(payload, "op", 64) is { } opId)
        {
            var index = _pending.FindIndex(p => p.Id == opId);
            if (index >= 0)
            {
                _pending.RemoveAt(index);
                if (_sentPending > index)
                {
                    _sentPending--;
                }

                ForgetUndo(opId);
                _needsRebuild = true;
                Notice?.Invoke("Your change was not accepted: " + message);
                return;
            }
        }

        if (code is "incompatible" or "forbidden")
        {
            Notice?.Invoke(message);
        }
    }

    /// <summary>Sends our unconfirmed operations (in order) until their ids come back; safe to call every tick.</summary>
    private void PumpGuest()
    {
        if (!_welcomed || _hostId is null || _canonical is null)
        {
            return;
        }

        // Stops at the first send the transport refuses; the remaining operations go out on a
        // later tick in the same order.
        while (_sentPending < _pending.Count && Send(_hostId, "PROJECT_OPERATION", _pending[_sentPending].ToJson()))
        {
            _sentPending++;
        }
    }

    // ---- Host ------------------------------------------------------------------------------------------------

    private void StartHost()
    {
        DocumentId = CollabOperation.NewId();
        // Id block 0 goes to the host's own slot, matching the slot 0 it holds as a participant.
        var reserved = CollabDocument.AssignIdBlock(_session.Project, 0);
        if (!reserved.Equals(_session.Project))
        {
            _session.ApplyCollaborationProject(reserved, initial: false);
        }

        _localProject = _session.Project;
        _localDoc = _doc.Build(_localProject);
        // The host's canonical document starts as its current project at sequence 0.
        _canonical = (JsonObject)_localDoc.DeepClone();
        Seq = 0;
    }

    private readonly List<CollabOperation> _log = [];
    /// <summary>
    /// Sequence number of _log[0]; an operation's log index is its seq minus _logFirst.
    /// </summary>
    private long _logFirst = 1;
    private readonly Dictionary<string, int> _slots = new(StringComparer.Ordinal);
    /// <summary>
    /// Slot 0 is the host's; guests are numbered from 1 and keep their slot when they reconnect.
    /// </summary>
    private int _nextSlot = 1;

    private readonly Dictionary<string, GuestState> _guests = new(StringComparer.Ordinal);

    private sealed class GuestState
    {
        public bool Hello;
        public long SentSeq;
        public DateTime RateWindow;
        public int RateOps;
        public long RateBytes;
        /// <summary>
        /// A guest needs a full snapshot unless its HELLO shows a base the log can still bring up
        /// to date.
        /// </summary>
        public bool NeedsSnapshot = true;
    }

    /// <summary>The host reported a guest's (re)connection state.</summary>
    private void HostLinkChanged(CollabParticipant participant, bool wasConnected, bool connected)
    {
        var user = participant.UserId;
        if (connected && !wasConnected)
        {
            // A fresh state on each reconnect means the guest must send HELLO again before any
            // operation is accepted.
            _guests[user] = new GuestState();
        }
        else if (!connected && wasConnected)
        {
            if (_guests.TryGetValue(user, out var guest))
            {
                // The guest state is kept after a disconnect; the next link-up replaces it anyway.
                guest.Hello = false;
            }

            participant.EditingClip = null;
            // Transfers to or from the peer that left are dropped, and its downloads wait to be
            // requested again.
            DropTransfers(user);
            BroadcastPresence(participant);
        }
    }

    private void HandleAsHost(string user, CollabProtocol.Message message)
    {
        if (!_guests.TryGetValue(user, out var guest))
        {
            return; // guests are added on link notifications; we have no state for this user yet
        }

        var payload = message.Payload;
        switch (message.Type)
        {
            case "HELLO":
                HostHello(user, guest, payload);
                break;
            case "PROJECT_OPERATION":
                if (!guest.Hello)
                {
                    throw new CollabProtocolException("not_ready", "Send HELLO first.");
                }

                HostOperation(user, guest, payload, message.Bytes);
                break;
            case "PEER_PRESENCE":
                if (guest.Hello)
                {
                    HostPresence(user, payload, message.Bytes);
                }

                break;
            case "ASSET_REQUEST":
                HandleAssetRequest(user, payload);
                break;
            case "ERROR":
                HandlePeerError(user, payload);
                break;
            case "BYE":
                guest.Hello = false;
                _guests.Remove(user);
                if (_participants.Remove(user, out var left))
                {
                    left.Link = CollabLinkState.Disconnected;
                    DropTransfers(user);
                    BroadcastPresence(left);
                    Notice?.Invoke(left.Name + " left the session.");
                }

                break;
            case "ASSET_ANNOUNCE":
                break;
            default:
                throw new CollabProtocolException("unknown_type", $"Unknown message type '{message.Type}'.");
        }
    }

    private void HostHello(string user, GuestState guest, JsonObject payload)
    {
        var participant = Participant(user);
        // Any user the transport reports as owner is refused as a guest, as is any user with no
        // role.
        if (CollabParticipant.ParseRole(_transport.RoleOf(user)) is not { } role || role == CollabRole.Owner)
        {
            Send(user, "ERROR", new JsonObject { ["code"] = "forbidden", ["message"] = "Not a member of this session." });
            _transport.Disconnect(user);
            return;
        }

        if (CollabProtocol.Long(payload, "protocol") != 1 ||
            CollabProtocol.Long(payload, "format") != 79)
        {
            Send(user, "ERROR", new JsonObject
            {
                ["code"] = "incompatible",
                ["message"] = "Update GAS Music Studio: the shared project uses project format 79.",
            });
            _transport.Disconnect(user);
            return;
        }

        if (!_slots.TryGetValue(user, out var slot))
        {
            // Slots run from 1 to 4095; once they are used up new guests are refused with a
            // protocol error.
            if (_nextSlot >= 4096)
            {
                throw new CollabProtocolException("full", "No free slots.");
            }

            _slots[user] = slot = _nextSlot++;
        }

        participant.Role = role;
        participant.Slot = slot;
        participant.DisplayName = CleanName(CollabProtocol.OptStr(payload, "name", 200));

        var claim = CollabProtocol.OptStr(payload, "doc", 64);
        var lastSeq = CollabProtocol.OptLong(payload, "lastSeq", -1);
        guest.Hello = true;
        // The log can replay a guest only if its document id matches and its lastSeq lies between
        // _logFirst - 1 and Seq; otherwise it gets a snapshot.
        guest.NeedsSnapshot = claim != DocumentId || lastSeq < _logFirst - 1 || lastSeq > Seq;
        guest.SentSeq = guest.NeedsSnapshot ? Seq : lastSeq;

        Send(user, "WELCOME", new JsonObject
        {
            ["doc"] = DocumentId,
            ["slot"] = slot,
            ["role"] = CollabParticipant.RoleName(role),
            ["seq"] = Seq,
            ["participants"] = new JsonArray((from p in _participants.Values
                                              where p.UserId != user
                                              select (JsonNode)PresencePayload(p)).ToArray()),
        });
        // Other guests learn about the newcomer only once it has sent HELLO.
        BroadcastPresence(participant);
    }

    /// <summary>Sanitises a participant name: printable, no line breaks, at most 64 characters.</summary>
    internal static string CleanName(string? name)
        => string.IsNullOrWhiteSpace(name)
            ? ""
            : new string(name.Where(c => !char.IsControl(c)).Take(64).ToArray()).Trim();

    private bool RateLimited(GuestState guest, int bytes)
    {
        var now = _options.Clock();
        // A fixed one-second window: both counters restart when the second after the first message
        // in the window has passed.
        if (now - guest.RateWindow >= TimeSpan.FromSeconds(1))
        {
            guest.RateWindow = now;
            guest.RateOps = 0;
            guest.RateBytes = 0;
        }

        guest.RateOps++;
        guest.RateBytes += bytes;
        return guest.RateOps > _options.MaxOperationsPerSecond || guest.RateBytes > _options.MaxOperationBytesPerSecond;
    }

    private void HostOperation(string user, GuestState guest, JsonObject payload, int bytes)
    {
        var opId = payload["op"] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length <= 64
            ? s : null; // included in error replies so that guests can drop the edit
        var participant = Participant(user);
        // The role is refreshed from the transport on every operation, so a role change applies at
        // once.
        if (CollabParticipant.ParseRole(_transport.RoleOf(user)) is { } role)
        {
            participant.Role = role;
        }

        if (participant.Role != CollabRole.Editor)
        {
            Strike(user, "forbidden", "Viewers cannot change the project.", opId);
            return;
        }

        // Operations over 8 MiB (8388608 bytes) are refused before they are parsed.
        if (bytes > 8388608)
        {
            Strike(user, "too_large", "The change is too large to share.", opId);
            return;
        }

        if (RateLimited(guest, bytes))
        {
            Strike(user, "rate_limited", "Too many changes per second.", opId);
            return;
        }

        CollabOperation operation;
        try
        {
            operation = CollabOperation.FromJson(payload, user, sequenced: false);
        }
        catch (CollabProtocolException ex)
        {
            Strike(user, ex.Code, ex.Message, opId);
            return;
        }

        // The id is recorded before the lock and projection checks, so a resent copy of a refused
        // operation is ignored silently.
        if (!MarkProcessed(user, operation.Id))
        {
            return; // the guest re-sent an operation we already applied (unconfirmed across a disconnect)
        }

        if (LockHolder(operation.Steps, user) is { } holder)
        {
            Send(user, "ERROR", new JsonObject
            {
                ["code"] = "lock_held",
                ["op"] = operation.Id,
                ["message"] = "The clip is being edited by " + holder.Name + ".",
            });
            return;
        }

        // The change is applied to a copy, and only if that copy projects does it replace
        // canonical.
        var next = (JsonObject)_canonical!.DeepClone();
        DocumentPatch.Apply(next, operation.Steps);
        try
        {
            // Rejecting a result that cannot be projected keeps the agreed state valid.
            _doc.ToProject(next, 0, null);
        }
        catch (CollabProtocolException ex)
        {
            Strike(user, ex.Code, ex.Message, operation.Id);
            return;
        }

        _canonical = next;
        Append(operation);
        // The host's own displayed project then picks up the guest's change through a rebuild.
        _needsRebuild = true;
        RequestMedia(operation.Steps, user);
    }

    /// <summary>Sequences our own operation; a change to a clip another participant holds is reverted instead.</summary>
    private void SequenceLocal(CollabOperation op)
    {
        if (LockHolder(op.Steps, LocalUserId) is { } holder)
        {
            ForgetUndo(op.Id);
            _needsRebuild = true;
            Notice?.Invoke("The clip is being edited by " + holder.Name + "; your change was reverted.");
            return;
        }

        DocumentPatch.Apply(_canonical!, op.Steps);
        Append(op);
    }

    private void Append(CollabOperation op)
    {
        Seq++;
        _log.Add(op with { Seq = Seq });
        // The log is trimmed only after it passes LogCapacity + 256, then cut back to LogCapacity,
        // so trimming happens in batches. For example with a capacity of 1000, reaching 1257
        // entries drops the oldest 257.
        if (_log.Count > _options.LogCapacity + 256)
        {
            var drop = _log.Count - _options.LogCapacity;
            _log.RemoveRange(0, drop);
            _logFirst += drop;
        }

        _sharedHashes = null;
    }

    /// <summary>Remembers that an operation was applied; repeats (after a guest reconnect) are recognised by their id.</summary>
    private bool MarkProcessed(string author, string id)
    {
        if (!_processed.TryGetValue(author, out var seen))
        {
            _processed[author] = seen = (new HashSet<string>(StringComparer.Ordinal), new Queue<string>());
        }

        if (!seen.Item1.Add(id))
        {
            return false;
        }

        seen.Item2.Enqueue(id);
        // Twice the log capacity of ids are kept per author; an older id resent would be applied
        // again.
        while (seen.Item2.Count > _options.LogCapacity * 2) // only the most recent ids are remembered
        {
            seen.Item1.Remove(seen.Item2.Dequeue());
        }

        return true;
    }

    private readonly Dictionary<string, (HashSet<string> Ids, Queue<string> Order)> _processed = new(StringComparer.Ordinal);

    /// <summary>Who holds a clip lock that conflicts with the steps, if anybody.</summary>
    private CollabParticipant? LockHolder(IReadOnlyList<PatchStep> steps, string author)
    {
        if (!_options.EnforceLocks)
        {
            return null;
        }

        var now = _options.Clock();
        foreach (var holder in _participants.Values)
        {
            if (holder.UserId == author || holder.EditingClip is not var (track, clip))
            {
                continue;
            }

            // The local holder's lock always counts; a remote one counts only while connected and
            // reporting presence within LockTimeout.
            if (!holder.IsLocal && (!CollabLinkStates.IsConnected(holder.Link) || now - holder.PresenceAt > _options.LockTimeout))
            {
                continue; // a disconnected peer no longer holds its lock
            }

            var trackKey = DocumentPatch.FormatKey(track);
            var clipKey = DocumentPatch.FormatKey(clip);
            foreach (var step in steps)
            {
                if (Touches(step, trackKey, clipKey))
                {
                    return holder;
                }
            }
        }

        return null;
    }

    /// <summary>Whether the step reaches inside another clip (and would therefore conflict with its lock holder).</summary>
    private static bool Touches(PatchStep step, string track, string clip)
    {
        var path = step.Path;
        // Only steps under "tracks" can touch a clip.
        if (path[0] != "tracks")
        {
            return false;
        }

        if (path.Count == 1)
        {
            return true; // the whole track list changed: any locked clip could be the one changing
        }

        if (path[1] != track)
        {
            return false;
        }

        if (path.Count == 2)
        {
            // Replacing or removing the track conflicts; a pure position change of the track does
            // not.
            return !step.HasAfter || step.HasValue; // the track itself changed
        }

        if (path[2] != "clips")
        {
            return false;
        }

        // A change to the whole clip list of the track, or to the locked clip itself, conflicts.
        return path.Count == 3 || path[3] == clip;
    }

    /// <summary>Sends each guest what it is missing; safe to call every tick.</summary>
    private void PumpHost()
    {
        foreach (var (user, guest) in _guests)
        {
            if (!guest.Hello || !_participants.TryGetValue(user, out var participant) || !CollabLinkStates.IsConnected(participant.Link))
            {
                continue;
            }

            // The guest's next operation has been trimmed from the log, so it can only catch up
            // through a snapshot.
            if (!guest.NeedsSnapshot && guest.SentSeq + 1 < _logFirst && guest.SentSeq < Seq)
            {
                guest.NeedsSnapshot = true; // fell behind the retained history
            }

            if (guest.NeedsSnapshot)
            {
                var snapshot = new JsonObject { ["doc"] = DocumentId, ["seq"] = Seq, ["document"] = _canonical!.DeepClone() };
                if (Send(user, "PROJECT_SNAPSHOT", snapshot))
                {
                    guest.NeedsSnapshot = false;
                    // The snapshot carries everything up to Seq, so sending operations resumes
                    // after it.
                    guest.SentSeq = Seq;
                }

                continue;
            }

            // The log index is seq minus _logFirst; for example with _logFirst 101 and SentSeq 150
            // the next entry sent is _log[50].
            while (guest.SentSeq < Seq && Send(user, "PROJECT_OPERATION", _log[(int)(guest.SentSeq + 1 - _logFirst)].ToJson()))
            {
                guest.SentSeq++;
            }
        }
    }

    private void PumpOperations()
    {
        if (IsHost)
        {
            PumpHost();
        }
        else
        {
            PumpGuest();
        }
    }
}
