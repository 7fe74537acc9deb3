using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Scripting;
using AlsaFen.Engine;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;

namespace AlsaFen.Core.External;

/// <summary>
/// The server's own state and its web host: one Kestrel listener on <see cref="ExternalControlPreferences.WebSocketPort"/>
/// carries the JSON-RPC control WebSocket (any path but the two below), MCP Streamable HTTP at /mcp and the
/// phone remote at /remote/; OSC listens on UDP <see cref="ExternalControlPreferences.OscPort"/>. Both bind
/// to loopback unless <see cref="ExternalControlPreferences.AllowNetwork"/> is set.
/// </summary>
public sealed partial class ExternalControlServer
{
    /// <summary>Largest JSON-RPC request a WebSocket client may send.</summary>
    private const int MaxRequestBytes = 256 * 1024;
    /// <summary>Largest reply queued for a WebSocket client; a larger one ends the client.</summary>
    private const int MaxResponseBytes = 4 * 1024 * 1024;
    /// <summary>Largest body of a pairing request.</summary>
    private const int MaxPairBodyBytes = 1024;
    /// <summary>Control clients served at once.</summary>
    private const int MaxControlClients = 16;
    /// <summary>Longest wait of one gas_watch call, in seconds.</summary>
    private const int MaxWatchSeconds = 120;
    /// <summary>Most commands in one script plan, and the longest name of a staged script.</summary>
    private const int MaxMcpExports = 64;
    /// <summary>Room kept for renders started over MCP.</summary>
    private const long MaxMcpExportBytes = 8L << 30;
    /// <summary>Error code of a call that needs the user's confirmation first.</summary>
    private const int ConfirmationNeeded = -32010;
    private const string Json = "application/json";

    private static readonly TimeSpan ConfirmationLifetime = TimeSpan.FromMinutes(10);
    /// <summary>A phone gesture without a message for this long is closed.</summary>
    private static readonly TimeSpan GestureTimeout = TimeSpan.FromSeconds(10);
    /// <summary>How often phones get the state.</summary>
    private static readonly TimeSpan StateInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>Events a control client can subscribe to with daw.subscribe.</summary>
    private static readonly string[] Events = ["project", "play", "stop", "tempo", "tracks", "selection", "transport"];
    /// <summary>Events gas_watch waits for: what the user does, not the running transport.</summary>
    private static readonly string[] WatchEvents = ["edit", "play", "stop", "tempo", "tracks", "selection", "project"];

    /// <summary>Commands that only read: read-only MCP tools, and all a script may run while it plans.</summary>
    private static readonly HashSet<string> McpReads = new(StringComparer.Ordinal)
    {
        "arrangement.advice", "audio.listDevices", "audio.status", "automation.list", "capture.midiState", "capture.state",
        "channel.params", "channel.presets", "chord.list", "clip.list", "clip.selection", "controller.list", "device.list",
        "device.params", "device.types", "device.presets", "dj.state", "drumrack.auditionState", "groove.list", "hitpoints.list",
        "imager.meters", "instrument.info", "keystep.getSequence", "keystep.listSettings", "keystep.liveState", "keystep.status",
        "looper.state", "loudness.state", "marker.list", "meter.read", "midi.getClipMessages", "midi.listInputs",
        "midi.listMappings", "midi.listOutputs", "modulation.list", "note.list", "notes.list", "pattern.state", "plugin.list",
        "rack.list", "roomcorrection.state", "session.info", "song.info", "spacer.meters", "structure.list", "takes.state",
        "template.list", "tempo.state", "transport.auditionState", "transport.state", "tuning.list", "finish.status",
        "automix.state", "operation.catalog",
    };

    /// <summary>Resources every MCP client can list: uri, name, title, description, MIME type.</summary>
    private static readonly (string, string, string, string, string)[] StaticResources =
    [
        ("gas://guide", "guide", "How to work with GAS Music Studio", "The order of work, the rules and the text formats of the gas_ tools.", "text/markdown"),
        ("gas://library/instruments", "instruments", "Instruments", "Built-in instruments (gas_library kind instruments).", Json),
        ("gas://library/effects", "effects", "Audio effects", "Built-in audio effects (gas_library kind effects).", Json),
        ("gas://library/midi_effects", "midi_effects", "MIDI effects", "Built-in MIDI effects (gas_library kind midi_effects).", Json),
        ("gas://library/plugins", "plugins", "Plug-ins", "Scanned plug-ins that can be loaded (gas_library kind plugins).", Json),
    ];

