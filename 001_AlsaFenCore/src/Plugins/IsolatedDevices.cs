using System.Collections.Concurrent;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Plugins;

/// <summary>What the host knows of one isolated plug-in's process: its state, its pid while it runs, and the last error.</summary>
public sealed record IsolationStatus(IsolationState State, int? ProcessId, string? Error, int Restarts = 0)
{
    /// <summary>Audio blocks the worker returned over the live link, and blocks it missed.</summary>
    public ulong Delivered { get; init; }
    public ulong Underruns { get; init; }
}

/// <summary>
/// The plug-ins of a session that run out of process. Every device (and track instrument, device
/// id 0) whose model asks for isolation gets a worker opened through the session's
/// <see cref="IsolatedFxHost"/> and an engine FX proxy linked to it; the engine slot then loads
/// the proxy's type (<see cref="EngineType"/>) instead of the plug-in. A worker that dies is
/// restarted a few times from its last known state, and after that reported as crashed while
/// the track plays on without it.
/// </summary>
public sealed class IsolatedDevices : IDisposable
{
    /// <summary>How many times a crashed worker is restarted on its own before it stays down.</summary>
    public const int MaxAutoRestarts = 3;

    private const uint BlockSize = 512;

    private static readonly ConcurrentDictionary<string, IReadOnlyList<DeviceParamInfo>> Known = new(StringComparer.Ordinal);

    private readonly AudioEngine _engine;
    private readonly Func<IsolatedFxHost?> _host;
    private readonly Func<bool> _safeLatency;
    private readonly Dictionary<(ulong Track, ulong Device), Entry> _entries = [];
    private readonly object _gate = new();
    private bool _disposed;

    public IsolatedDevices(AudioEngine engine, Func<IsolatedFxHost?> host, Func<bool> safeLatency)
    {
        _engine = engine;
        _host = host;
        _safeLatency = safeLatency;
    }

    /// <summary>Raised (on the polling thread) when a track's isolated devices changed engine type, so its chain is reloaded.</summary>
    public event Action<ulong>? TrackChanged;

    /// <summary>Raised with a readable message when a worker fails to start or crashes.</summary>
    public event Action<string>? Warning;

    /// <summary>Moves whenever any worker's state changes.</summary>
    public int Version { get; private set; }

    /// <summary>Remembers a plug-in type's parameters, for the times its worker is not up to tell them.</summary>
    public static void RememberParameters(string type, IReadOnlyList<DeviceParamInfo> parameters)
    {
        if (!string.IsNullOrEmpty(type) && parameters.Count > 0) Known[type] = parameters;
    }

    /// <summary>The parameters last seen for a plug-in type; empty when none were seen yet.</summary>
    public static IReadOnlyList<DeviceParamInfo> KnownParameters(string type) =>
        Known.TryGetValue(type, out var parameters) ? parameters : [];

    /// <summary>
    /// The type the engine slot of an isolated device loads: its linked proxy once the worker
    /// runs, or "" (a placeholder: nothing is loaded) while it starts or is down.
    /// </summary>
    public string EngineType(ulong trackId, ulong deviceId, string type)
    {
        lock (_gate)
        {
            return _entries.TryGetValue((trackId, deviceId), out var entry) && entry.Type == type
                   && entry.State == IsolationState.Running && entry.Token is { } token
                ? AudioEngine.FxProxyTypeId(token)
                : "";
        }
    }

    /// <summary>
    /// Brings the workers in line with the project: starts one for every isolated plug-in that
    /// has none, closes those whose device is gone, changed type or left isolation.
    /// </summary>
    public void Reconcile(Project project)
    {
        if (_disposed) return;
        var wanted = new Dictionary<(ulong, ulong), (string Type, bool Instrument, byte[]? State)>();
        foreach (var track in project.Tracks)
        {
            if (track.Instrument is { RunsIsolated: true } instrument)
                wanted[(track.Id, 0)] = (instrument.Type, true, instrument.State);
            foreach (var device in track.EngineChain)
                if (device.RunsIsolated)
                    wanted[(track.Id, device.Id)] = (device.Type, device.Source is not null, device.State);
        }
        foreach (var device in project.Master.EngineChain)
            if (device.RunsIsolated)
                wanted[(AudioEngine.MasterTrackId, device.Id)] = (device.Type, false, device.State);

        var changed = new HashSet<ulong>();
        lock (_gate)
        {
            foreach (var (key, entry) in _entries.ToList())
                if (!wanted.TryGetValue(key, out var want) || want.Type != entry.Type || want.Instrument != entry.Instrument)
                {
                    Close(entry);
                    _entries.Remove(key);
                    changed.Add(key.Track);
                }
            foreach (var (key, want) in wanted)
                if (!_entries.ContainsKey(key))
                {
                    var entry = new Entry(key.Item1, key.Item2, want.Type, want.Instrument) { Cached = want.State };
                    _entries[key] = entry;
                    Start(entry);
                }
        }
        if (changed.Count > 0) Version++;
        foreach (var track in changed) TrackChanged?.Invoke(track);
    }

