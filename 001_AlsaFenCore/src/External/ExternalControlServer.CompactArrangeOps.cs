/*
 * Holds the compact arrangement tools, the record for a pending request and the per-connection
 * client. Each tool turns the caller's fields into a JSON argument object, runs one or more named
 * operations through Op, then returns a fresh view of what changed: the sections, the notes list,
 * the finish status or the layer matrix. A Pending moves out of its initial phase at most once, so
 * starting it and expiring it cannot both succeed. A Client queues outgoing messages on a bounded
 * channel that SendLoop drains onto the WebSocket, and any send failure, full queue or oversized
 * message cancels the whole connection.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer
{
    /// <summary>
    /// Compact arrangement tools: section energy, auto-arrange, song structure,
    /// inserting bars, deleting or duplicating a time span, layers and notes.
    /// </summary>
    sealed partial class CompactTools
    {
        // Set a section's energy target, then return the advice.
        internal JsonNode SetEnergy(Fields f)
        {
            var o = new JsonObject();
            // The section is found by its start beat from Range(f), with an exact double match;
            // First throws if no section marker starts there.
            if (f.Has("section"))
            {
                var (start, _) = Range(f);
                o["id"] = (ulong)S.Project.Markers.First(m => m.IsSection && m.Start == start).Id;
            }
            if (f.Has("target")) o["target"] = f.Number("target");
            Op("arrangement.setEnergyTarget", o);
            // The clone has no parent, so the caller can place the advice inside another JSON
            // tree, which JsonNode does not allow for a node that already has a parent.
            return Op("arrangement.advice", null).DeepClone();
        }

        // Lay the whole song out into the sections that already exist.
        internal JsonNode AutoArrange(Fields f)
        {
            var args = AutoArrangeArgs(f);
            if (f.Has("transitions")) args["transitions"] = f.Flag("transitions");
            // The result must carry layers, totalBeats, dropped and warnings. totalBars is beats
            // over Bar rounded to three places; for example, 64 beats with a Bar of 4 gives 16.
            var layed = Op("arrangement.autoArrange", args);
            return new JsonObject
            {
                ["sections"] = SectionsNow(),
                ["layers"] = layed!["layers"]!.DeepClone(),
                ["totalBars"] = Math.Round(layed["totalBeats"]!.GetValue<double>() / Bar, 3),
                ["emptied"] = layed["dropped"]!.DeepClone(),
                ["warnings"] = layed["warnings"]!.DeepClone(),
                ["next"] = "Check the result: gas_analyze the whole song; each section's " +
                           "loudness should follow its energy (sections[].energy and their notes), " +
                           "then gas_mix analyze."
            };
        }

        internal JsonNode ApplyStructure(Fields f)
        {
            // Only the options present in the fields are forwarded, so absent ones are left to the
            // operation's own defaults.
            var o = new JsonObject { ["id"] = f.Text("structure") };
            if (f.Has("at")) o["start"] = f.Position("at", Signature);
            if (f.Has("replace")) o["replace"] = f.Flag("replace");
            if (f.Has("setTempo")) o["setTempo"] = f.Flag("setTempo");
            Op("structure.apply", o);
            return new JsonObject { ["sections"] = SectionsNow() };
        }

        // Insert N bars of silence at a position.
        internal JsonNode InsertBars(Fields f)
        {
            var bars = f.Number("bars");
            // Zero or negative counts are rejected before anything is edited. The length is in
            // beats, so 2 bars with a Bar of 4 inserts 8 beats.
            if (bars <= 0) throw f.Fail("'bars' must be more than 0.");
            var beat = f.Position("at", Signature);
            Op("edit.insertSilence", new JsonObject { ["beat"] = beat, ["length"] = bars * Bar });
            return new JsonObject { ["sections"] = SectionsNow() };
        }

        // Duplicate tracks so work can go on the copies; the new ids come back
        // in the order given.
        internal JsonNode DuplicateBranch(Fields f)
        {
            // ToArray forces the Select, so each track is duplicated in turn and the new ids keep
            // the input order.
            var ids = f.Ids("trackIds").ToList();
            if (ids.Count == 0) throw f.Fail("'trackIds' is empty.");
            return new JsonObject
            {
                ["trackIds"] = new JsonArray(ids.Select(id =>
                    Op("track.duplicate", new JsonObject { ["trackId"] = id })!["trackId"]!.DeepClone()).ToArray())
            };
        }

        // Number of clips on a track that overlap the span.
        internal static int ClipsIn(TrackModel t, double from, double to) =>
            t.Clips.Count(c => c.Start < to - 1e-9 && c.End > from + 1e-9);

        /// <summary>
        /// This is the same exact-start test that SetEnergy uses to find a section marker.
        /// </summary>
        internal static bool IsSectionAt(ArrangementMarker m, double start) =>
            m.IsSection && m.Start == start;

        // Delete a time span or duplicate it, on every track.
        internal JsonNode EditSpan(Fields f, double from, double to)
        {
            // The span is edited on every track so that all tracks stay aligned in time.
            var ids = IdsJson(S.Project.Tracks.Select(t => t.Id));
            // Any action other than "delete" duplicates the span, and the clipboard is kept.
            if (f.Text("action") == "delete")
                Op("edit.deleteTime", new JsonObject
                    { ["start"] = from, ["end"] = to, ["trackIds"] = ids });
            else
                Op("edit.duplicateTime", new JsonObject
                {
                    ["start"] = from, ["end"] = to, ["trackIds"] = ids, ["keepClipboard"] = true
                });
            return new JsonObject { ["sections"] = SectionsNow() };
        }

        // Apply a suggested technique, with the genre taken from the fields.
        internal JsonNode ApplyAdvice(Fields f, string id)
        {
            var args = GenreArg(f);
            args["id"] = id;
            // AsObject throws if the operation returns anything but an object; the current
            // sections are then added to that result.
            var result = Op("arrangement.applyAdvice", args)!.AsObject();
            result["sections"] = SectionsNow();
            return result;
        }

        internal JsonNode Mark(List<ulong> ids, ulong section, bool on)
        {
            // One cell is built per track, all sharing the same section and on/off state, so a
            // single call toggles the section for many tracks.
            var cells = new JsonArray(ids.Select(id => (JsonNode)new JsonObject
                { ["trackId"] = id, ["sectionId"] = section, ["on"] = on }).ToArray());
            var result = Op("arrangement.setLayers", new JsonObject { ["cells"] = cells })!.AsObject();
            // The matrix is read again after the change, so the reply shows the layers as they now
            // stand.
            result["matrix"] = CompactMatrix(Op("arrangement.matrix", null));
            return result;
        }

        // Notes and the finish list: each change returns the list as it now stands.
        internal JsonNode Remove(Fields f)
        {
            Op("notes.remove", new JsonObject { ["id"] = f.Id("id") });
            return Op("notes.list", null)!;
        }

        /// <summary>
        /// Unlike the other notes tools, this returns the result of the add rather than the whole
        /// list.
        /// </summary>
        internal JsonNode Note(Fields f, JsonObject args) => Op("notes.add", args)!;

        internal JsonNode NoteUpdate(Fields f, JsonObject args)
        {
            Op("notes.update", args);
            return Op("notes.list", null)!;
        }

        internal JsonNode NoteStatus(Fields f, string status)
        {
            Op("notes.setStatus", new JsonObject { ["id"] = f.Id("id"), ["status"] = status });
            return Op("notes.list", null)!;
        }

        internal JsonNode FinishItem(Fields _, JsonObject args)
        {
            // The finish tools all return the full finish status after their change.
            Op("finish.setItemState", args);
            return Op("finish.status", null)!;
        }

        internal JsonNode FinishState(Fields f, string state)
        {
            Op("finish.setItemState", new JsonObject { ["id"] = f.Text("id"), ["state"] = state });
            return Op("finish.status", null)!;
        }

        internal JsonNode FinishDue(Fields _, JsonObject args)
        {
            Op("finish.setDeadline", args);
            return Op("finish.status", null)!;
        }
    }

    /// <summary>
    /// Epoch, the request, the client, any OSC messages and a cancellation token travel together
    /// until the request is started or expired.
    /// </summary>
    sealed record Pending(long Epoch, JsonObject Request, Client Client,
        IReadOnlyList<OscMessage> Osc, CancellationToken Cancelled)
    {
        /// <summary>
        /// 0 means waiting, 1 means started and 2 means expired. Both transitions only succeed from
        /// 0, so the first caller wins and the other gets false.
        /// </summary>
        int _phase;

        public bool TryStart() => Interlocked.CompareExchange(ref _phase, 1, 0) == 0;

        public bool TryExpire() => Interlocked.CompareExchange(ref _phase, 2, 0) == 0;

        /// <summary>
        /// Taken once at construction in Stopwatch ticks, for measuring how long the request has
        /// waited.
        /// </summary>
        public long Created { get; } = Stopwatch.GetTimestamp();

        /// <summary>
        /// Continuations run asynchronously, so code awaiting the result does not run inline on the
        /// thread that completes it.
        /// </summary>
        public TaskCompletionSource<JsonNode> Result { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    sealed class Client : IDisposable
    {
        readonly CancellationTokenSource _cancel;
        public IDisposable? Gesture;
        public long GestureUsed;
        /// <summary>
        /// The capacity is 32 messages. With FullMode Wait, TryWrite returns false when the channel
        /// is full instead of dropping older items.
        /// </summary>
        readonly Channel<byte[]> _outgoing = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(32) { FullMode = BoundedChannelFullMode.Wait });

        public Guid Id { get; } = Guid.NewGuid();
        public HashSet<string> Subscriptions { get; } = new(StringComparer.Ordinal);
        public int MarkersRevision { get; set; } = -1;
        public string ChannelSent { get; set; } = "";
        public string Analyzer { get; set; } = "off";

        public Client(WebSocket socket, CancellationToken stop, CancellationToken request)
        {
            Socket = socket;
            // The token cancels when the server stops, when the request is aborted, or when Cancel
            // is called.
            _cancel = CancellationTokenSource.CreateLinkedTokenSource(stop, request);
            Token = _cancel.Token;
        }

        public WebSocket Socket { get; }
        public CancellationToken Token { get; }
        public string? Device { get; set; }
        public long MarkersEpoch { get; set; }

        public void WriteLossy(byte[] bytes)
        {
            // Lossy writes are skipped once 4 or more messages are queued, which leaves room for
            // Write, whose failure ends the connection.
            if (Token.IsCancellationRequested || _outgoing.Reader.Count >= 4) return;
            _outgoing.Writer.TryWrite(bytes);
        }

        public void Complete() => _outgoing.Writer.TryComplete();

        public void Write(JsonNode? node)
        {
            if (node is null || Token.IsCancellationRequested) return;
            var bytes = Encoding.UTF8.GetBytes(node.ToJsonString());
            // A message that is too large or a full queue cancels the client instead of silently
            // losing a reply.
            if (bytes.Length > MaxResponseBytes || !_outgoing.Writer.TryWrite(bytes))
                Cancel();
        }

        public async Task SendLoop()
        {
            try
            {
                // The loop ends when Complete has been called and the queue is drained, or it
                // throws once Token is cancelled.
                await foreach (var bytes in _outgoing.Reader.ReadAllAsync(Token).ConfigureAwait(false))
                {
                    // Each send gets its own 5-second limit, so a stalled peer cannot hold the
                    // loop indefinitely.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(5));
                    await Socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, timeout.Token)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is OperationCanceledException or WebSocketException or IOException)
            {
                // Any cancellation or socket error tears down the connection through Cancel.
                Cancel();
            }
        }

        public void Cancel()
        {
            try
            {
                // Cancel first stops the sender and readers, then aborts the socket; if either is
                // already disposed, the exception is ignored.
                _cancel.Cancel();
                Socket.Abort();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>Closes the socket politely when it is still open; a peer that is gone is left as it is.</summary>
        public async Task CloseAsync()
        {
            // A close frame is only sent in states where one can still go out, and the wait for it
            // is limited to 2 seconds.
            if (Socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false); }
            catch (Exception e) when (e is OperationCanceledException or WebSocketException or IOException or ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Socket.Dispose();
            _cancel.Dispose();
        }
    }
}