    /// <summary>Resource templates: uri template, name, title, description.</summary>
    private static readonly (string, string, string, string)[] Templates =
    [
        ("gas://clip/{trackId}/{clipId}", "clip", "A MIDI clip", "A whole clip with its notes as text, as gas_read what clip gives it page by page."),
        ("gas://library/{kind}", "library", "A library list", "All items of one gas_library kind: instruments, effects, midi_effects, plugins, channel_presets, drum_models, scales, chords."),
    ];

    /// <summary>Prompts: name, title, description, arguments (name, description, required).</summary>
    private static readonly (string, string, string, (string, string, bool)[])[] Prompts =
    [
        ("write_track", "Write a track", "Write a whole track from scratch with the gas_ tools.",
            [("genre", "The genre, e.g. techno.", false), ("bars", "About how many bars.", false), ("tempo", "Tempo in BPM.", false),
             ("key", "The key, e.g. F# minor.", false), ("mood", "The mood.", false)]),
        ("check_mix", "Check the mix", "Analyze the song or a section and propose fixes without changing anything.",
            [("section", "A section name; the whole song when absent.", false), ("target", "streaming, club or another loudness target.", false)]),
        ("mix_and_master", "Mix and master", "Auto Mix, then master, measuring before and after.",
            [("template", "An Auto Mix template.", false), ("target", "The loudness target.", false), ("character", "The mastering character.", false)]),
        ("vary_clip", "Vary a clip", "Write a variation of a MIDI clip on a new clip after it.",
            [("trackId", "The clip's track id.", true), ("clipId", "The clip id.", true), ("change", "What to change.", false)]),
        ("arrange_loop", "Arrange a loop", "Turn a loop into an arrangement.",
            [("minutes", "About how long.", false), ("structure", "A structure id from gas_arrange structures.", false)]),
    ];

    private static readonly JsonSerializerOptions jsonNodeOptions = McpJsonUtilities.DefaultOptions;

    /// <summary>Renders started by the gas_render tool go here.</summary>
    private static string McpExportFolder => Path.Combine(AppPaths.DataDirectory, "MCP Renders");

    private static readonly Lazy<IReadOnlyDictionary<string, (byte[] Data, string Type)>> RemoteFiles = new(LoadRemoteFiles);

    private readonly ExternalControlPreferences _options;
    private readonly RemoteScriptStore? _scripts;
    private readonly IsolatedScriptProcess? _scriptProcess;
    private readonly int _owner = Environment.CurrentManagedThreadId;
    private readonly CancellationTokenSource _stop = new();
    private readonly Channel<Pending> _pending = Channel.CreateBounded<Pending>(new BoundedChannelOptions(256) { SingleReader = true });
    private readonly byte[] _confirmKey = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, DateTime> _answeredConfirmations = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Guid, Client> _clients = new();
    private readonly ConcurrentDictionary<Watcher, byte> _watchers = new();
    private readonly ConcurrentDictionary<string, byte> _followedJobs = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<IDisposable> _orphanGestures = new();
    private readonly List<RemoteJob> _jobs = [];
    /// <summary>Worker processes still running for the server; disposal waits for them.</summary>
    private readonly List<(string Name, Task Worker)> _processes = [];
    private readonly HashSet<(AudioEngine Engine, ulong TrackId)> _analyzers = [];
    private readonly ThirdOctaveAnalyzer _spectrum = new();
    private readonly SemaphoreSlim _mcpSlots = new(8, 8);
    private readonly SemaphoreSlim _phoneSlots = new(4, 4);

    private DawSession? _session;
    private CommandRegistry? _registry;
    private long _epoch;
    private int _nextJob;
    private Task<JsonNode?>? _awaited;
    private int _watcherCount;
    private long _oscRejected;
    private string? _lastOscError;
    private WebApplication? _app;
    private ExternalTlsIdentity? _tls;
    private UdpClient? _udp;
    private Task? _osc;

    // Event baselines (PollEvents).
    private string _tracks = "";
    private string _selection = "";
    private long _lastTransport;
    private Project? _lastProject;
    private bool _playing;
    private double _tempo;

    // Phone state.
    private long _lastPhoneState;
    private int _markersRevision;
    private string _markersSignature = "";

    public ExternalControlServer(ExternalControlPreferences options, RemoteScriptStore? scripts, IsolatedScriptProcess? scriptProcess)
    {
        Validate(options);
        _options = options.Snapshot();
        _scripts = scripts;
        _scriptProcess = scriptProcess;
    }