    /// <summary>
    /// Takes in finished starts and notices crashed workers, restarting them within
    /// <see cref="MaxAutoRestarts"/>. Called regularly from the UI thread.
    /// </summary>
    public void Poll()
    {
        if (_disposed) return;
        var changed = new HashSet<ulong>();
        var warnings = new List<string>();
        lock (_gate)
        {
            foreach (var entry in _entries.Values)
            {
                if (entry.Starting is { IsCompleted: true } start)
                {
                    entry.Starting = null;
                    if (start.IsCompletedSuccessfully)
                    {
                        (entry.Session, entry.Token) = start.Result;
                        entry.State = IsolationState.Running;
                        entry.Error = null;
                    }
                    else
                    {
                        entry.State = IsolationState.Crashed;
                        entry.Error = Message(start.Exception);
                        warnings.Add($"The plug-in {Name(entry.Type)} could not start in a separate process: {entry.Error}");
                    }
                    changed.Add(entry.Track);
                }
                else if (entry.State == IsolationState.Running && Died(entry) is { } reason)
                {
                    byte[]? cached = entry.Cached;
                    Close(entry);
                    entry.Cached = cached;
                    entry.Error = reason;
                    if (entry.Restarts < MaxAutoRestarts)
                    {
                        entry.Restarts++;
                        Start(entry);
                    }
                    else
                    {
                        entry.State = IsolationState.Crashed;
                    }
                    warnings.Add($"The plug-in {Name(entry.Type)} stopped in its separate process: {reason}");
                    changed.Add(entry.Track);
                }
            }
        }
        if (changed.Count > 0) Version++;
        foreach (var warning in warnings) Warning?.Invoke(warning);
        foreach (var track in changed) TrackChanged?.Invoke(track);
    }

    /// <summary>
    /// Reads the current state of every running worker on the tracks <paramref name="tracks"/>
    /// accepts (all when null) into the cache, waiting at most <paramref name="timeout"/> in all.
    /// </summary>
    public void RefreshStates(Func<ulong, bool>? tracks, TimeSpan timeout)
    {
        List<(Entry Entry, Task<byte[]?> Save)> saves = [];
        lock (_gate)
        {
            foreach (var entry in _entries.Values)
                if (entry is { State: IsolationState.Running, Session: { } session } && (tracks is null || tracks(entry.Track)))
                {
                    try { saves.Add((entry, session.SaveStateAsync())); }
                    catch (Exception e) when (e is FxWorkerException or InvalidOperationException or ObjectDisposedException) { }
                }
        }
        if (saves.Count == 0) return;
        try { Task.WaitAll([.. saves.Select(s => (Task)s.Save)], timeout); }
        catch (AggregateException) { }
        lock (_gate)
            foreach (var (entry, save) in saves)
                if (save.IsCompletedSuccessfully && save.Result is { Length: > 0 } state)
                    entry.Cached = state;
    }

    /// <summary>The last state read from (or handed to) a device's worker; null when none.</summary>
    public byte[]? CachedState(ulong trackId, ulong deviceId)
    {
        lock (_gate) return _entries.TryGetValue((trackId, deviceId), out var entry) ? entry.Cached : null;
    }

    /// <summary>Whether a device runs in its worker and that plug-in has a window.</summary>
    public bool HasEditor(ulong trackId, ulong deviceId)
    {
        lock (_gate)
            return _entries.TryGetValue((trackId, deviceId), out var entry)
                   && entry is { State: IsolationState.Running, Session.HasEditor: true };
    }

    /// <summary>Opens the worker's plug-in window; the error text when it could not, else null.</summary>
    public async Task<string?> OpenEditorAsync(ulong trackId, ulong deviceId)
    {
        IsolatedFxSession? session;
        string type;
        lock (_gate)
        {
            if (!_entries.TryGetValue((trackId, deviceId), out var entry) || entry.Session is null)
                return "The plug-in does not run in a separate process.";
            session = entry.Session;
            type = entry.Type;
        }
        try { return await session.OpenEditorAsync(Name(type)).ConfigureAwait(false); }
        catch (Exception e) when (e is FxWorkerException or InvalidOperationException or IOException or TimeoutException or InvalidDataException)
        {
            return e.Message;
        }
    }

