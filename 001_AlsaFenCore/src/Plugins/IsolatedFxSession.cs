/*
 * Runs one audio effect or instrument in a separate worker process and talks to it over redirected
 * stdin/stdout, with one request in flight at a time. Each request is a JSON line carrying
 * protocol 1, a random per-session token, a rising sequence number, a kind and arguments. A stdout
 * reader passes lines prefixed with "NDFX", the token and a space to Receive, which completes the
 * single pending call. State files pass through a private work directory. OpenAsync must run
 * first, then parameter, render, state and editor calls, then CloseAsync or DisposeAsync. The
 * first error, cancellation, timeout, protocol mismatch, memory overrun or idle expiry is kept as
 * the failure, kills the worker tree, and is rethrown by every later call.
 */
using AlsaFen.Engine;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Plugins;

/// <summary>Persistent request/response lease around an isolated stdio worker.</summary>
public sealed class IsolatedFxSession : IAsyncDisposable {
    /// <summary>
    /// Caps the length of an outgoing request line and of each incoming stdout line; longer reply
    /// lines are dropped whole by DrainAsync.
    /// </summary>
    internal const int MaxLineChars = 4 * 1024 * 1024;
    /// <summary>
    /// Upper bound for plug-in state in both SaveStateAsync and LoadStateAsync.
    /// </summary>
    internal const int MaxStateBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Total characters each output stream may produce over the session's lifetime before the
    /// session fails.
    /// </summary>
    private const long MaxOutputChars = 256L * 1024 * 1024;
    private readonly Process _process = new();
    /// <summary>
    /// Admits one request at a time, because there is a single _pending slot and a single current
    /// _sequence.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1);
    /// <summary>
    /// Cancelled only by AbortAsync; it ends the drain and watch loops, and errors seen after it is
    /// cancelled are ignored.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// 32 hex characters, sent to the worker through an environment variable and in every request;
    /// replies must echo it in their prefix.
    /// </summary>
    private readonly string _token = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Guards _failure, _pending, _stage, _activity, _sequence, _live, _closing, _closedAck and
    /// _diagnostic across the caller and the background tasks.
    /// </summary>
    private readonly object _gate = new();
    private readonly FxWorkerLimits _limits;
    private readonly Func<ProcessStartInfo> _start;
    private readonly string _work;
    private readonly StringBuilder _diagnostic = new();
    /// <summary>
    /// Holds the single close operation, so repeated CloseAsync calls share one task.
    /// </summary>
    private Task? _closeTask;
    private Task _stdout = Task.CompletedTask, _stderr = Task.CompletedTask, _watch = Task.CompletedTask;
    /// <summary>
    /// Completed by Receive with the reply's result object or by Fail with the failure; null
    /// between calls.
    /// </summary>
    private TaskCompletionSource<JsonObject>? _pending;
    private Exception? _failure;
    /// <summary>
    /// Kind of the latest request, used to label errors raised by the background readers.
    /// </summary>
    private string _stage = "init";
    /// <summary>
    /// Timestamp of the last request start or end; the idle check in WatchAsync measures from it.
    /// </summary>
    private long _sequence, _activity = Stopwatch.GetTimestamp();
    private bool _started, _closing, _closedAck, _cleaned, _live;

    public uint BlockSize { get; }
    internal string WorkDirectory => _work;
    public bool IsLive { get { lock (_gate) return _live; } }
    public Exception? Failure { get { lock (_gate) return _failure; } }
    /// <summary>
    /// False before the process starts, so callers can query it at any time.
    /// </summary>
    public bool HasExited => _started && _process.HasExited;
    public int ProcessId => _process.Id;
    public int Latency { get; private set; }
    public bool IsInstrument { get; private set; }
    public bool HasEditor { get; private set; }
    public IReadOnlyList<DeviceParamInfo> Parameters { get; private set; } = Array.Empty<DeviceParamInfo>();