    /// <summary>Whether JSON-RPC/OSC/MCP clients are served; false serves only the phone remote.</summary>
    public bool ControlEnabled { get; init; }

    /// <summary>The JSON-RPC WebSocket address on this computer.</summary>
    public string WebSocketUrl => LocalUrl(_options, false);

    /// <summary>The MCP endpoint on this computer.</summary>
    public string McpUrl => LocalUrl(_options, true);

    public int OscPort => _options.OscPort;

    /// <summary>Connected control clients (phones not counted).</summary>
    public int ClientCount => _clients.Values.Count(c => c.Device is null);

    public long OscRejected => Interlocked.Read(ref _oscRejected);

    public string LastOscError => Volatile.Read(ref _lastOscError) ?? "";

    /// <summary>The address a client on this computer uses: ws(s)://host:port/ or http(s)://host:port/mcp.</summary>
    public static string LocalUrl(ExternalControlPreferences options, bool mcp)
    {
        var host = options.UseIpv6 ? "[::1]" : "127.0.0.1";
        return mcp
            ? $"{(options.TlsEnabled ? "https" : "http")}://{host}:{options.WebSocketPort}/mcp"
            : $"{(options.TlsEnabled ? "wss" : "ws")}://{host}:{options.WebSocketPort}/";
    }

    /// <summary>A random 192-bit token, 32 URL-safe characters.</summary>
    public static string GenerateToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');