    /// <summary>The device's worker status; null when the device has no worker.</summary>
    public IsolationStatus? Status(ulong trackId, ulong deviceId)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue((trackId, deviceId), out var entry)) return null;
            int? pid = null;
            if (entry is { State: IsolationState.Running, Session: { } session })
                try { pid = session.ProcessId; } catch (InvalidOperationException) { }
            FxProxyStatus link = default;
            if (entry.Token is { } token)
                try { link = _engine.GetFxProxyStatus(token); } catch (EngineException) { }
            return new IsolationStatus(entry.State, pid, entry.Error, entry.Restarts)
            {
                Delivered = link.Delivered,
                Underruns = link.Underruns,
            };
        }
    }

    /// <summary>Closes and starts again one device's worker from its cached state; false when the device has none.</summary>
    public bool Restart(ulong trackId, ulong deviceId)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue((trackId, deviceId), out var entry)) return false;
            Renew(entry);
        }
        Version++;
        TrackChanged?.Invoke(trackId);
        return true;
    }

    /// <summary>Restarts every worker, e.g. after the latency setting changed.</summary>
    public void RestartAll()
    {
        List<ulong> tracks;
        lock (_gate)
        {
            foreach (var entry in _entries.Values) Renew(entry);
            tracks = _entries.Values.Select(e => e.Track).Distinct().ToList();
        }
        if (tracks.Count == 0) return;
        Version++;
        foreach (var track in tracks) TrackChanged?.Invoke(track);
    }

    /// <summary>Closes every worker (the project was replaced).</summary>
    public void Clear()
    {
        lock (_gate)
        {
            foreach (var entry in _entries.Values) Close(entry);
            _entries.Clear();
        }
        Version++;
    }

    public void Dispose()
    {
        if (_disposed) return;
        Clear();
        _disposed = true;
    }

    private void Renew(Entry entry)
    {
        byte[]? cached = entry.Cached;
        Close(entry);
        entry.Cached = cached;
        entry.Restarts = 0;
        entry.Error = null;
        Start(entry);
    }

    private void Start(Entry entry)
    {
        entry.State = IsolationState.Starting;
        entry.Stop = new CancellationTokenSource();
        var host = _host();
        if (host is null)
        {
            entry.State = IsolationState.Crashed;
            entry.Error = "The plug-in worker host is not configured.";
            return;
        }
        bool safe = _safeLatency();
        uint rate = _engine.SampleRate;
        byte[]? state = entry.Cached;
        var token = entry.Stop.Token;
        entry.Starting = Task.Run(async () =>
        {
            var session = await host.OpenAsync(entry.Type, rate, BlockSize, token, entry.Instrument).ConfigureAwait(false);
            ulong proxy = 0;
            try
            {
                if (state is { Length: > 0 }) await session.LoadStateAsync(state, token).ConfigureAwait(false);
                RememberParameters(entry.Type, session.Parameters);
                proxy = _engine.CreateFxProxyLinked(entry.Type, session.Parameters, safe ? session.Latency : 0,
                    session.LinkPath, entry.Instrument);
                await session.StartLiveAsync(token).ConfigureAwait(false);
                return (session, proxy);
            }
            catch
            {
                if (proxy != 0) TryRelease(proxy);
                await session.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }, token);
    }

    private void Close(Entry entry)
    {
        entry.Stop?.Cancel();
        entry.Stop = null;
        if (entry.Starting is { } starting)
        {
            // A start still under way is closed as soon as it lands.
            _ = starting.ContinueWith(t =>
            {
                if (!t.IsCompletedSuccessfully) return;
                TryRelease(t.Result.Proxy);
                _ = CloseQuietly(t.Result.Session);
            }, TaskScheduler.Default);
            entry.Starting = null;
        }
        if (entry.Token is { } token) TryRelease(token);
        if (entry.Session is { } session) _ = CloseQuietly(session);
        entry.Token = null;
        entry.Session = null;
        entry.State = IsolationState.Starting;
    }

    /// <summary>Why a running worker is gone, or null while it is well.</summary>
    private string? Died(Entry entry)
    {
        if (entry.Session is not { } session) return "The process is gone.";
        if (session.Failure is { } failure) return failure.Message;
        try { if (session.HasExited) return "The process exited."; }
        catch (InvalidOperationException) { return "The process is gone."; }
        if (entry.Token is { } token)
        {
            try { if (_engine.GetFxProxyStatus(token).Failed) return "The audio link to the process failed."; }
            catch (EngineException e) { return e.Message; }
        }
        return null;
    }

    private void TryRelease(ulong token)
    {
        try { _engine.ReleaseFxProxy(token); }
        catch (Exception e) when (e is EngineException or ObjectDisposedException) { }
    }

    private static async Task CloseQuietly(IsolatedFxSession session)
    {
        try { await session.CloseAsync().ConfigureAwait(false); }
        catch (Exception) { await session.DisposeAsync().ConfigureAwait(false); }
    }

    private static string Name(string type) => DeviceTypes.DefaultName(type);

    private static string Message(AggregateException? error) =>
        error?.InnerExceptions.FirstOrDefault()?.Message ?? "unknown error";

    private sealed class Entry(ulong track, ulong device, string type, bool instrument)
    {
        public ulong Track { get; } = track;
        public ulong Device { get; } = device;
        public string Type { get; } = type;
        public bool Instrument { get; } = instrument;
        public IsolationState State { get; set; } = IsolationState.Starting;
        public Task<(IsolatedFxSession Session, ulong Proxy)>? Starting { get; set; }
        public IsolatedFxSession? Session { get; set; }
        public ulong? Token { get; set; }
        public byte[]? Cached { get; set; }
        public string? Error { get; set; }
        public int Restarts { get; set; }
        public CancellationTokenSource? Stop { get; set; }
    }
}