    /// <summary>
    /// Creates a work directory named after the token under the absolute root; on non-Windows
    /// systems only the owner gets read, write and execute.
    /// </summary>
    internal IsolatedFxSession(Func<ProcessStartInfo> start, FxWorkerLimits limits, string root, uint blockSize) {
        _start = start; _limits = limits; BlockSize = blockSize;
        _work = Path.Combine(Path.GetFullPath(root), "vibedaw-fx-" + _token + ".work");
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(_work);
        else Directory.CreateDirectory(_work, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Starts the worker and performs the init handshake; it must complete before any other
    /// request.
    /// </summary>
    internal async Task OpenAsync(string typeId, uint rate, CancellationToken cancellation, bool instrument = false) {
        var psi = _start();
        // All three streams are redirected and use UTF-8 without a byte-order mark.
        psi.WorkingDirectory = _work; psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.StandardInputEncoding = psi.StandardOutputEncoding = psi.StandardErrorEncoding = new UTF8Encoding(false);
        psi.Environment["VIBEDAW_FX_TOKEN"] = _token;
        psi.ArgumentList.Add("--fx-worker");
        _process.StartInfo = psi;
        if (!_process.Start()) throw new InvalidOperationException("Worker could not be started.");
        // Set only after a successful start; HasExited, Fail and AbortAsync test it before
        // touching the process.
        _started = true;
        _activity = Stopwatch.GetTimestamp();
        // The readers and the watcher start before the first request, so the init reply can be
        // received.
        _stdout = DrainAsync(_process.StandardOutput, true);
        _stderr = DrainAsync(_process.StandardError, false);
        _watch = WatchAsync();
        // The reply must echo the requested typeId and report "little-f32", the byte layout
        // RenderCoreAsync uses for base64 PCM.
        await CallAsync<bool>("init", new JsonObject { ["typeId"] = typeId, ["sampleRate"] = rate, ["blockSize"] = BlockSize, ["work"] = _work, ["role"] = instrument ? "instrument" : "effect" }, cancellation, r => {
            if (r["typeId"]?.GetValue<string>() != typeId || r["byteOrder"]?.GetValue<string>() != "little-f32")
                throw new InvalidDataException("Worker metadata mismatch.");
            var parameters = JsonSerializer.Deserialize(r["parameters"], FxWorkerJsonContext.Default.DeviceParamInfoArray) ?? [];
            // Accepts at most 4096 parameters with unique ids, each Index equal to its array
            // position, a non-blank id of at most 32 characters, non-null Name, Unit and
            // EnumLabels, a defined Kind, and finite Min <= DefaultValue <= Max. Ids "gain" and
            // "mix" at indexes 0 and 1 pass; swapping the indexes fails. RenderCoreAsync relies on
            // position i matching Parameters[i].
            if (parameters.Length > 4096 || parameters.Select(p => p.Id).Distinct().Count() != parameters.Length ||
                parameters.Where((p, i) => p.Index != i || string.IsNullOrWhiteSpace(p.Id) || p.Id.Length > 32 || p.Name is null || p.Unit is null || p.EnumLabels is null ||
                    !Enum.IsDefined(p.Kind) || !float.IsFinite(p.Min) || !float.IsFinite(p.Max) || p.Min > p.Max || !float.IsFinite(p.DefaultValue) ||
                    p.DefaultValue < p.Min || p.DefaultValue > p.Max).Any())
                throw new InvalidDataException("Invalid parameter metadata.");
            Parameters = Array.AsReadOnly(parameters);
            // Latency is required: a missing value makes GetValue throw, which CallAsync wraps as
            // a session failure.
            Latency = r["latency"].GetValue<int>(); IsInstrument = r["instrument"]?.GetValue<bool>() == true;
            HasEditor = r["hasEditor"]?.GetValue<bool>() == true;
            // The role the worker reports must match the one requested.
            if (IsInstrument != instrument) throw new InvalidDataException("Worker role mismatch.");
            if (Latency < 0) throw new InvalidDataException("Invalid latency.");
            return Task.FromResult(true);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the value against the parameter's range before sending, then returns the worker's
    /// reported value rather than the requested one, after checking it against the same range.
    /// </summary>
    public Task<float> SetParameterAsync(string id, float value, CancellationToken cancellation = default) {
        var parameter = Parameters.FirstOrDefault(p => p.Id == id) ?? throw new ArgumentException("Unknown FX parameter.");
        if (!float.IsFinite(value) || value < parameter.Min || value > parameter.Max) throw new ArgumentException("Parameter is outside its range.");
        return CallAsync("set", new JsonObject { ["index"] = parameter.Index, ["value"] = value }, cancellation, r => {
            var actual = r["value"].GetValue<float>();
            if (!float.IsFinite(actual) || actual < parameter.Min || actual > parameter.Max) throw new InvalidDataException("Invalid parameter reply.");
            return Task.FromResult(actual);
        });
    }

    /// <summary>
    /// Reads the current value by index; an out-of-range or non-finite reply fails the session.
    /// </summary>
    public Task<float> GetParameterAsync(string id, CancellationToken cancellation = default) {
        var p = Parameters.FirstOrDefault(a => a.Id == id) ?? throw new ArgumentException("Unknown FX parameter.");
        return CallAsync("get", new JsonObject { ["index"] = p.Index }, cancellation, r => {
            var v = r["value"].GetValue<float>();
            if (!float.IsFinite(v) || v < p.Min || v > p.Max) throw new InvalidDataException("Invalid parameter reply.");
            return Task.FromResult(v);
        });
    }

    public Task<float[]> RenderAsync(ReadOnlyMemory<float> stereo, CancellationToken cancellation = default)
        => RenderCoreAsync(stereo, null, cancellation);
    public Task<float[]> RenderPacketAsync(ReadOnlyMemory<float> stereo, ReadOnlyMemory<float> values, CancellationToken cancellation = default)
        => RenderCoreAsync(stereo, values, cancellation);

    /// <summary>
    /// A block holds two floats per frame, so its length must be even, non-zero and at most 2 *
    /// BlockSize. With BlockSize 256, 512 floats (256 frames) pass, while 514 floats or an odd
    /// count are rejected before anything is sent.
    /// </summary>
    private Task<float[]> RenderCoreAsync(ReadOnlyMemory<float> stereo, ReadOnlyMemory<float>? values, CancellationToken cancellation) {
        if (stereo.Length == 0 || stereo.Length % 2 != 0 || stereo.Length / 2 > BlockSize || FxPcmValidation.ContainsAnyExceptFinite(stereo.Span))
            throw new ArgumentException("FX render needs a finite stereo block within the negotiated block size.");
        // Sends the floats' raw in-memory bytes as base64.
        var encoded = Convert.ToBase64String(MemoryMarshal.AsBytes(stereo.Span));
        var samples = stereo.Length;
        var args = new JsonObject { ["pcm"] = encoded, ["frames"] = samples / 2 };
        if (values is { } packet) {
            // The optional snapshot holds one value per parameter in Index order, each within that
            // parameter's range.
            if (packet.Length != Parameters.Count) throw new ArgumentException("FX parameter snapshot size mismatch.");
            for (var i = 0; i < packet.Length; i++)
                if (!float.IsFinite(packet.Span[i]) || packet.Span[i] < Parameters[i].Min || packet.Span[i] > Parameters[i].Max)
                    throw new ArgumentException("Invalid FX parameter snapshot.");
            args["parameters"] = Convert.ToBase64String(MemoryMarshal.AsBytes(packet.Span));
        }
        return CallAsync("render", args, cancellation, r => {
            if (r["frames"].GetValue<int>() != samples / 2) throw new InvalidDataException("Render frame count mismatch.");
            var reply = r["pcm"].GetValue<string>();
            // Bounds the base64 text before decoding. 512 samples are 2048 bytes, which encode to
            // 2732 characters; the limit is 4096.
            if (reply.Length > samples * 8) throw new InvalidDataException("Render reply too large.");
            var pcm = Convert.FromBase64String(reply);
            // Exactly four bytes per sample must come back.
            if (pcm.Length != samples * 4) throw new InvalidDataException("Incomplete PCM reply.");
            // Reinterprets the decoded bytes as floats and copies them into a new array.
            var output = MemoryMarshal.Cast<byte, float>(pcm).ToArray();
            if (output.Any(v => !float.IsFinite(v))) throw new InvalidDataException("Non-finite audio output.");
            return Task.FromResult(output);
        });
    }

    /// <summary>
    /// Asks the worker to go live using link.bin in the work directory; once acknowledged, _live
    /// stops the idle expiry in WatchAsync.
    /// </summary>
    public Task StartLiveAsync(CancellationToken cancellation = default)
        => CallAsync("live", new JsonObject { ["file"] = "link.bin" }, cancellation, r => {
            if (r["live"]?.GetValue<bool>() != true) throw new InvalidDataException("Missing live acknowledgement.");
            lock (_gate) _live = true;
            return Task.FromResult(true);
        });

    internal string LinkPath => Path.Combine(_work, "link.bin");

    /// <summary>
    /// Sends "hidden" only when a preview is given. Returns null when the worker reports the window
    /// opened, otherwise the worker's error text or a default message.
    /// </summary>
    public Task<string?> OpenEditorAsync(string title, string? preview = null, CancellationToken cancellation = default, bool hidden = false)
        => CallAsync("editor-open", preview is null ? new JsonObject { ["title"] = title }
            : hidden ? new JsonObject { ["title"] = title, ["preview"] = preview, ["hidden"] = true }
            : new JsonObject { ["title"] = title, ["preview"] = preview }, cancellation, r
            => Task.FromResult(r["opened"]?.GetValue<bool>() == true ? null : r["error"]?.GetValue<string>()
                ?? "The plug-in window could not be opened."));

    public Task CloseEditorAsync(CancellationToken cancellation = default)
        => CallAsync("editor-close", new JsonObject(), cancellation, _ => Task.FromResult(true));

    /// <summary>
    /// Records a failure with stage "live" and kills the worker, after which every call throws.
    /// </summary>
    public void Abandon(string reason) => Fail(new FxWorkerException("live", reason));

    /// <summary>
    /// The worker writes saved.bin into the work directory and reports its size; the file length
    /// must match before it is read. A zero size is accepted here.
    /// </summary>
    public Task<byte[]?> SaveStateAsync(CancellationToken cancellation = default)
        => CallAsync("save", new JsonObject(), cancellation, async r => {
            var size = r["bytes"].GetValue<int>();
            if (size is < 0 or > MaxStateBytes) throw new InvalidDataException("Invalid state size.");
            var file = Path.Combine(_work, "saved.bin");
            if (new FileInfo(file).Length != size) throw new InvalidDataException("Incomplete state file.");
            return await File.ReadAllBytesAsync(file, cancellation).ConfigureAwait(false);
        });

    /// <summary>
    /// Empty state is rejected, unlike in save. Each load uses a fresh file name, and the finally
    /// removes the file whether or not the worker acknowledged it.
    /// </summary>
    public async Task LoadStateAsync(ReadOnlyMemory<byte> state, CancellationToken cancellation = default) {
        if (state.Length is <= 0 or > MaxStateBytes) throw new ArgumentException("Invalid FX state size.");
        var name = "load-" + Guid.NewGuid().ToString("N") + ".bin";
        var file = Path.Combine(_work, name);
        try {
            await File.WriteAllBytesAsync(file, state.ToArray(), cancellation).ConfigureAwait(false);
            await CallAsync("load", new JsonObject { ["file"] = name, ["bytes"] = state.Length }, cancellation, r => {
                if (r["loaded"]?.GetValue<bool>() != true) throw new InvalidDataException("Missing state restore acknowledgement.");
                return Task.FromResult(true);
            }).ConfigureAwait(false);
        } finally { if (File.Exists(file)) File.Delete(file); }
    }

    /// <summary>
    /// The first call starts the close and later calls get the same task, even if they pass a
    /// different token.
    /// </summary>
    public Task CloseAsync(CancellationToken cancellation = default) {
        lock (_gate) return _closeTask ??= CloseCoreAsync(cancellation);
    }

    /// <summary>
    /// The close request sets _closing, and its reply sets _closedAck, so the pipe ending and the
    /// exit are not counted as failures. Waiting for exit is bounded by CommandTimeout, and a
    /// non-zero exit code throws. AbortAsync always runs afterwards to kill any leftover process
    /// and delete the work directory.
    /// </summary>
    private async Task CloseCoreAsync(CancellationToken cancellation) {
        if (_cleaned) return;
        try {
            await CallAsync("close", new JsonObject(), cancellation, r => {
                if (r["closed"]?.GetValue<bool>() != true) throw new InvalidDataException("Missing destructor completion.");
                return Task.FromResult(true);
            }).ConfigureAwait(false);
            await _process.WaitForExitAsync(cancellation).WaitAsync(_limits.CommandTimeout, cancellation).ConfigureAwait(false);
            if (_process.ExitCode != 0) throw new FxWorkerException("close", $"Worker exited {_process.ExitCode}.");
        } catch (TimeoutException e) { throw new FxWorkerException("close", "Worker did not exit after disposal.", e); }
        finally { await AbortAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Order: take the semaphore, refuse a failed or closed session, mark the request under the
    /// lock, write and flush one line, await the reply with a timeout, then validate it through
    /// read.
    /// </summary>
    private async Task<T> CallAsync<T>(string kind, JsonObject args, CancellationToken cancellation,
        Func<JsonObject, Task<T>> read) {
        // Cancellation while waiting here happens outside the try, so it throws without failing
        // the session.
        await _serial.WaitAsync(cancellation).ConfigureAwait(false);
        lock (_gate) {
            // The semaphore is released by hand because the finally below is not yet in force.
            if (_failure is not null) { _serial.Release(); throw _failure; }
            if (_cleaned || _closing) { _serial.Release(); throw new FxWorkerException(kind, "Worker is closed."); }
        }
        try {
            lock (_gate) {
                // The sequence is bumped before the line is built, so Receive accepts only a reply
                // echoing the new value.
                _stage = kind; _activity = Stopwatch.GetTimestamp(); _sequence++;
                // Continuations run asynchronously, so completing this source inside Receive's
                // lock does not run the caller's code while _gate is held.
                _pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
                // Setting this before sending makes the close reply set _closedAck and refuses
                // later calls.
                if (kind == "close") _closing = true;
            }
            var line = new JsonObject { ["protocol"] = 1, ["token"] = _token, ["sequence"] = _sequence, ["kind"] = kind, ["args"] = args }.ToJsonString();
            // An oversized request reaches the general catch, so it also fails the session and
            // kills the worker.
            if (line.Length > MaxLineChars) throw new InvalidDataException("Worker request too large.");
            await _process.StandardInput.WriteLineAsync(line.AsMemory(), cancellation).ConfigureAwait(false);
            await _process.StandardInput.FlushAsync(cancellation).ConfigureAwait(false);
            // Init gets PreparationTimeout and all other kinds get CommandTimeout; a timeout is
            // reported as "Request timed out."
            var response = await _pending.Task.WaitAsync(kind is "init" ? _limits.PreparationTimeout : _limits.CommandTimeout, cancellation).ConfigureAwait(false);
            return await read(response).ConfigureAwait(false);
        } catch (OperationCanceledException) {
            Fail(new FxWorkerException(kind, "Request cancelled; worker terminated."));
            throw;
        } catch (Exception e) {
            // Validation errors thrown by read fail the session too, and the caller gets the
            // wrapped exception.
            var wrapped = e as FxWorkerException ?? new FxWorkerException(kind, e is TimeoutException ? "Request timed out." : e.Message, e);
            Fail(wrapped);
            throw wrapped;
        } finally {
            // Refreshing _activity makes the idle timeout count from the end of the call.
            lock (_gate) { _pending = null; _activity = Stopwatch.GetTimestamp(); }
            _serial.Release();
        }
    }

    /// <summary>
    /// The first error wins; a pending call receives it, and the whole worker process tree is
    /// killed.
    /// </summary>
    private void Fail(Exception error) {
        lock (_gate) { _failure ??= error; _pending?.TrySetException(_failure); }
        try { if (_started && !_process.HasExited) _process.Kill(true); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Lines without the exact token prefix are ignored.
    /// </summary>
    private void Receive(string line) {
        var prefix = "NDFX " + _token + " ";
        if (!line.StartsWith(prefix, StringComparison.Ordinal)) return;
        try {
            var envelope = JsonNode.Parse(line[prefix.Length..])!.AsObject();
            lock (_gate) {
                // A reply must carry protocol 1 and the current sequence while an uncompleted call
                // is pending; a duplicate or late reply fails the session.
                if (envelope["protocol"]?.GetValue<int>() != 1 || envelope["sequence"]?.GetValue<long>() != _sequence || _pending is null || _pending.Task.IsCompleted)
                    throw new InvalidDataException("Unexpected worker protocol/sequence/reply.");
                if (envelope["kind"]?.GetValue<string>() == "error") throw new FxWorkerException(_stage, envelope["error"]?.GetValue<string>() ?? "Worker error.");
                if (envelope["kind"]?.GetValue<string>() != "reply") throw new InvalidDataException("Unknown worker response.");
                // Any reply received while closing counts as the close acknowledgement.
                if (_closing) _closedAck = true;
                _pending.TrySetResult(envelope["result"]!.AsObject());
            }
        } catch (Exception e) { Fail(e as FxWorkerException ?? new FxWorkerException(_stage, e.Message, e)); }
    }

    /// <summary>
    /// Reads one character at a time, splits lines on '\n' and strips a trailing '\r'. Only stdout
    /// lines go to Receive, and stderr text is kept in _diagnostic, limited to its last 8192
    /// characters.
    /// </summary>
    private async Task DrainAsync(StreamReader reader, bool replies) {
        try {
            var buffer = new char[1]; var line = new StringBuilder(); var discarded = false; long total = 0;
            int read;
            while ((read = await reader.ReadAsync(buffer.AsMemory(), _stop.Token).ConfigureAwait(false)) > 0) {
                if ((total += read) > MaxOutputChars) throw new InvalidDataException("Excessive worker output.");
                for (var i = 0; i < read; i++) {
                    var c = buffer[i];
                    if (c == '\n') {
                        if (replies && !discarded) Receive(line.ToString().TrimEnd('\r'));
                        line.Clear(); discarded = false;
                    } else if (!discarded && line.Length >= MaxLineChars) { line.Clear(); discarded = true; } else if (!discarded) line.Append(c);
                }
                if (!replies) lock (_gate) { _diagnostic.Append(buffer, 0, read); if (_diagnostic.Length > 8192) _diagnostic.Remove(0, _diagnostic.Length - 8192); }
            }
            // Stdout ending before the close acknowledgement, and not during teardown, fails the
            // session with the stderr tail attached.
            if (replies) lock (_gate) if (!_closedAck && !_stop.IsCancellationRequested) Fail(new FxWorkerException(_stage, "Worker pipe closed before completion. " + _diagnostic));
        } catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception e) { if (!_stop.IsCancellationRequested) Fail(new FxWorkerException(_stage, e.Message, e)); }
    }

    /// <summary>
    /// Polls every 50 ms: the working set is checked when its limit is positive, and the lease
    /// expires when no call is pending, the session is not live, and inactivity exceeds
    /// IdleTimeout.
    /// </summary>
    private async Task WatchAsync() {
        try {
            while (!_process.HasExited && !_stop.IsCancellationRequested) {
                _process.Refresh();
                if (_limits.MaxWorkingSetBytes > 0 && _process.WorkingSet64 > _limits.MaxWorkingSetBytes) Fail(new FxWorkerException(_stage, "Worker memory limit exceeded."));
                lock (_gate) if (_pending is null && !_live && Stopwatch.GetElapsedTime(_activity) > _limits.IdleTimeout) Fail(new FxWorkerException("idle", "Idle lease expired."));
                await Task.Delay(50, _stop.Token).ConfigureAwait(false);
            }
            // After an exit not caused by teardown, waits up to one second for the stdout reader
            // so a final close reply can be seen, then fails unless close was acknowledged and the
            // exit code is 0.
            if (!_stop.IsCancellationRequested) {
                try {
                    await _stdout.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                } catch (TimeoutException) {
                }
                lock (_gate) if (!_closedAck || _process.ExitCode != 0) Fail(new FxWorkerException(_stage, $"Worker exited {_process.ExitCode}."));
            }
        } catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception e) { if (!_stop.IsCancellationRequested) Fail(new FxWorkerException(_stage, e.Message, e)); }
    }

    /// <summary>
    /// Runs once because of _cleaned. Cancelling _stop first makes the loops ignore errors caused
    /// by the kill; then it waits for the exit and all three background tasks, disposes the process
    /// and deletes the work directory with everything in it.
    /// </summary>
    internal async Task AbortAsync() {
        if (_cleaned) return;
        _cleaned = true; _stop.Cancel();
        if (_started) {
            try { if (!_process.HasExited) _process.Kill(true); } catch (InvalidOperationException) { }
            await _process.WaitForExitAsync().ConfigureAwait(false);
            await Task.WhenAll([_stdout, _stderr, _watch]).ConfigureAwait(false);
        }
        _process.Dispose();
        if (Directory.Exists(_work)) Directory.Delete(_work, true);
    }

    /// <summary>
    /// Closes gracefully when no failure is recorded, otherwise aborts; a failing close still
    /// aborts in its finally.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (_cleaned) return;
        if (_failure is null) await CloseAsync().ConfigureAwait(false);
        else await AbortAsync().ConfigureAwait(false);
    }
}