    /// <summary>Checks settings before anything binds; throws ArgumentException with the reason.</summary>
    public static void Validate(ExternalControlPreferences options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.WebSocketPort is < 1 or > 65535) throw new ArgumentException("The WebSocket port is 1 to 65535.");
        if (options.OscPort is < 1 or > 65535) throw new ArgumentException("The OSC port is 1 to 65535.");
        if (options.Token is null) throw new ArgumentException("A token is required.");
        if (options.Token.Length > 256 || options.Token.Any(c => c is <= ' ' or > '~'))
            throw new ArgumentException("The token is up to 256 printable ASCII characters without spaces.");
        if (options.Enabled && (options.AllowNetwork || options.McpEnabled) && options.Token.Length < 32)
            throw new ArgumentException("Network access and MCP need a token of at least 32 characters.");
        if (options.TlsEnabled && (!Path.IsPathFullyQualified(options.TlsCertificatePath ?? "") || !Path.IsPathFullyQualified(options.TlsPrivateKeyPath ?? "")))
            throw new ArgumentException("TLS needs absolute paths of the PEM certificate and private key.");
    }

    /// <summary>Proves the TLS certificate/key pair loads; nothing to do without TLS.</summary>
    public static async Task ValidateTlsAsync(ExternalControlPreferences options, CancellationToken ct)
    {
        if (!options.TlsEnabled) return;
        await Task.Run(() => ExternalTlsIdentity.Load(options).Dispose(), ct).ConfigureAwait(false);
    }

    /// <summary>Points the server at the active project tab; a new target is a new project epoch.</summary>
    public void SetTarget(DawSession? session, CommandRegistry? registry)
    {
        if (ReferenceEquals(session, _session) && ReferenceEquals(registry, _registry)) return;
        // Gestures hold undo groups of the old session.
        CloseGestures();
        _session = session;
        _registry = registry;
        Interlocked.Increment(ref _epoch);
        ResetEvents();
        Publish("project", ProjectState());
    }

    /// <summary>Binds the listeners; throws IOException/SocketException when a port is taken.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        CheckThread();
        if (_app is not null) throw new InvalidOperationException("External control is already started.");
        var any = _options.UseIpv6 ? IPAddress.IPv6Any : IPAddress.Any;
        var loopback = _options.UseIpv6 ? IPAddress.IPv6Loopback : IPAddress.Loopback;
        // Control clients are served on loopback unless network access is allowed. The phone
        // remote needs the local network, so with it on the TCP listener takes every interface
        // and ControlAllowedFrom keeps control requests to loopback; OSC never serves phones.
        var address = _options.AllowNetwork || Remote is not null ? any : loopback;
        var oscAddress = _options.AllowNetwork ? any : loopback;
        if (_options.TlsEnabled) _tls = ExternalTlsIdentity.Load(_options);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.AddServerHeader = false;
            kestrel.Listen(address, _options.WebSocketPort, listen =>
            {
                if (_tls is { } tls)
                    listen.UseHttps(new HttpsConnectionAdapterOptions { ServerCertificate = tls.Certificate, ServerCertificateChain = tls.Chain });
            });
        });
        bool mcp = ControlEnabled && _options.McpEnabled;
        if (mcp) RegisterMcp(builder.Services);
        var app = builder.Build();
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (path.StartsWithSegments("/remote")) { await HandleRemote(context).ConfigureAwait(false); return; }
            if (path.StartsWithSegments("/mcp"))
            {
                if (!mcp || !ControlAllowedFrom(context)) { context.Response.StatusCode = StatusCodes.Status404NotFound; return; }
                await HandleMcpConnection(context, next).ConfigureAwait(false);
                return;
            }
            await HandleControlSocket(context).ConfigureAwait(false);
        });
        if (mcp) app.MapMcp("/mcp");
        _app = app;
        await app.StartAsync(ct).ConfigureAwait(false);

        if (ControlEnabled)
        {
            _udp = new UdpClient(oscAddress.AddressFamily);
            _udp.Client.Bind(new IPEndPoint(oscAddress, _options.OscPort));
            _osc = ReceiveOsc();
        }
    }

    /// <summary>The JSON-RPC control WebSocket: Bearer token, no browser origins.</summary>
    private async Task HandleControlSocket(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = StatusCodes.Status404NotFound; return; }
        // Browser pages send an Origin; refusing it keeps web pages off the control socket even
        // when the token is empty.
        if (!ControlAllowedFrom(context) || context.Request.Headers.ContainsKey("Origin")
            || !Authenticate(context.Request.Headers.Authorization.ToString()))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        if (ClientCount >= MaxControlClients) { context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable; return; }
        Client? client = null;
        try
        {
            var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
            client = new(socket, _stop.Token, context.RequestAborted);
            _clients.TryAdd(client.Id, client);
            var send = client.SendLoop();
            try { await ReceiveRpc(client).ConfigureAwait(false); }
            finally
            {
                client.Complete();
                await send.ConfigureAwait(false);
                await client.CloseAsync().ConfigureAwait(false);
            }
        }
        catch (WebSocketException) { }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        finally
        {
            if (client is not null)
            {
                _clients.TryRemove(client.Id, out _);
                client.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs the queued commands on the thread that owns the session, then publishes events and
    /// phone state. Called from the app's heartbeat.
    /// </summary>
    public void Tick()
    {
        CheckThread();
        // A bounded batch per tick keeps the UI responsive under a flood of requests.
        for (int i = 0; i < 64 && _pending.Reader.TryRead(out var work); i++)
            Run(work);
        if (_session is not null)
        {
            PollEvents();
            PushPhoneState();
        }
    }

    private void Run(Pending work)
    {
        // An expired request was already answered; its work is skipped.
        if (!work.TryStart()) return;
        if (work.Osc is { } osc)
        {
            try
            {
                if (!ControlEnabled) throw new RpcError(-32601, "External control is off.");
                RequireTarget();
                if (work.Epoch != Interlocked.Read(ref _epoch)) throw new RpcError(-32002, "Active project changed; OSC packet dropped.");
                ExecuteOsc(osc);
            }
            catch (Exception ex) when (ex is RpcError or CommandException or ArgumentException or InvalidOperationException or JsonException or FormatException or IOException or EngineException)
            {
                RejectOsc(ex is RpcError or CommandException or ArgumentException ? ex.Message : "OSC command failed.");
            }
            work.Result.TrySetResult(JsonValue.Create((string?)null)!);
            return;
        }
        // A request queued for another project is refused instead of landing on the new one.
        if (work.Epoch != Interlocked.Read(ref _epoch) && work.Request!["method"]?.GetValue<string>() is not ("daw.state" or "daw.catalog"))
        {
            work.Result.TrySetResult(Error(work.Request["id"], -32002, "Active project changed; query daw.state before retrying."));
            return;
        }
        _awaited = null;
        var response = ExecuteRpc(work.Client, work.Request!);
        if (_awaited is { } task)
        {
            _awaited = null;
            FinishLater(work, task);
        }
        else work.Result.TrySetResult(response);
    }

    /// <summary>Runs one request still waiting in the queue, so its caller gets a real answer while stopping.</summary>
    private async Task DrainOneAsync()
    {
        if (!_pending.Reader.TryRead(out var work)) return;
        Run(work);
        if (work.Request is not null)
            try { await work.Result.Task.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (TimeoutException) { }
    }

    /// <summary>Runs the compact MCP tools (daw.compact): { tool, args, confirmable?, confirmed? }.</summary>
    private JsonNode ExecuteCompact(JsonObject args)
    {
        RequireTarget();
        if (args["tool"] is not JsonValue toolValue || !toolValue.TryGetValue(out string? tool) || !CompactToolSet.Known(tool))
            throw new RpcError(-32601, "Unknown or unavailable MCP tool.");
        var values = args["args"] is JsonObject given ? given.DeepClone().AsObject() : new JsonObject();
        bool dry = false;
        if (values.Remove("dryRun", out var dryNode))
        {
            if (!CompactToolSet.DryRuns(tool) || dryNode is not JsonValue dryValue || !dryValue.TryGetValue(out dry))
                throw new RpcError(-32602, $"{tool}: 'dryRun' is true or false, on the tools that write.");
        }
        if (CompactToolSet.Guarded(tool))
        {
            if (!values.Remove("projectEpoch", out var epochNode) || epochNode is not JsonValue epochValue || !epochValue.TryGetValue(out long epoch))
                throw new RpcError(-32602, "Supply projectEpoch from gas_connect or gas_overview.");
            if (epoch != Interlocked.Read(ref _epoch))
                throw new RpcError(-32002, "Active project changed; projectEpoch is out of date.");
        }
        bool Flag(string name) => args[name] is JsonValue v && v.TryGetValue(out bool b) && b;
        try
        {
            return new CompactTools(this, tool) { Dry = dry, Confirmable = Flag("confirmable"), Confirmed = Flag("confirmed") }.Run(values);
        }
        catch (CommandException ex) when (ex.Command == tool) { throw new RpcError(-32602, ex.Message); }
    }

    /// <summary>One compact tool call from MCP, through the command queue.</summary>
    private Task<JsonNode> CompactCall(string tool, JsonObject args, CancellationToken ct, bool confirmable, bool confirmed) =>
        McpRpc("daw.compact", new JsonObject
        {
            ["tool"] = tool,
            ["args"] = args.DeepClone(),
            ["confirmable"] = confirmable,
            ["confirmed"] = confirmed,
        }, ct);

    /// <summary>A command the compact tools use internally although it is not offered to remote callers.</summary>
    private JsonNode? ExecuteCompactOnly(string name, JsonObject args) => _registry!.Execute(name, args);

    /// <summary>A long command the compact tools start as a job although it is not offered to remote callers.</summary>
    private JsonObject StartCompactOnlyJob(string name, JsonObject args) => StartJob(name, args);

    /// <summary>
    /// Drops the oldest renders in <paramref name="folder"/> until the new render's estimate fits in
    /// <see cref="MaxMcpExportBytes"/>; <paramref name="keep"/> (the new render) is never dropped.
    /// </summary>
    private static void PruneMcpExports(string folder, long estimate, string keep)
    {
        try
        {
            var entries = new DirectoryInfo(folder).EnumerateFileSystemInfos()
                .Where(e => !string.Equals(Path.GetFullPath(e.FullName).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(keep).TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal))
                .Select(e => (Entry: e, Bytes: e is DirectoryInfo d ? d.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : ((FileInfo)e).Length))
                .OrderBy(e => e.Entry.LastWriteTimeUtc)
                .ToList();
            long total = entries.Sum(e => e.Bytes) + estimate;
            foreach (var (entry, bytes) in entries)
            {
                if (total <= MaxMcpExportBytes) break;
                if (entry is DirectoryInfo directory) directory.Delete(true);
                else entry.Delete();
                total -= bytes;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.WriteLine($"MCP renders: {ex.Message}");
        }
    }

    /// <summary>The text and MIME type of an MCP resource.</summary>
    private async Task<(string Text, string MimeType)> ReadResource(string uri, CancellationToken ct)
    {
        if (uri == "gas://guide") return (GuideText, "text/markdown");
        const string library = "gas://library/", clip = "gas://clip/";
        if (uri.StartsWith(library, StringComparison.Ordinal) && uri.Length > library.Length && !uri[library.Length..].Contains('/'))
            return (await LibraryResource(new JsonObject { ["kind"] = uri[library.Length..] }, ct).ConfigureAwait(false), Json);
        if (uri.StartsWith(clip, StringComparison.Ordinal))
        {
            var parts = uri[clip.Length..].Split('/');
            if (parts.Length == 2 && ulong.TryParse(parts[0], out var trackId) && ulong.TryParse(parts[1], out var clipId))
                return (await ClipResource(trackId, clipId, ct).ConfigureAwait(false), Json);
        }
        throw new McpException($"Unknown resource '{uri}'.");
    }
}
