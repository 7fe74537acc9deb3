/*
 * Finds "cas:" media references in the shared document and in incoming patch steps, downloads each
 * missing file from the peer that supplied the reference, and serves files back to peers in
 * chunks. Want skips files already stored or already downloading and sends an ASSET_REQUEST
 * carrying the bytes already held, so a download resumes where it stopped. PumpMedia, run every
 * tick, re-sends unrequested downloads and streams queued uploads. HandleAssetRequest answers only
 * for hashes the shared project uses: a stored file becomes an upload, and a file still
 * downloading parks the requester until HandleChunk completes it or FailParked rejects it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Collaboration;

public sealed partial class CollabSession
{
    /// <summary>
    /// String values under these keys count as media references only when they start with "cas:".
    /// </summary>
    private static readonly HashSet<string> RefKeys = new(StringComparer.Ordinal) { "file", "sample", "samplePath" };
    /// <summary>
    /// Under these keys the value is an object mapping arbitrary keys (such as pads) to references,
    /// so every string entry inside it is checked whatever its own key is.
    /// </summary>
    private static readonly HashSet<string> RefMapKeys = new(StringComparer.Ordinal) { "pads", "padSamples" };

    /// <summary>
    /// Keyed by content hash, so there is at most one download per file; an entry leaves on
    /// completion, on a not_found error from its source, or after the third failed completion.
    /// </summary>
    private readonly Dictionary<string, Download> _downloads = new(StringComparer.Ordinal);
    private readonly List<Upload> _uploads = [];
    /// <summary>
    /// Hashes referenced by canonical plus pending operations; reset to null whenever canonical
    /// changes and before each asset request, then rebuilt lazily by IsShared.
    /// </summary>
    private HashSet<string>? _sharedHashes;

    private sealed class Download
    {
        public required string Hash;
        public required string Name;
        public required string Source;
        /// <summary>
        /// False means no request is outstanding; PumpMedia sends such downloads again on the next
        /// tick.
        /// </summary>
        public bool Requested;
        /// <summary>
        /// Failed completions so far; the download is dropped when this reaches 3.
        /// </summary>
        public int Attempts;
    }

    public int DownloadCount => _downloads.Count;

    /// <summary>Media downloads currently in progress, with how many bytes of each have arrived.</summary>
    public IReadOnlyList<(string Name, long Received)> Downloads
        => _downloads.Values.Select(d => (d.Name, _media.PartialLength(d.Hash))).ToList();

    /// <summary>Adds the cas references found in a project document (or a patch payload) to the list.</summary>
    private static void CollectReferences(JsonNode? node, string? key, List<string> into)
    {
        // Only a string stored under a reference key is collected: {"file":"cas:…"} adds it, but a
        // bare "cas:…" string inside an array (key null) is not.
        switch (node)
        {
            case JsonValue value when key is not null && RefKeys.Contains(key)
                && value.TryGetValue<string>(out var s) && s.StartsWith("cas:", StringComparison.Ordinal):
                into.Add(s);
                break;
            case JsonObject obj:
                foreach (var (childKey, child) in obj)
                {
                    // The map's entries are read directly, and continue skips recursion, so
                    // objects nested inside a map are not searched.
                    if (RefMapKeys.Contains(childKey) && child is JsonObject map)
                    {
                        foreach (var (_, mediaRef) in map)
                        {
                            if (mediaRef is JsonValue mr && mr.TryGetValue<string>(out var s2) && s2.StartsWith("cas:", StringComparison.Ordinal))
                            {
                                into.Add(s2);
                            }
                        }

                        continue;
                    }

                    CollectReferences(child, childKey, into);
                }

                break;
            case JsonArray arr:
                foreach (var child in arr)
                {
                    // Array elements get a null key, so only objects inside arrays can yield
                    // references.
                    CollectReferences(child, null, into);
                }

                break;
        }
    }

    private void RequestMedia(IReadOnlyList<PatchStep> steps, string source)
    {
        var references = new List<string>();
        foreach (var step in steps.Where(s => s.HasValue))
        {
            // The last path segment is the key the value was written under.
            var key = step.Path[^1];
            // A map entry (pad sample library keyed by pad) names the reference one level above.
            if (step.Path.Count > 1 && RefMapKeys.Contains(step.Path[^2]))
            {
                // Passing "file" makes a string written directly at pads/<pad> count as a
                // reference.
                CollectReferences(step.Value, "file", references);
            }
            else
            {
                CollectReferences(step.Value, key, references);
            }
        }

        Want(references, source);
    }

    private void RequestMedia(JsonObject document, string source)
    {
        var references = new List<string>();
        CollectReferences(document, null, references);
        Want(references, source);
    }

    private void Want(List<string> references, string source)
    {
        foreach (var reference in references)
        {
            // References that do not parse are skipped.
            if (MediaStore.ParseReference(reference) is not var (hash, name))
            {
                continue;
            }

            // Already downloaded or in the download list.
            if (_media.Has(hash) || _downloads.ContainsKey(hash))
            {
                continue;
            }

            _media.ToLocalPath(reference);
            var download = new Download { Hash = hash, Name = name, Source = source };
            _downloads[hash] = download;
            // If the source is not connected, SendRequest leaves Requested false and PumpMedia
            // retries later.
            SendRequest(download);
        }
    }

    private void SendRequest(Download download)
    {
        if (!_participants.TryGetValue(download.Source, out var source) || !CollabLinkStates.IsConnected(source.Link))
        {
            download.Requested = false; // take it up again when the source is connected
            return;
        }

        // Requested records whether the transport accepted the frame, so a refused send is
        // retried; the offset lets a partly received file resume.
        download.Requested = Send(download.Source, "ASSET_REQUEST", new JsonObject
        {
            ["hash"] = download.Hash,
            ["name"] = download.Name,
            ["offset"] = _media.PartialLength(download.Hash),
        });
    }

    /// <summary>Whether the shared project (canonical document, including unconfirmed local edits) uses the media.</summary>
    private bool IsShared(string hash)
    {
        // With no document yet, nothing counts as shared, and requests are answered with
        // not_found.
        if (_canonical is null)
        {
            return false;
        }

        _sharedHashes ??= [.. SharedHashes()];
        return _sharedHashes.Contains(hash);
    }

    private IEnumerable<string> SharedHashes()
    {
        var references = new List<string>();
        CollectReferences(_canonical!, null, references);
        foreach (var op in _pending)
        {
            foreach (var step in op.Steps.Where(s => s.HasValue))
            {
                // Uses the same key choice as RequestMedia for patch steps.
                CollectReferences(step.Value, step.Path.Count > 1 && RefMapKeys.Contains(step.Path[^2]) ? "file" : step.Path[^1], references);
            }
        }

        // References that do not parse are dropped; duplicates collapse in the set built by
        // IsShared.
        return references.Select(r => MediaStore.ParseReference(r)).Where(r => r is not null).Select(r => r!.Value.Hash);
    }

    private void HandleAssetRequest(string user, JsonObject payload)
    {
        var hash = CollabProtocol.Str(payload, "hash", 64);
        if (!MediaStore.IsHash(hash))
        {
            throw new CollabProtocolException("invalid_payload", "Invalid media hash.");
        }

        var offset = Math.Max(0, CollabProtocol.OptLong(payload, "offset", 0));
        // A guest serves media only to the host.
        if (!IsHost && user != _hostId)
        {
            return;
        }

        // Cleared so the check sees the latest canonical document and pending operations.
        _sharedHashes = null;
        if (!IsShared(hash))
        {
            Send(user, "ERROR", new JsonObject { ["code"] = "not_found", ["hash"] = hash, ["message"] = "Not part of the shared project." });
            return;
        }

        if (_media.Has(hash))
        {
            // A repeated request replaces the existing upload for that peer and hash, so the
            // stream restarts at the new offset instead of running twice.
            _uploads.RemoveAll(u => u.Peer == user && u.Hash == hash);
            _uploads.Add(new Upload { Peer = user, Hash = hash, Offset = offset });
        }
        else if (_downloads.ContainsKey(hash))
        {
            // Requesters wait here until the download finishes (HandleChunk) or fails
            // (FailParked).
            if (!_parked.TryGetValue(hash, out var waiting))
            {
                _parked[hash] = waiting = [];
            }

            waiting.Add((user, offset));
        }
        else
        {
            Send(user, "ERROR", new JsonObject { ["code"] = "not_found", ["hash"] = hash, ["message"] = "The media file is not available." });
        }
    }

    /// <summary>
    /// Completed paths are reloaded by Tick, only once the session can apply remote changes.
    /// </summary>
    private void OnMediaCompleted(string hash, string path) => _reload.Add(path);

    /// <summary>Requests pending downloads and serves queued uploads; safe to call every tick.</summary>
    private void PumpMedia()
    {
        // Only downloads without an outstanding request are sent again.
        foreach (var download in _downloads.Values.Where(d => !d.Requested).ToList())
        {
            SendRequest(download);
        }

        for (var i = 0; i < _uploads.Count; i++)
        {
            var upload = _uploads[i];
            if (!_participants.TryGetValue(upload.Peer, out var participant) || !CollabLinkStates.IsConnected(participant.Link))
            {
                // i-- keeps the loop index on the element that moved into this position.
                _uploads.RemoveAt(i--);
                continue;
            }

            // Keep each peer's transmit queue short so that large files do not flood reliable channels.
            for (var sent = 0; sent < 64 && _transport.QueuedBytes(upload.Peer) < _options.MediaQueueBytes; sent++)
            {
                var chunk = _media.ReadChunk(upload.Hash, upload.Offset, out var total);
                if (chunk is null)
                {
                    Send(upload.Peer, "ERROR", new JsonObject { ["code"] = "not_found", ["hash"] = upload.Hash, ["message"] = "The media file is not available." });
                    // An offset of -1 marks the upload finished or failed so it is removed below.
                    upload.Offset = -1;
                    break;
                }

                // On a refused send the offset stays put, so the same chunk is read and sent again
                // next tick.
                if (!_transport.Send(upload.Peer, CollabProtocol.EncodeChunk(upload.Hash, upload.Offset, total, chunk)))
                {
                    break;
                }

                upload.Offset += chunk.Length;
                // Offset 600 plus a 400-byte chunk with total 1000 gives 1000, which ends the
                // upload.
                if (upload.Offset >= total)
                {
                    upload.Offset = -1;
                    break;
                }
            }

            if (upload.Offset < 0)
            {
                _uploads.RemoveAt(i--);
            }
        }
    }

    /// <summary>Stores a media chunk from the source of a download; completes the file once every byte arrived.</summary>
    private void HandleChunk(string user, CollabProtocol.Chunk chunk)
    {
        // Chunks of files not being downloaded from this peer (late resends after completion, or
        // another peer's) are ignored.
        if (!_downloads.TryGetValue(chunk.Hash, out var download) || download.Source != user)
        {
            return;
        }

        _media.WriteChunk(chunk.Hash, chunk.Offset, chunk.Total, chunk.Data.Span);
        // Completion is tried only for the chunk that reaches the end, e.g. offset 600 plus 400
        // bytes of a 1000-byte file.
        if (chunk.Offset + chunk.Data.Length < chunk.Total)
        {
            return;
        }

        bool complete;
        try
        {
            complete = _media.TryComplete(chunk.Hash, download.Name, out _);
        }
        catch (CollabProtocolException)
        {
            // The part was deleted; ask for the whole file again a few times before giving up.
            if (++download.Attempts < 3)
            {
                // PumpMedia re-sends the request, asking from the current partial length.
                download.Requested = false;
                return;
            }

            _downloads.Remove(chunk.Hash);
            FailParked(chunk.Hash);
            Notice?.Invoke("A media file from " + Participant(user).Name + " arrived damaged and was dropped.");
            return;
        }

        // A false result returns and keeps the download entry.
        if (!complete)
        {
            return;
        }

        _downloads.Remove(chunk.Hash);
        // Requests that waited for this file are served now.
        if (_parked.Remove(chunk.Hash, out var waiting))
        {
            foreach (var (peer, offset) in waiting)
            {
                // Replaces any upload already running for that peer and file.
                _uploads.RemoveAll(u => u.Peer == peer && u.Hash == chunk.Hash);
                _uploads.Add(new Upload { Peer = peer, Hash = chunk.Hash, Offset = offset });
            }
        }

        Changed?.Invoke();
    }

    /// <summary>Tells the peers waiting for a file that will not arrive that it is not available.</summary>
    private void FailParked(string hash)
    {
        // Nothing parked for this hash: nobody to notify.
        if (!_parked.Remove(hash, out var waiting))
        {
            return;
        }

        foreach (var (peer, _) in waiting)
        {
            Send(peer, "ERROR", new JsonObject { ["code"] = "not_found", ["hash"] = hash, ["message"] = "The media file is not available." });
        }
    }

    private void DropTransfers(string user)
    {
        // Called when a peer disconnects or leaves: its uploads and parked requests are discarded,
        // and downloads from it are marked unrequested so they are asked for again.
        _uploads.RemoveAll(u => u.Peer == user);
        foreach (var waiting in _parked.Values)
        {
            waiting.RemoveAll(w => w.Peer == user);
        }

        foreach (var download in _downloads.Values.Where(d => d.Source == user))
        {
            download.Requested = false;
        }
    }
}
