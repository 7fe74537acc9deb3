/*
 * Runs the keyboard's side of the app over SysEx through an IKeyStepPorts: Detect finds the
 * keyboard's input and output ports by name, Receive hands parsed replies back, and the async read
 * and write methods run the exchanges. Each exchange holds a one-slot semaphore, so only one runs
 * at a time, and Busy and BusyChanged follow it. A request that expects an answer registers a
 * waiter under a 7-bit sequence number; Receive completes it, and Detect fails every waiter when
 * the connection changes. Cached settings and patterns sit behind a lock and are handed out as
 * copies, and Changed fires after each update.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using AlsaFen.Engine;

namespace AlsaFen.Core.KeyStep
{
    /// <summary>
    /// The keyboard as an app: detection, settings and patterns, all over SysEx.
    /// </summary>
    public sealed class KeyStepService
    {
        /// <summary>
        /// Not readonly because UsePorts replaces it.
        /// </summary>
        private IKeyStepPorts _ports;

        /// <summary>Swaps the ports; the next Detect finds the keyboard again.</summary>
        internal void UsePorts(IKeyStepPorts ports)
        {
            // With both ids null, the next Detect reports a change even when the new ports expose
            // the same ids.
            _ports = ports; InputId = OutputId = null;
        }

        /// <summary>Whether a MIDI port name belongs to the keyboard.</summary>
        public static bool IsKeyStepPort(string name) => PortName.IsMatch(name);

        /// <summary>
        /// UploadFirstPause comes before the second upload block, after the last block and after a
        /// save; UploadChunkPause comes between the other blocks and between single writes;
        /// SelectPause follows every pattern selection.
        /// </summary>
        public TimeSpan UploadFirstPause { get; set; } = TimeSpan.FromMilliseconds(100);
        public TimeSpan UploadChunkPause { get; set; } = TimeSpan.FromMilliseconds(4);
        public TimeSpan SelectPause { get; set; } = TimeSpan.FromMilliseconds(60);

        public bool Enabled { get; set; } = true;

        public bool Connected => InputId != null && OutputId != null;
        public string? Port { get; private set; }
        public string Status { get; private set; } = "Not connected";

        public string? InputId { get; private set; }
        public string? OutputId { get; private set; }
        /// <summary>
        /// True while an exchange holds the semaphore, whose count is then zero.
        /// </summary>
        public bool Busy => _exchange.CurrentCount == 0;

        public event EventHandler? Changed;
        public event EventHandler<bool>? BusyChanged;

        public KeyStepService(IKeyStepPorts ports) => _ports = ports;

        /// <summary>Re-scans the ports; true when the connection changed.</summary>
        public bool Detect()
        {
            // When disabled, the connection is dropped, and the result is true only if it was
            // connected before.
            if (!Enabled)
            {
                var was = Connected;
                InputId = OutputId = null; Port = null;
                Status = "Disabled";
                return was;
            }
            string? input = null, output = null, name = null;
            try
            {
                // The input must be connected as well as match by name, while the output only has
                // to match; the first match wins in each list.
                var i = _ports.Inputs().FirstOrDefault(i => i.Connected && IsKeyStepPort(i.Name));
                var o = _ports.Outputs().FirstOrDefault(o => IsKeyStepPort(o.Name));
                // The reported port name prefers the input's name.
                input = i?.Id; output = o?.Id; name = i?.Name ?? o?.Name;
            }
            catch (EngineException e) { Status = e.Message; }

            // If the port lookup threw, both ids are null here, so a connected keyboard counts as
            // lost and the error in Status is replaced by "Not connected".
            var changed = input != InputId || output != OutputId;
            InputId = input; OutputId = output; Port = name;
            if (changed)
            {
                Status = Connected ? name + " connected" : "Not connected";
                // Requests still waiting fail at once with KeyStepException instead of running
                // into their timeout.
                foreach (var w in _pending.Values) w.TrySetException(new KeyStepException("KeyStep disconnected."));
                _pending.Clear();
                Raise();
            }
            return changed;
        }

        /// <summary>From the engine's SysEx callback.</summary>
        public void Receive(ReadOnlySpan<byte> sysex)
        {
            // Unparsable messages and non-reply messages with no items are dropped.
            if (!KeyStepCodec.TryParse(sysex, out var r, out _) || (!r.IsReply && r.Items.Count == 0)) return;
            // The waiter is found by sequence number; a reply whose number is no longer pending,
            // for example after a timeout, is ignored.
            if (_pending.TryRemove(r.Seq, out var w)) w.TrySetResult(r);
        }

        // ---- conversations with the device ---------------------------------

        private readonly ConcurrentDictionary<int, TaskCompletionSource<KeyStepReply>> _pending = new();
        /// <summary>
        /// One slot, so reads and writes never interleave their SysEx traffic.
        /// </summary>
        private readonly SemaphoreSlim _exchange = new(1, 1);
        /// <summary>
        /// Guards _settings and _patterns, which callers reach from any thread.
        /// </summary>
        private readonly object _stateLock = new();
        private readonly Dictionary<int, int> _settings = [];
        /// <summary>
        /// A slot stays null until it is read from the device or set.
        /// </summary>
        private readonly KeyStepPattern?[] _patterns = new KeyStepPattern?[PatternCount];
        /// <summary>
        /// Incremented atomically and masked to 0..127 before use.
        /// </summary>
        private int _seq;

        /// <summary>
        /// Applies to each attempt, so an unanswered Call gives up after about three of these.
        /// </summary>
        public static readonly TimeSpan ReplyTimeout = TimeSpan.FromMilliseconds(600);
        public const int PatternCount = 64;
        /// <summary>
        /// Not anchored, so the name may appear anywhere in the port name, in any case and with any
        /// spacing, for example "KeyStep 37 mk2".
        /// </summary>
        private static readonly Regex PortName = new(@"keystep\s*37\s*mk\s*ii|keystep\s*37\s*mk\s*2|keystep\s*mk\s*2", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// A snapshot; later reads or writes do not change the returned dictionary.
        /// </summary>
        public IReadOnlyDictionary<int, int> Settings { get { lock (_stateLock) return new Dictionary<int, int>(_settings); } }

        public KeyStepPattern? Pattern(int index)
        {
            CheckPattern(index);
            // Returns a clone, so callers cannot change the cached pattern.
            lock (_stateLock) return _patterns[index]?.Clone();
        }

        public void SetPattern(int index, KeyStepPattern pattern)
        {
            CheckPattern(index);
            // Only changes the cache; nothing is sent to the device.
            lock (_stateLock) _patterns[index] = pattern.Clone();
            Raise();
        }

        /// <summary>Every global setting, one round trip each.</summary>
        public async Task<IReadOnlyDictionary<int, int>> ReadSettingsAsync(IProgress<double>? progress = null, CancellationToken cancel = default)
        {
            // Entered before the try, so a cancellation while waiting for the slot skips Leave and
            // never releases a slot it did not take.
            await Enter(cancel);
            try
            {
                var result = new Dictionary<int, int>();
                var all = KeyStepParameters.Global;
                for (var i = 0; i < all.Count; i++)
                {
                    // Item 1 of the reply holds the raw value, which FromWire converts.
                    var r = await Call(KeyStepCommand.ReadSetting, [all[i].Id], cancel);
                    result[all[i].Id] = all[i].FromWire(r.Integer(1));
                    progress?.Report((i + 1.0) / all.Count);
                }
                // The cache is updated only after every read succeeded; a failure part way leaves
                // it untouched.
                lock (_stateLock) foreach (var (id, v) in result) _settings[id] = v;
                Status = "Settings read";
                Raise();
                return result;
            }
            finally { Leave(); }
        }

        public async Task WriteSettingsAsync(IReadOnlyDictionary<int, int> values, CancellationToken cancel = default)
        {
            // Every id and value is checked before the slot is taken, so an unknown id or a value
            // outside 0..Count-1 throws before anything is sent.
            var writes = values.Select(v => (p: KeyStepParameters.Global.FirstOrDefault(p => p.Id == v.Key) ?? throw new ArgumentException($"Unknown KeyStep setting {v.Key}."), v: v.Value)).ToList();
            foreach (var (p, v) in writes)
                if (v < 0 || v >= p.Count) throw new ArgumentException($"{p.Name}: value must be 0..{p.Count - 1}.");

            await Enter(cancel);
            try
            {
                foreach (var (p, v) in writes)
                {
                    // Posted without waiting for a reply, so a write the device ignores goes
                    // unnoticed.
                    Post(KeyStepCommand.WriteSetting, [p.Id, p.ToWire(v)]);
                    await Task.Delay(UploadChunkPause, cancel);
                }
                // The commit follows all writes.
                Post(KeyStepCommand.CommitSettings, []);
                lock (_stateLock) foreach (var (p, v) in writes) _settings[p.Id] = v;
                // For example a single write reads "Name: formatted value", three writes read "3
                // settings sent".
                Status = writes.Count == 1 ? writes[0].p.Name + ": " + writes[0].p.Format(writes[0].v) : $"{writes.Count} settings sent";
                Raise();
            }
            finally { Leave(); }
        }

        public async Task<KeyStepPattern> ReadPatternAsync(int index, IProgress<double>? progress = null, CancellationToken cancel = default)
        {
            CheckPattern(index);
            await Enter(cancel);
            try
            {
                var p = await ReadPatternLocked(index, progress, cancel);
                lock (_stateLock) _patterns[index] = p.Clone();
                Status = "Pattern " + KeyStepFiles.Slot(index) + " read";
                Raise();
                return p;
            }
            finally { Leave(); }
        }

        public async Task WritePatternAsync(int index, KeyStepPattern pattern, IProgress<double>? progress = null, CancellationToken cancel = default)
        {
            CheckPattern(index);
            await Enter(cancel);
            try
            {
                // Sent as 128 blocks of 32 bytes, 4096 bytes in all.
                var blob = pattern.ToBlob();
                Post(KeyStepCommand.BeginPatternUpload, [index]);
                for (var c = 0; c < 128; c++)
                {
                    // 3 ms before block 0, UploadFirstPause before block 1, and UploadChunkPause
                    // before each later block.
                    await Task.Delay(c == 0 ? TimeSpan.FromMilliseconds(3) : c == 1 ? UploadFirstPause : UploadChunkPause, cancel);
                    Post(KeyStepCommand.UploadPatternChunk, [blob.AsSpan(c * 32, 32).ToArray()]);
                    // Progress runs over 160 units, 128 for blocks and the rest for parameters;
                    // after block 64 it reports 65/160, about 0.41.
                    progress?.Report((c + 1.0) / 160);
                }
                await Task.Delay(UploadFirstPause, cancel);

                // SelectPattern only acts on a change, and the parameter writes below land on the
                // record it names. Bounce through the next slot first.
                await Select((index + 1) % PatternCount, cancel);
                // Selecting a different slot first makes the second selection a real change.
                await Select(index, cancel);

                // Only parameters the pattern has values for are written, in the order of
                // KeyStepParameters.Pattern.
                var settings = KeyStepParameters.Pattern.Where(p => pattern.Settings.ContainsKey(p.Id)).ToList();
                for (var c = 0; c < settings.Count; c++)
                {
                    Post(KeyStepCommand.WritePatternParam, [settings[c].Id, settings[c].ToWire(pattern.Settings[settings[c].Id])]);
                    await Task.Delay(UploadChunkPause, cancel);
                    // Maps the parameter writes onto units 128 to 159; the final report of 1
                    // follows the save.
                    progress?.Report((128.0 + 31.0 * (c + 1) / settings.Count) / 160);
                }

                // The save follows the parameter writes so the selected record is stored with
                // them.
                Post(KeyStepCommand.SavePattern, [index]);
                await Task.Delay(UploadFirstPause, cancel);
                progress?.Report(1);
                // The cache is updated only once every step has succeeded.
                lock (_stateLock) _patterns[index] = pattern.Clone();
                Status = "Pattern " + KeyStepFiles.Slot(index) + " sent";
                Raise();
            }
            finally { Leave(); }
        }

        /// <summary>
        /// Expects the caller to hold the exchange slot.
        /// </summary>
        private async Task<KeyStepPattern> ReadPatternLocked(int index, IProgress<double>? progress, CancellationToken cancel)
        {
            var chunks = await Stream(index, progress, cancel);
            // Streaming another record first restarts the device's stream, and the second try must
            // then deliver all 128 blocks or the read fails.
            if (chunks.Count != 128)
            {
                // A short read: stream the neighbour, then ask for this pattern again.
                await Stream((index + 1) % PatternCount, null, cancel);
                chunks = await Stream(index, progress, cancel);
            }
            if (chunks.Count != 128) throw new KeyStepException($"Pattern {KeyStepFiles.Slot(index)}: the device sent {chunks.Count} of 128 blocks.");
            // The 128 blocks are joined in order into one 4096-byte blob.
            var blob = chunks.SelectMany(c => c).ToArray();
            var pattern = KeyStepPattern.FromBlob(blob);

            // The same bounce as in writing, so the parameter reads below come from this slot's
            // record.
            await Select((index + 1) % PatternCount, cancel);
            await Select(index, cancel);
            var settings = KeyStepParameters.Pattern;
            for (var i = 0; i < settings.Count; i++)
            {
                var r = await Call(KeyStepCommand.ReadPatternParam, [settings[i].Id], cancel);
                pattern.Settings[settings[i].Id] = settings[i].FromWire(r.Integer(1));
                // Fills units 128 to 160 of the 160-unit progress scale.
                progress?.Report((128.0 + 32.0 * (i + 1) / settings.Count) / 160);
            }
            return pattern;
        }

        /// <summary>Chunk by chunk until the device answers with an empty block.</summary>
        private async Task<List<byte[]>> Stream(int index, IProgress<double>? progress, CancellationToken cancel)
        {
            var chunks = new List<byte[]>();
            // A full read takes 129 requests, 128 blocks and the empty end block; 140 caps a
            // stream that never ends.
            for (var chunk = 0; chunk < 140; chunk++)
            {
                // Bytes(0) is null when the reply holds no byte block.
                var bytes = (await Call(KeyStepCommand.ReadPatternChunk, [index], cancel)).Bytes(0)
                    ?? throw new KeyStepException("Unexpected reply to a pattern read.");
                // An empty block ends the stream, possibly before 128 blocks; the caller checks
                // the count.
                if (bytes.Length == 0) return chunks;
                if (bytes.Length != 32) throw new KeyStepException($"Pattern block of {bytes.Length} bytes.");
                chunks.Add(bytes);
                progress?.Report(chunks.Count / 160.0);
            }
            throw new KeyStepException("The pattern stream did not end.");
        }

        /// <summary>
        /// Posted rather than called, so any answer to a selection finds no waiter and is dropped;
        /// the pause gives the device time to switch.
        /// </summary>
        private async Task Select(int index, CancellationToken cancel)
        {
            Post(KeyStepCommand.SelectPattern, [index]);
            await Task.Delay(SelectPause, cancel);
        }

        /// <summary>One request, one reply. A request without an answer is repeated, up to three
        /// attempts in all.</summary>
        private async Task<KeyStepReply> Call(KeyStepCommand command, object[] items, CancellationToken cancel)
        {
            // Attempts 0, 1 and 2; the third failure throws.
            for (var attempt = 0; ; attempt++)
            {
                // Each attempt uses a fresh number, so a late answer to an earlier attempt finds
                // no waiter.
                var (seq, waiter) = Prepare();
                Send(KeyStepCodec.Request(seq, command, items), seq);
                // A cancelled token ends the delay task, not the waiter, so control falls through
                // to the cancellation check.
                if (await Task.WhenAny(waiter.Task, Task.Delay(ReplyTimeout, cancel)) == waiter.Task) return await waiter.Task;
                // Unregisters the number so a later request can use it.
                _pending.TryRemove(seq, out _);
                // Cancellation surfaces as OperationCanceledException instead of a retry.
                cancel.ThrowIfCancellationRequested();
                // The message tells a silent device from a lost connection.
                if (attempt == 2) throw new KeyStepException(Connected ? "KeyStep does not answer." : "KeyStep is not connected.");
            }
        }

        /// <summary>A write nobody has to hear back about. The sequence number is still spent.</summary>
        private void Post(KeyStepCommand command, object[] items)
        {
            // Not registered in _pending, so Receive drops any answer to this number.
            var seq = Interlocked.Increment(ref _seq) & 0x7F;
            Send(KeyStepCodec.Request(seq, command, items), null);
        }

        private (int seq, TaskCompletionSource<KeyStepReply> waiter) Prepare()
        {
            // Never reuse a number still being waited on.
            for (var i = 0; i < 128; i++)
            {
                // Up to 128 tries cover all 7-bit numbers; for example _seq 127 gives 128 & 0x7F =
                // 0.
                var seq = Interlocked.Increment(ref _seq) & 0x7F;
                // Continuations run asynchronously, so completing the waiter inside the engine's
                // callback does not run the awaiting code there.
                var w = new TaskCompletionSource<KeyStepReply>(TaskCreationOptions.RunContinuationsAsynchronously);
                if (_pending.TryAdd(seq, w)) return (seq, w);
            }
            throw new KeyStepException("Too many KeyStep requests in flight.");
        }

        private void Send(byte[] sysex, int? seq)
        {
            // Read once, so a concurrent Detect cannot clear it between check and use.
            var output = OutputId;
            // A failed send unregisters its waiter so the number does not stay taken.
            if (output == null) { if (seq != null) _pending.TryRemove(seq.Value, out _); throw new KeyStepException("KeyStep is not connected."); }
            // Engine errors become KeyStepException with the engine's message, after the waiter is
            // unregistered.
            try { _ports.SendSysEx(output, sysex); }
            catch (EngineException e) { if (seq != null) _pending.TryRemove(seq.Value, out _); throw new KeyStepException("KeyStep: " + e.Message); }
        }

        /// <summary>
        /// BusyChanged(true) fires only after the slot is acquired.
        /// </summary>
        private async Task Enter(CancellationToken cancel)
        {
            await _exchange.WaitAsync(cancel);
            BusyChanged?.Invoke(this, true);
        }
        /// <summary>
        /// BusyChanged(false) fires before the slot is released, so it precedes any next true.
        /// </summary>
        private void Leave() { BusyChanged?.Invoke(this, false); _exchange.Release(); }
        /// <summary>
        /// Handlers run on the caller's thread, which may be the one running an exchange.
        /// </summary>
        private void Raise() => Changed?.Invoke(this, EventArgs.Empty);

        private static void CheckPattern(int index)
        {
            // Slots are numbered 0..63; anything else throws before the slot is taken.
            if (index is < 0 or >= PatternCount) throw new ArgumentOutOfRangeException(nameof(index), "Pattern must be 0..63 (bank 1–4, pattern 1–16).");
        }
    }
}
