/*
 * Takes remote commands from Web Socket JSON-RPC clients, OSC datagrams and an MCP HTTP endpoint,
 * and funnels the Web Socket and OSC traffic into the shared _pending channel as Pending items
 * stamped with the current project epoch. A Web Socket request waits up to two seconds for its
 * answer, and keeps waiting only if its work has already begun. Commands that return data later
 * either run as numbered jobs that callers poll through daw.job, or finish through a continuation
 * that answers the waiting request. MCP tool listing and job following go back through McpRpc.
 * Disposal stops intake first and answers anything still queued.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Buffers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using AlsaFen.Core.Scripting;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.WebSockets;
using ModelContextProtocol;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace AlsaFen.Core.External;

/// <summary>Each accepted client gets a Web Socket loop of its own; every
/// command enters one command channel and its single consumer ticks on the
/// thread that owns the session, so no command observes a half-finished
/// edit.</summary>
public sealed partial class ExternalControlServer : IAsyncDisposable
{
    /// <summary>
    /// An empty configured token turns authentication off. Otherwise the header must start with
    /// "Bearer " and the rest, from index 7 on, must match. &amp;&amp; binds tighter than ||, so
    /// the prefix check and the token match form one operand together.
    /// </summary>
    private bool Authenticate(string header)
        => _options.Token.Length == 0 || header.StartsWith("Bearer ", StringComparison.Ordinal) && TokenEquals(header[7..]);

    /// <summary>
    /// The length check returns false early on a mismatch. Equal-length tokens are then compared as
    /// UTF-8 bytes with FixedTimeEquals, so the time taken does not depend on where the bytes first
    /// differ.
    /// </summary>
    private bool TokenEquals(string token) => token.Length == _options.Token.Length &&
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(_options.Token));

    /// <summary>The token OSC clients send as the first argument when
    /// authentication is on, derived from the shared token. The studio derives
    /// the same value so it can print it.</summary>
    public static string OscTokenFor(string token)
        => token.Length == 0 ? ""
            : "osc-" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(token),
                "GAS Music Studio OSC"u8))[..32].ToLowerInvariant();

    /// <summary>Accepts the derived token; for compatibility with clients
    /// written before it existed, the original token still works from the
    /// machine's own loopback, which nobody off-machine shares.</summary>
    private bool OscTokenEquals(string token, bool loopback)
        => (token.Length == OscTokenFor(_options.Token).Length &&
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token),
                Encoding.UTF8.GetBytes(OscTokenFor(_options.Token)))) ||
            (loopback && TokenEquals(token));

    /// <summary>
    /// Runs one loop per Web Socket client and handles one JSON-RPC request at a time. The next
    /// message is not read until the current one has been answered.
    /// </summary>
    private async Task ReceiveRpc(Client client)
    {
        // Every message must fit in this one buffer. Fragments are appended at offset length until
        // EndOfMessage.
        var buffer = new byte[MaxRequestBytes];
        while (!client.Token.IsCancellationRequested)
        {
            // The linked source is created fresh for each message. A deadline set while a
            // fragmented message is being assembled therefore never limits the wait for the next
            // message.
            int length = 0; ValueWebSocketReceiveResult received;
            using CancellationTokenSource receive = CancellationTokenSource.CreateLinkedTokenSource(client.Token);
            do
            {
                received = await client.Socket.ReceiveAsync(buffer.AsMemory(length), receive.Token).ConfigureAwait(false);
                // A Close frame ends the loop without sending any reply.
                if (received.MessageType == WebSocketMessageType.Close) return;
                length += received.Count;
                // Each non-final fragment resets the timer to ten seconds. A sender that stalls
                // between fragments longer than that cancels the receive.
                if (!received.EndOfMessage) receive.CancelAfter(TimeSpan.FromSeconds(10));
                // A binary frame drops the client. So does a buffer filled exactly to
                // MaxRequestBytes with more still to come. A message that fills the buffer exactly
                // and ends there is still accepted.
                if (received.MessageType != WebSocketMessageType.Text ||
                    (length == MaxRequestBytes && !received.EndOfMessage)) { client.Cancel(); return; }
            } while (!received.EndOfMessage);
            JsonObject request;
            try
            {
                // Depth is limited to 32. A top-level array (a batch) or a bare scalar fails the
                // cast and becomes -32600.
                request = JsonNode.Parse(buffer.AsSpan(0, length), documentOptions: new JsonDocumentOptions { MaxDepth = 32 }) as JsonObject ?? throw new RpcError(-32600, "Expected one JSON-RPC object; batches are unsupported.");
                // Parse and argument errors are answered with a null id and -32700, while RpcError
                // keeps its own code. Either way, continue keeps the connection open for the next
                // message.
                ValidateRequest(request);
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException)
            { client.Write(Error(null, -32700, "Invalid JSON.")); continue; }
            catch (RpcError ex) { client.Write(Error(null, ex.Code, ex.Message)); continue; }
            // The epoch is read atomically when the request is queued, so the consumer can compare
            // it with the project epoch at execution time.
            JsonNode? response = await Enqueue(new Pending(Interlocked.Read(ref _epoch), request, client, null, client.Token)).ConfigureAwait(false);
            // Requests without an id are notifications: they still run, but no response is
            // written.
            if (request.ContainsKey("id")) client.Write(response);
        }
    }

    /// <summary>
    /// Returns an error object instead of queuing once stopping has begun, or when TryWrite refuses
    /// the item because the channel is full or completed.
    /// </summary>
    private async Task<JsonNode?> Enqueue(Pending work)
    {
        if (_stop.IsCancellationRequested) return Error(work.Request?["id"], -32003, "External control is stopping; queued request discarded.");
        if (!_pending.Writer.TryWrite(work)) return Error(work.Request?["id"], -32004, "Command queue is full.");
        // If the two-second wait times out and TryExpire succeeds, the caller is told the request
        // expired. If TryExpire fails, the first filter is false and the second handler waits with
        // no time limit, stopped only by the request's cancellation token.
        try { return await work.Result.Task.WaitAsync(TimeSpan.FromSeconds(2), work.Cancelled).ConfigureAwait(false); }
        catch (TimeoutException) when (work.TryExpire()) { return Error(work.Request?["id"], -32003, "Control thread is busy; request expired."); }
        catch (TimeoutException) { return await work.Result.Task.WaitAsync(work.Cancelled).ConfigureAwait(false); }
    }

    /// <summary>
    /// Reads datagrams until stopped. Each packet becomes a single Pending item holding all its
    /// messages. OSC senders never get a reply; failures are only recorded through RejectOsc.
    /// </summary>
    private async Task ReceiveOsc()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // Disposing _udp, or cancelling _stop, ends this await with an exception that the
                // outer catch swallows. A SocketException also ends the loop for good.
                UdpReceiveResult packet = await _udp!.ReceiveAsync(_stop.Token).ConfigureAwait(false);
                try
                {
                    IReadOnlyList<OscMessage> messages = OscPacket.Parse(packet.Buffer);
                    var authenticated = new List<OscMessage>();
                    IPAddress remote = packet.RemoteEndPoint.Address;
                    bool loopback = IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote);
                    foreach (OscMessage message in messages)
                    {
                        IReadOnlyList<JsonNode?> arguments = message.Arguments;
                        if (_options.Token.Length > 0)
                        {
                            // When a token is set, the first argument of every message must be a
                            // string token. One failing message throws for the whole packet, and
                            // none of its messages are queued.
                            if (arguments.Count == 0 || arguments[0] is not JsonValue auth ||
                                !auth.TryGetValue<string>(out string? provided) || !OscTokenEquals(provided, loopback))
                                throw new FormatException("OSC authentication failed.");
                            // The token argument is removed, so the positional arguments line up
                            // with the command's parameters from index 0.
                            arguments = arguments.Skip(1).ToArray();
                        }
                        // The with-expression copies the message with the stripped arguments and
                        // leaves the parsed original unchanged.
                        authenticated.Add(message with { Arguments = arguments });
                    }
                    var job = new Pending(Interlocked.Read(ref _epoch), null, null, authenticated, _stop.Token);
                    if (!_pending.Writer.TryWrite(job)) RejectOsc("OSC command queue is full.");
                }
                catch (FormatException) { RejectOsc("Invalid or unauthenticated OSC packet."); }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    /// <summary>
    /// Runs on the command thread. It validates and transforms every message before running any of
    /// them, so a message that fails validation stops the whole packet before any command runs.
    /// </summary>
    private void ExecuteOsc(IReadOnlyList<OscMessage> messages)
    {
        var payloads = new List<(string Name, JsonObject Arguments)>();
        foreach (OscMessage message in messages)
        {
            RequireCommand(message.Address);
            CommandInfo command = _registry.Find(message.Address);
            JsonObject arguments;
            // A lone string argument that starts with '{' is read as a JSON object of named
            // arguments. Any other argument list is mapped by position.
            if (message.Arguments.Count == 1 && message.Arguments[0] is JsonValue literal &&
                literal.TryGetValue(out string? text) && text.StartsWith('{'))
                arguments = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { MaxDepth = 32 }) as JsonObject
                    ?? throw new ArgumentException("Expected OSC argument object.");
            else
            {
                // Arguments are matched to parameters by index. With parameters (a, b), the
                // arguments [1] give {a:1} and leave b absent, while [1,2,3] is rejected.
                if (message.Arguments.Count > command.Parameters.Count) throw new ArgumentException("Too many OSC arguments.");
                arguments = [];
                for (int i = 0; i < message.Arguments.Count; i++)
                    arguments[command.Parameters[i].Name] = message.Arguments[i]?.DeepClone();
            }
            // The instance is discarded. Only its construction runs here, so anything it throws
            // ends the batch before execution.
            new CommandArgs(command, arguments);
            arguments = RemoteCommandPolicy.ForRemote(message.Address, arguments);
            RequireLoadable(message.Address, arguments);
            // OSC has no reply path, so commands whose results arrive later are refused rather
            // than run with their answer lost.
            if (RemoteCommandPolicy.IsBackground(message.Address) ||
                RemoteCommandPolicy.IsAwaited(message.Address))
                throw new RpcError(-32601, "This answers with data: use MCP or WebSocket, not OSC.");
            payloads.Add((message.Address, arguments));
        }
        // Runs in message order, only after every message has passed the checks above.
        foreach ((string name, JsonObject arguments) in payloads) _registry.Execute(name, arguments);
    }

    /// <summary>
    /// The volatile write and the interlocked increment let other threads read the last rejection
    /// reason and the count without a lock.
    /// </summary>
    private void RejectOsc(string message)
    {
        Volatile.Write(ref _lastOscError, message);
        Interlocked.Increment(ref _oscRejected);
    }

    private void CheckThread()
    {
        // The session is owned by the thread that created the server. Any call from another thread
        // throws instead of touching the session.
        if (Environment.CurrentManagedThreadId != _owner) throw new InvalidOperationException("External control must tick on its owner thread.");
    }

    /// <summary>
    /// Must be called on the owner thread. Order matters: cancelling and completing the writer
    /// stops new work, and disposing the UDP socket unblocks ReceiveOsc.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CheckThread(); _stop.Cancel(); _pending.Writer.TryComplete(); _udp?.Dispose();
        // DrainOneAsync runs before any client is cancelled.
        await DrainOneAsync().ConfigureAwait(false);
        foreach (Client client in _clients.Values) client.Cancel();
        // The OSC loop and the process workers are awaited, and their cancellation and disposal
        // exceptions are ignored so that shutdown continues.
        if (_osc != null) try { await _osc.ConfigureAwait(false); } catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
        foreach (Task process in _processes.Select(item => item.Worker)) try { await process.ConfigureAwait(false); } catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
        // The writer is already complete, so this enumeration ends once the queue is empty. Each
        // leftover item that TryStart accepts is answered with -32003, so no waiter hangs.
        foreach (Pending work in _pending.Reader.ReadAllAsync().ToBlockingEnumerable())
            if (work.TryStart()) work.Result.TrySetResult(Error(work.Request?["id"], -32003, "External control stopped; queued request discarded."));
        if (_app is not null) await _app.DisposeAsync().ConfigureAwait(false);
        _tls?.Dispose();
        // _stop is disposed last because its token is used by the steps above.
        _stop.Dispose();
    }

    /// <summary>
    /// Chooses one of three paths after applying the remote argument policy. Awaited commands start
    /// asynchronously, their task is stored in _awaited, and null is returned. Ordinary commands
    /// run synchronously and return their result. Background commands become jobs.
    /// </summary>
    private JsonNode? ExecuteRemote(string name, JsonObject? args)
    {
        args = RemoteCommandPolicy.ForRemote(name, args);
        RequireLoadable(name, args);
        if (RemoteCommandPolicy.IsAwaited(name))
        { _awaited = _registry.ExecuteAsync(name, args ?? []); return null; }
        if (!RemoteCommandPolicy.IsBackground(name)) return _registry.Execute(name, args);
        return StartJob(name, args ?? []);
    }

    /// <summary>Answers the request once the task has finished; the answer is
    /// framed off the command thread.</summary>
    private void FinishLater(Pending work, Task<JsonNode?> task)
    {
        // The id is captured before the task finishes, and cloned in the continuation because a
        // node can belong to only one parent.
        JsonNode? id = work.Request?["id"];
        // TaskScheduler.Default runs the continuation on the thread pool. Every failure, including
        // cancellation, is answered as -32602 with text from RemoteErrorText.
        task.ContinueWith(done =>
        {
            if (done.IsCompletedSuccessfully)
                work.Result.TrySetResult(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = done.Result?.DeepClone() });
            else work.Result.TrySetResult(Error(id, -32602, RemoteErrorText(done.Exception)));
        }, TaskScheduler.Default);
    }

    /// <summary>Long commands run as jobs, off the command thread, so the
    /// studio and every client stay responsive; callers read daw.job to follow
    /// a job and to take its result. Only one job runs at a time, and once more
    /// than eight are kept the oldest finished one is dropped.</summary>
    private JsonObject StartJob(string name, JsonObject args)
    {
        // Only one job may run at a time. A second request is refused with the running job's name
        // and id so the caller can poll or cancel it.
        RemoteJob? busy = _jobs.FirstOrDefault(job => !job.Work.IsCompleted);
        if (busy != null) throw new RpcError(-32004, busy.Name + " is still running: read daw.job " + busy.Id + " or cancel it first.");
        Task<JsonNode?> task = _registry.ExecuteAsync(name, args);
        // A task that has already faulted is rethrown here, so the caller gets the error at once
        // instead of a job id that can only report failure.
        if (task.IsFaulted) task.GetAwaiter().GetResult();
        // Ids count up from "1" as invariant-culture strings and are never reused.
        var job = new RemoteJob((++_nextJob).ToString(CultureInfo.InvariantCulture), name, _session, task);
        _jobs.Add(job);
        // The first completed entry in list order is the oldest. With nine jobs all done, index 0
        // is removed and eight remain. If none is complete, nothing is removed and the list grows
        // past eight.
        if (_jobs.Count > 8) { int done = _jobs.FindIndex(item => item.Work.IsCompleted); if (done >= 0) _jobs.RemoveAt(done); }
        return new JsonObject
        {
            ["jobId"] = job.Id, ["status"] = "running",
            ["next"] = "Read daw.job with this jobId until its status is done."
        };
    }

    /// <summary>
    /// Reports a job's state in a form that follows from its task.
    /// </summary>
    private JsonObject JobState(JsonObject args)
    {
        RequireFields(args, "jobId");
        if (args["jobId"] is not JsonValue jobValue || !jobValue.TryGetValue(out string? id))
            throw new RpcError(-32602, "Expected jobId.");
        RemoteJob job = _jobs.FirstOrDefault(item => item.Id == id)
            ?? throw new RpcError(-32602, "Unknown job: only the last few are kept.");
        var answer = new JsonObject { ["jobId"] = job.Id, ["name"] = job.Name };
        if (!job.Work.IsCompleted)
        {
            answer["status"] = "running";
            // The progress source is chosen by command name. meter.analyze reads AnalysisProgress,
            // the two explain commands read ExplainProgress, and every other command reads
            // AutoMixProgress, falling back to MasteringProgress when that is null.
            answer["progress"] = job.Name == "meter.analyze" ? job.Session.AnalysisProgress
                : job.Name is "device.explainChain" or "meter.explainBand"
                    ? job.Session.ExplainProgress
                    : job.Session.AutoMixProgress ?? job.Session.MasteringProgress;
        }
        else if (job.Work.IsCompletedSuccessfully)
        { answer["status"] = "done"; answer["result"] = job.Work.Result?.DeepClone(); }
        else { answer["status"] = job.Work.IsCanceled ? "cancelled" : "failed"; answer["error"] = RemoteErrorText(job.Work.Exception); }
        // A cancelled task reports "cancelled" and any other fault reports "failed". Both carry
        // error text from RemoteErrorText.
        return answer;
    }

    /// <summary>
    /// GetBaseException unwraps nested exceptions such as AggregateException down to the innermost
    /// cause.
    /// </summary>
    internal static string RemoteErrorText(Exception? error)
    {
        Exception? cause = error?.GetBaseException();
        // A null cause also reads "Cancelled.". Only the listed exception types pass their own
        // message through. IO and engine faults get fixed wording, and anything else is reported
        // as "Internal error." without details.
        return cause switch
        {
            null or OperationCanceledException => "Cancelled.",
            ExternalControlServer.RpcError or CommandException or ArgumentException or InvalidOperationException => cause.Message,
            IOException or UnauthorizedAccessException => "A file could not be read or written.",
            AlsaFen.Engine.EngineException => "The audio engine could not do it.",
            _ => "Internal error."
        };
    }

    /// <summary>
    /// Registers a stateless HTTP MCP server. Tool listing reads the command catalog through
    /// McpRpc, and tool calls go to HandleCallToolAsync.
    /// </summary>
    private void RegisterMcp(IServiceCollection services)
    {
        IMcpServerBuilder builder = services.AddMcpServer(options =>
        {
            options.ServerInfo = new Implementation { Name = "GAS Music Studio", Version = typeof(ExternalControlServer).Assembly.GetName().Version!.ToString(3) };
            // McpFullTools selects between two instruction texts: one for the full daw_ tool set
            // and one for the compact gas_ set.
            options.ServerInstructions = _options.McpFullTools
                ? "Read daw_state first. All daw_<area>_<action> tools require its project.id as projectEpoch. Tools control the active project tab; refresh state after a project change. Positions and durations are beats. Model edits use the normal Undo history. write_script stages incoming source for local review; run_script executes approved source in a bounded separate process. To build a track: daw_track_create, then daw_instrument_set and daw_device_add with a built-in type from daw_device_types or a typeId from daw_plugin_list (isolated:true runs a plug-in in a separate process); control it with daw_device_params and daw_device_setParam (daw_instrument_info and daw_instrument_setParam for an instrument); parameter lists come in pages, so use query to find parameters and nextOffset to go on. To mix and master: daw_automix_analyze, then daw_automix_applyAll, then daw_master_assistant; each answers with a jobId, so read daw_job until it is done. To shape a track's sound, use what every channel already has before adding devices: its channel strip has a gain, high and low cut (section pre), and gate, compressor, 4-band EQ, saturation and limiter (section strip), each with its on switch; read it with daw_channel_params, set it with daw_channel_setParam, or start from a role with daw_channel_factoryPresets and daw_channel_loadFactoryPreset. Then add effects with daw_device_add (EQs, compressors, reverbs, delays and more in daw_device_types) and load their presets with daw_device_presets and daw_device_applyPreset. Place tracks in the room with daw_mixspace_setPosition (azimuth, distance on the planes 1.5, 4 and 10 m, height, width; the channel's fader, pan and room send follow) and read places and masking with daw_mixspace_state. A compressor or gate can listen to another track with daw_device_setSidechain (the kick ducking the bass). To turn a loop into a song: daw_structure_list, daw_arrangement_autoArrangePlan, then daw_arrangement_autoArrange; daw_edit_insertSilence, daw_edit_deleteTime and daw_edit_duplicateTime move whole bars. Measure after each change. To check the balance of a whole song or a range: daw_meter_analyze renders it offline (a job) and reports loudness, peaks, spectrum, the tracks that fight and each section and bar. For a quick look at what is playing: daw_meter_measure and daw_meter_spectrum listen for a moment. Only scanned plug-ins load; filesystem access remains unavailable."
                : "GAS Music Studio: write a track from scratch with the gas_ tools.\nOrder of work: 1) gas_overview: what is in the project. 2) gas_song: tempo, key, sections. gas_tracks: tracks with instruments; gas_drums: a Drum Rack and its pads; gas_clips: MIDI clips with notes as text; gas_pattern: step patterns. 3) gas_channel on every track: a role preset, then its channel strip (gain, low and high cut, gate, compressor, EQ, saturation, limiter); use what the channel already has before adding devices. gas_space: a place for each track on the near, middle or far plane. 4) gas_devices: effects from gas_library, a sidechain (the kick ducking the bass); gas_params: tune them. A loop becomes a song with gas_arrange plan, then build. 5) gas_analyze: an offline render of the song or a section with loudness, peaks, spectrum, the tracks that fight and each bar; gas_measure: a moment of what is playing. 6) gas_mix analyze, then apply_all. 7) gas_mix master. 8) gas_analyze again to check. Analysis, mix and master are long renders: gas_job until done.\nYou cannot hear the audio. Judge by gas_analyze, gas_measure and the mix reports, say what you measured rather than how it sounds, and ask the user to listen.\nNot possible: presets inside third-party plug-ins and their windows (only the parameters a plug-in shows, gas_read params), file access, plug-ins that were not scanned (gas_library plugins).\nRules: tools need projectEpoch from gas_connect or gas_overview; error -32002 gives the new one in error.data. Each write call is one Undo step and all or nothing (gas_undo); dryRun:true tries it and takes it back, answering with what would change. Track 0 is the master. Positions are 'bar|beat' from 1, or a number of quarter notes from 0; lengths are quarter notes. Lists come in pages: nextOffset. Also: gas_notes (quantize, humanize, arpeggiate, chords, grooves…), gas_modulation (LFOs, macros), gas_audio (warp, hitpoints, audio to MIDI), gas_render (files), gas_watch (wait for what the user does). Any other operation: gas_library commands, then gas_call; gas_script for what no tool does.";
        }).WithHttpTransport(options => options.SessionMode = HttpServerSessionMode.Stateless)
        .WithListToolsHandler(async (request, ct) =>
        {
            // Every tool is returned in one page, so any cursor is refused.
            if (request.Params?.Cursor != null) throw new McpException("Tool pagination cursors are unsupported.");
            JsonNode? reply = await McpRpc("daw.catalog", new JsonObject(), ct).ConfigureAwait(false);
            if (!_options.McpFullTools)
            {
                // In compact mode, error -32001 yields only the connect tool. Any other error is
                // raised to the client as an McpException.
                if (reply["error"] is JsonObject refused && refused["code"]!.GetValue<int>() != -32001)
                    throw new McpException(refused["message"]!.GetValue<string>());
                return new ListToolsResult
                {
                    Tools = reply["error"] != null
                        ? [CompactToolSet.Connect()]
                        : CompactToolSet.List(_scripts != null)
                };
            }
            // The state tool is always listed. The script tools appear only when a script store
            // exists, and run_script also needs a script process.
            var tools = new List<Tool> { StateTool() };
            if (_scripts != null) tools.Add(ScriptTool("write_script"));
            if (_scriptProcess != null && _scripts != null) tools.Add(ScriptTool("run_script"));
            if (reply["error"] is JsonObject error)
            {
                // Error -32001 still lists the state and script tools. The job tool and catalog
                // tools are added only when the catalog call succeeds.
                if (error["code"]!.GetValue<int>() != -32001) throw new McpException(error["message"]!.GetValue<string>());
                return new ListToolsResult { Tools = tools };
            }
            tools.Add(JobTool());
            // Adds one tool for each catalog entry returned by daw.catalog.
            foreach (JsonNode? item in reply["result"]!.AsArray()) tools.Add(CommandTool(item!.AsObject()));
            return new ListToolsResult { Tools = tools };
        })
        .WithCallToolHandler(HandleCallToolAsync);
        RegisterResourcesAndPrompts(builder);
    }
    /// <summary>
    /// The same JSON goes out both as structured content and as text. A chart, when present, is
    /// added as a PNG image block after the text.
    /// </summary>
    private static CallToolResult MakeMcpResult(JsonObject content, string json, bool failed, byte[]? chart = null)
        => new()
        {
            IsError = failed,
            StructuredContent = JsonSerializer.SerializeToElement(content),
            Content = chart == null ? [new TextContentBlock { Text = json }] : [new TextContentBlock { Text = json },
                ImageContentBlock.FromBytes(chart, "image/png")]
        };

    /// <summary>Long studio work (a whole-mix render, a desired-sound match, a
    /// mastering run) takes longer than any request should wait, so the studio
    /// answers with a jobId at once; this follows that job, passing its
    /// progress to the client that asked, and hands back the job's own report.</summary>
    private async Task<JsonNode?> FollowJob(McpServer server, ProgressToken? token, string jobId, CancellationToken ct)
    {
        // Polls daw.job every 350 ms until the status is no longer "running".
        while (true)
        {
            JsonObject check = new() { ["jobId"] = jobId };
            JsonNode? status = await McpRpc("daw.job", check, ct).ConfigureAwait(false);
            JsonObject? state = status?["result"] as JsonObject;
            string? phase = state?["status"] is JsonValue s ? s.GetValue<string>() : null;
            // Progress is sent as a percentage, so 0.42 becomes 42. A notification goes out only
            // when the caller supplied a progress token and the job reported progress.
            double? done = state?["progress"] is JsonValue p ? p.GetValue<double>() : null;
            if (token != null && done != null)
                await server.NotifyProgressAsync(token.Value, new ProgressNotificationValue { Progress = (float)(done.Value * 100) }, cancellationToken: ct).ConfigureAwait(false);
            // An error reply has no result, so phase is null. That ends the loop and returns the
            // error itself.
            if (phase != "running") return status?.DeepClone();
            await Task.Delay(TimeSpan.FromMilliseconds(350), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The MAC covers the tool name, the compact args JSON, the current project epoch, the hex
    /// nonce and the ticks, joined by newlines. Changing any of them, including a project change
    /// that moves the epoch, gives a different MAC.
    /// </summary>
    private byte[] ConfirmationMac(string tool, JsonObject args, ReadOnlySpan<byte> nonce, long ticks)
        => HMACSHA256.HashData(_confirmKey, Encoding.UTF8.GetBytes(tool + "\n" + args.ToJsonString() + "\n" +
            Interlocked.Read(ref _epoch).ToString(CultureInfo.InvariantCulture) + "\n" +
            Convert.ToHexString(nonce) + "\n" + ticks.ToString(CultureInfo.InvariantCulture)));
}
