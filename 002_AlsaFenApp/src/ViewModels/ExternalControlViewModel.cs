/*
 * Owns at most one ExternalControlServer at a time and rebuilds it through RestartAsync whenever
 * startup, external.configure or the phone-remote switch asks for it. A single-slot semaphore
 * keeps restarts and the final shutdown from overlapping, and the _closed token aborts a TLS check
 * or server start that is still running when Dispose is called. Commands registered on a
 * CommandRegistry read and change this state; every remote.* command is barred from scripts. The
 * UI points the server at the active workspace through SetTarget and ClearTarget, and calls Tick
 * to refresh Diagnostics and the phone count, while Status, RemoteStatus and RemoteRevision carry
 * changes to bindings.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Commands;
using AlsaFen.Core.External;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Scripting;

namespace AlsaFen.App.ViewModels;

public sealed class ExternalControlViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Shared settings object that RestartAsync, SetRemoteEnabledAsync and remote.setAddress change
    /// in place and then persist through store.
    /// </summary>
    private AppSettings settings;
    private SettingsStore store;
    /// <summary>
    /// Lets only one RestartAsync or ShutdownAsync build or tear down a server at a time.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose to stop a pending TLS check or server start, and disposed at the end of
    /// ShutdownAsync.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Live server. It is null when both listeners are off, after a failed start, while a restart
    /// is swapping servers, and after shutdown.
    /// </summary>
    private ExternalControlServer? _server;
    private MainViewModel? _target;
    private bool _disposed;
    /// <summary>
    /// Set before the first await in EnsureStartedAsync and again by each restart that passes
    /// validation, so any later EnsureStartedAsync call does nothing.
    /// </summary>
    private bool _initialized;
    private string _status;
    private string _diagnostics;

    public ExternalControlViewModel(AppSettings settings, SettingsStore store)
    {
        this.settings = settings;
        this.store = store;
        // The script inbox is an IncomingScripts folder in the same directory as the settings
        // file.
        ScriptInbox = new RemoteScriptStore(Path.Combine(Path.GetDirectoryName(this.store.FilePath)!, "IncomingScripts"));
        _status = "External control is off.";
        _diagnostics = "";
        _remoteStatus = "Phone remote is off.";
    }

    public RemoteScriptStore ScriptInbox { get; }

    /// <summary>
    /// Passed to IsolatedScriptProcess as a method group rather than as one fixed ProcessStartInfo.
    /// </summary>
    private static ProcessStartInfo WorkerStart() => LocalWorkerHost.Start();

    public string Status { get => _status; private set => Set(ref _status, value); }
    /// <summary>
    /// Reports false for a server started only for the phone remote, because ControlEnabled is
    /// false on that server.
    /// </summary>
    public bool Running => _server?.ControlEnabled == true;
    public string Diagnostics { get => _diagnostics; private set => Set(ref _diagnostics, value); }

    // Phone remote.
    private RemoteDeviceStore? _remoteDevices;
    private string _remoteStatus;
    private int _remoteRevision;

    /// <summary>
    /// Created on first use. Its Changed handler posts to the UI thread before bumping
    /// RemoteRevision and ignores changes that arrive after Dispose.
    /// </summary>
    public RemoteDeviceStore RemoteDevices
    {
        get
        {
            if (_remoteDevices is not null) return _remoteDevices;
            _remoteDevices = new RemoteDeviceStore(
                Path.Combine(Path.GetDirectoryName(store.FilePath)!, "remote-devices.json"), null);
            _remoteDevices.Changed += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed) RemoteRevision++;
            });
            return _remoteDevices;
        }
    }
    public bool RemoteEnabled => settings.Remote.Enabled;
    public bool RemoteRunning => _server?.Remote is not null;
    public string RemoteStatus { get => _remoteStatus; private set => Set(ref _remoteStatus, value); }
    /// <summary>
    /// Change counter bindings watch in order to re-read remote state. Device changes, a change in
    /// phone count and the end of every restart each bump it.
    /// </summary>
    public int RemoteRevision { get => _remoteRevision; private set => Set(ref _remoteRevision, value); }
    public int RemotePort => settings.ExternalControl.WebSocketPort;
    public bool RemoteTls => settings.ExternalControl.TlsEnabled;
    public int PhoneCount => _server?.PhoneCount ?? 0;

    /// <summary>
    /// Phone count seen on the previous Tick, so that only a change bumps RemoteRevision.
    /// </summary>
    private int _lastPhones;

    /// <summary>
    /// ClearTarget calls this with null, which clears both the session and the commands on the
    /// server.
    /// </summary>
    public void SetTarget(MainViewModel vm)
    {
        _target = vm;
        _server?.SetTarget(vm?.Session, vm?.Commands);
    }

    public void ClearTarget(MainViewModel vm)
    {
        // A workspace that is no longer the target cannot unhook the one that replaced it.
        if (ReferenceEquals(vm, _target)) SetTarget(null!);
    }

    public void Tick(MainViewModel vm)
    {
        // Only the active workspace drives the server's Tick and the diagnostics text.
        if (!ReferenceEquals(vm, _target)) return;
        _server?.Tick();
        var s = _server;
        // For example, two clients and no OSC error give "Clients: 2 · Rejected OSC: 0". The last
        // error is appended only when it is not empty, and the text is blank when the control
        // listener is off.
        Diagnostics = s?.ControlEnabled == true
            ? $"Clients: {s.ClientCount} · Rejected OSC: {s.OscRejected}" +
                (s.LastOscError.Length == 0 ? "" : " · " + s.LastOscError)
            : "";
        // When PhoneCount goes from 0 to 1, _lastPhones becomes 1 and RemoteRevision rises once.
        // Later ticks with one phone change nothing.
        if (PhoneCount != _lastPhones)
        {
            _lastPhones = PhoneCount;
            RemoteRevision++;
        }
    }

    public void Register(CommandRegistry registry)
    {
        registry.Register(new CommandInfo("external.state", "External Control State",
            "Local listener status; never returns the token.",
            Array.Empty<CommandParameter>(),
            "{ running, status, clients, oscRejected, oscError }"),
            _ => State());
        // Only returns a new token; it takes effect once it is passed to external.configure.
        registry.Register(new CommandInfo("external.generateToken", "Generate Control Token",
            "Generate a random 192-bit token; apply settings to rotate connections.",
            Array.Empty<CommandParameter>(), "{ token }"),
            _ => new JsonObject { ["token"] = ExternalControlServer.GenerateToken() });
        registry.RegisterAsync(new CommandInfo("external.configure", "Configure External Control",
            "Apply WebSocket/OSC/MCP settings to this workspace listener.",
            new[] {
                new CommandParameter("enabled", CommandParamType.Boolean, "Enable both listeners."),
                new CommandParameter("network", CommandParamType.Boolean, "Allow LAN connections."),
                new CommandParameter("webSocketPort", CommandParamType.Integer, "TCP port, 1..65535."),
                new CommandParameter("oscPort", CommandParamType.Integer, "UDP port, 1..65535."),
                new CommandParameter("token", CommandParamType.String, "ASCII token; network and MCP require at least 32 characters."),
                new CommandParameter("mcp", CommandParamType.Boolean, "Enable authenticated Streamable HTTP MCP on the TCP port.", false),
                new CommandParameter("mcpFullTools", CommandParamType.Boolean, "MCP lists every operation as a tool instead of the compact set; default to the saved choice.", false),
                new CommandParameter("ipv6", CommandParamType.Boolean, "Use IPv6 instead of IPv4; default to the saved choice.", false),
                new CommandParameter("tls", CommandParamType.Boolean, "Use HTTPS/WSS with the supplied PEM certificate/key.", false),
                new CommandParameter("certificatePath", CommandParamType.String, "Absolute server certificate/fullchain PEM path.", false),
                new CommandParameter("privateKeyPath", CommandParamType.String, "Absolute unencrypted PEM private-key path; contents never stored in settings.", false),
            }, "{ running, status }"),
            async a => {
                // enabled, network and both ports must be supplied. The MCP, IPv6 and TLS fields
                // fall back to the saved settings, and a missing token is passed as null for
                // Validate to judge.
                var requested = new ExternalControlPreferences
                {
                    Enabled = a.Boolean("enabled"),
                    AllowNetwork = a.Boolean("network"),
                    McpEnabled = a.Boolean("mcp", settings.ExternalControl.McpEnabled),
                    McpFullTools = a.Boolean("mcpFullTools", settings.ExternalControl.McpFullTools),
                    UseIpv6 = a.Boolean("ipv6", settings.ExternalControl.UseIpv6),
                    TlsEnabled = a.Boolean("tls", settings.ExternalControl.TlsEnabled),
                    TlsCertificatePath = a.String("certificatePath", settings.ExternalControl.TlsCertificatePath),
                    TlsPrivateKeyPath = a.String("privateKeyPath", settings.ExternalControl.TlsPrivateKeyPath),
                    WebSocketPort = a.Integer("webSocketPort"),
                    OscPort = a.Integer("oscPort"),
                    Token = a.String("token", null)
                };
                // Goes through ApplyAsync, so the command throws unless it runs on the UI thread.
                await ApplyAsync(requested);
                return (JsonNode)State();
            });
        RegisterRemote(registry);
    }

    private void RegisterRemote(CommandRegistry registry)
    {
        // All six remote commands set AllowInScripts to false.
        registry.Register(new CommandInfo("remote.state", "Phone Remote State",
            "Phone remote status, LAN addresses and paired devices; never returns tokens.",
            Array.Empty<CommandParameter>(),
            "{ enabled, running, status, port, addresses: [...], devices: [{ id, name, lastSeen }], phones }")
        { AllowInScripts = false }, _ => RemoteState());
        registry.RegisterAsync(new CommandInfo("remote.setEnabled", "Enable Phone Remote",
            "Serve the phone remote page on the local network (External Control TCP port).",
            new[] { new CommandParameter("enabled", CommandParamType.Boolean, "Remote on.") }, "{ enabled, running, status }")
        { AllowInScripts = false }, async a =>
        {
            await SetRemoteEnabledAsync(a.Boolean("enabled"));
            return (JsonNode)new JsonObject
            {
                ["enabled"] = RemoteEnabled,
                ["running"] = RemoteRunning,
                ["status"] = RemoteStatus
            };
        });
        registry.Register(new CommandInfo("remote.newPairingCode", "New Pairing Code",
            "One-time code (valid three minutes) and the URL for the QR code.",
            new[]
            {
                new CommandParameter("address", CommandParamType.String, "LAN address for the URL; default the saved or first one.", false)
            }, "{ code, display, url, address, expiresInSeconds }")
        { AllowInScripts = false }, a =>
        {
            // A code is issued only while a server is serving the remote.
            if (!RemoteRunning) throw new InvalidOperationException("Turn the phone remote on first.");
            var code = RemoteDevices.CreateCode();
            // An explicit address argument wins over the saved one. PairingAddress then falls back
            // to the first listed address.
            var address = PairingAddress(a.String("address", settings.Remote.Address));
            return (JsonNode)new JsonObject
            {
                ["code"] = code.Code,
                ["display"] = code.Display,
                ["address"] = address?.Address,
                ["url"] = address is null ? null : RemoteAddresses.PairingUrl(address, RemotePort, RemoteTls, code.Code),
                ["expiresInSeconds"] = (int)RemoteDeviceStore.CodeLifetime.TotalSeconds
            };
        });
        registry.Register(new CommandInfo("remote.setAddress", "Remote Address",
            "Choose the LAN address used in the pairing QR code.",
            new[] { new CommandParameter("address", CommandParamType.String, "One of remote.state addresses, or empty for the first.") }, "null")
        { AllowInScripts = false }, a =>
        {
            // Only addresses this computer still has may be saved.
            var address = a.String("address", null);
            // An empty value skips the membership check. Any other value must match an address
            // listed for the current address family.
            if (address.Length > 0 && RemoteAddresses.List(settings.ExternalControl.UseIpv6)
                .All(x => x.Address != address))
                throw new ArgumentException("Unknown network address.");
            // Saved without a restart; the next PairingAddress call picks it up.
            settings.Remote.Address = address;
            store.Save(settings);
            return null!;
        });
        registry.Register(new CommandInfo("remote.renameDevice", "Rename Remote Device",
            "Rename a paired phone.",
            new[]
            {
                new CommandParameter("deviceId", CommandParamType.String, "Device id from remote.state."),
                new CommandParameter("name", CommandParamType.String, "New name.")
            }, "null")
        { AllowInScripts = false }, a =>
        {
            // The id and name go straight to the store, which does its own checking.
            RemoteDevices.Rename(a.String("deviceId"), a.String("name"));
            return null!;
        });
        registry.Register(new CommandInfo("remote.revokeDevice", "Remove Remote Device",
            "Revoke a paired phone; it is disconnected at once and must pair again.",
            new[] { new CommandParameter("deviceId", CommandParamType.String, "Device id from remote.state.") }, "null")
        { AllowInScripts = false }, a =>
        {
            // Revoke returns false for an unknown id, which becomes an ArgumentException.
            if (!RemoteDevices.Revoke(a.String("deviceId")))
                throw new ArgumentException("Remote device not found.");
            return null!;
        });
    }

    public RemoteAddress? PairingAddress(string? preferred = null)
    {
        var list = RemoteAddresses.List(settings.ExternalControl.UseIpv6);
        return list.FirstOrDefault(a => a.Address == (preferred ?? settings.Remote.Address)) ?? list.FirstOrDefault();
    }

    /// <summary>
    /// Addresses and devices are listed again on every call. lastSeen uses the round-trip "O"
    /// format.
    /// </summary>
    private JsonObject RemoteState() => new()
    {
        ["enabled"] = RemoteEnabled,
        ["running"] = RemoteRunning,
        ["status"] = RemoteStatus,
        ["port"] = RemotePort,
        ["phones"] = PhoneCount,
        ["addresses"] = new JsonArray(RemoteAddresses.List(settings.ExternalControl.UseIpv6)
            .Select(a => (JsonNode)new JsonObject
            {
                ["address"] = a.Address,
                ["interface"] = a.Interface,
                ["url"] = RemoteAddresses.PageUrl(a, RemotePort, RemoteTls),
                ["hotspot"] = a.Hotspot
            }).ToArray()),
        ["devices"] = new JsonArray(RemoteDevices.Devices.Select(d => (JsonNode)new JsonObject
        {
            ["id"] = d.Id,
            ["name"] = d.Name,
            ["lastSeen"] = d.LastSeenUtc.ToString("O")
        }).ToArray())
    };

    /// <summary>
    /// The flag is saved before the restart because RestartAsync reads settings.Remote.Enabled to
    /// decide whether to serve phones. The restart reuses the saved control options.
    /// </summary>
    public async Task SetRemoteEnabledAsync(bool enabled)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException("Configure the phone remote from the UI thread.");
        settings.Remote.Enabled = enabled;
        store.Save(settings);
        Raise(nameof(RemoteEnabled));
        await RestartAsync(settings.ExternalControl);
    }

    /// <summary>
    /// Never includes the token.
    /// </summary>
    private JsonObject State() => new()
    {
        ["running"] = Running,
        ["status"] = Status,
        ["clients"] = _server?.ClientCount ?? 0,
        ["oscRejected"] = _server?.OscRejected ?? 0,
        ["oscError"] = _server?.LastOscError ?? ""
    };

    public async Task EnsureStartedAsync()
    {
        // Re-entry guard: without it a second call is blocked behind the first
        // on _lifecycle and then restarts with the same options — the startup
        // bind race. The flag is set before the first await.
        if (_initialized || _disposed) return;
        _initialized = true;
        try
        {
            // Fills in sections that are missing from loaded settings before anything reads them.
            settings.ExternalControl ??= new ExternalControlPreferences();
            settings.Remote ??= new RemotePreferences();
            // With both features off, nothing is started and the initial "off" statuses stay.
            if (settings.ExternalControl.Enabled || settings.Remote.Enabled)
                await RestartAsync(settings.ExternalControl);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Only validation, file and permission errors end up here. _initialized stays true, so
            // this method will not try again.
            Status = "Could not enable external control. Review settings and ports.";
        }
    }

    public async Task ApplyAsync(ExternalControlPreferences options)
    {
        // RestartAsync sets bound properties and creates the server on the thread that runs it,
        // which ShutdownAsync expects to be the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException("Configure external control from the UI thread.");
        await RestartAsync(options);
    }

    private async Task RestartAsync(ExternalControlPreferences options)
    {
        // Validate runs before the lock is taken, so invalid options throw while the running
        // server stays untouched.
        options = options.Snapshot();
        ExternalControlServer.Validate(options);
        await _lifecycle.WaitAsync();
        try
        {
            // Dispose may have run while this call was waiting for the lock.
            if (_disposed) return;
            // The certificate/key pair is proven before the old service is
            // stopped, preventing a lockout from a mistyped TLS path.
            try { await ExternalControlServer.ValidateTlsAsync(options, _closed.Token); }
            catch (OperationCanceledException) when (_disposed) { return; }
            if (_disposed) return;
            _initialized = true;
            // The field is cleared before the old server is disposed, so Running and PhoneCount
            // read it as gone during teardown.
            var previous = _server;
            _server = null;
            if (previous is not null) await previous.DisposeAsync();
            // Options are saved before the start is attempted, so they persist even if binding
            // later fails.
            settings.ExternalControl = options.Snapshot();
            store.Save(settings);
            Status = "External control is off.";
            RemoteStatus = "Phone remote is off.";
            Diagnostics = "";
            // The listener accepts phones too when only the remote is on.
            var remote = settings.Remote.Enabled;
            // With both features off this returns here; the finally block still raises
            // notifications and releases the lock.
            if (!options.Enabled && !remote) return;
            if (options.Enabled) Status = "Starting external control…";
            if (remote) RemoteStatus = "Starting the phone remote…";
            // When only the remote is on, ControlEnabled is false but the same listener still
            // serves phones.
            var server = new ExternalControlServer(options, ScriptInbox, new IsolatedScriptProcess(WorkerStart))
            {
                Remote = remote ? RemoteDevices : null,
                ControlEnabled = options.Enabled
            };
            server.SetTarget(_target?.Session, _target?.Commands);
            try
            {
                await server.StartAsync(_closed.Token);
                // If Dispose ran during the start, the new server is disposed instead of being
                // published.
                if (_disposed)
                {
                    await server.DisposeAsync();
                    return;
                }
                // The workspace may switch while both listeners are binding.
                server.SetTarget(_target?.Session, _target?.Commands);
                _server = server;
                // The status names the scope, the WebSocket URL, the OSC port and the address
                // family, and adds the MCP URL only when MCP is on.
                if (options.Enabled)
                    Status = $"{(options.AllowNetwork ? "LAN" : "Localhost")}: {server.WebSocketUrl} · OSC UDP {server.OscPort} ({(options.UseIpv6 ? "IPv6" : "IPv4")}, unencrypted)" +
                        (options.McpEnabled ? " · MCP " + server.McpUrl : "");
                if (remote)
                {
                    var pairing = PairingAddress();
                    RemoteStatus = pairing is null
                        ? $"Listening on port {options.WebSocketPort}, but this computer has no network address. Join Wi-Fi or the phone's hotspot (iPhone Personal Hotspot, Android hotspot or tethering)."
                        : "Open " + RemoteAddresses.PageUrl(pairing, options.WebSocketPort, options.TlsEnabled) + " on a phone in the same network.";
                }
            }
            catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or OperationCanceledException or InvalidOperationException or ArgumentException)
            {
                // The old server is already gone, so after a failed start both listeners stay off.
                // Statuses are not updated once disposal has begun.
                await server.DisposeAsync();
                if (!_disposed && options.Enabled)
                    Status = "Could not start external control. Check the address family, ports and TLS certificate/key files.";
                if (!_disposed && remote)
                    RemoteStatus = $"Could not start the phone remote on TCP port {options.WebSocketPort}. Another program may use it; change the port in WebSocket / OSC / MCP settings.";
            }
        }
        finally
        {
            // Runs on every path, including early returns, so bindings always see the outcome of
            // the restart.
            Raise(nameof(Running));
            Raise(nameof(RemoteRunning));
            RemoteRevision++;
            _lifecycle.Release();
        }
    }

    public void Dispose()
    {
        // Later calls are no-ops. Cancelling _closed stops a restart that is still binding, and
        // shutdown runs without being awaited.
        if (_disposed) return;
        _disposed = true;
        _target = null;
        _closed.Cancel();
        _ = ShutdownAsync();
    }

    private async Task ShutdownAsync()
    {
        // The server's DisposeAsync must start on its owner thread, the UI thread that created it
        // (RestartAsync), so the wait resumes there; only after the dispose has begun may shutdown
        // finish without the UI thread, which may already be closing.
        await _lifecycle.WaitAsync();
        try
        {
            // The server is taken under the lock, so a restart cannot publish a new one at the
            // same time. Restarts that get the lock later see _disposed and return.
            var server = _server;
            _server = null;
            if (server is not null) await server.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
            // The token is disposed only after the lock is released and the server is gone.
            _closed.Dispose();
        }
    }
}
