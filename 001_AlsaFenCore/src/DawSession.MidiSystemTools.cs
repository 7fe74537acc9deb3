/*
 * Three groups of session operations live here. The first converts MIDI-mapped values to and from
 * control positions, prunes mappings whose device is gone, and tells the engine which MIDI keys
 * are mapped. The second routes MIDI System/SysEx input to devices and to an optional script
 * listener, either through a background pump thread with a bounded backlog or through per-frame
 * polling. The third is a set of note tools that check their arguments, call the generators and
 * commit through UpdateNotes or ReplaceToolNotes. The System path shares _midiSystemRevision, the
 * backlog, its counter and the dropped counter, and bumping the revision stops any delivery loop
 * already running.
 */
using System.Diagnostics;
using AlsaFen.Core.Generators;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
namespace AlsaFen.Core;
/// <summary>The session: project + engine + transport + the operations everything funnels through.</summary>
public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Volume and Send values pass through the decibel fader curve. Device parameters are looked up
    /// by device id and parameter id and scaled with ParamScale. Any other kind, or a parameter
    /// that is not found, is returned unchanged.
    /// </summary>
    private double Position(MidiMapping mapping, double value)
    {
        if (mapping.Target.Param is { Kind: AutomationKind.Volume or AutomationKind.Send }) return Decibels.ToFaderPosition(value);
        if (mapping.Target.Param is { Kind: AutomationKind.DeviceParam } param && DeviceParameters(mapping.TrackId, param.Id).FirstOrDefault(p => p.Id == param.Param) is { } info) return ParamScale.ToPosition(info, value);
        return value;
    }
    /// <summary>
    /// The inverse of Position, using the same three cases, so a value converted to a position and
    /// back goes through the same curve.
    /// </summary>
    private double FromPosition(MidiMapping mapping, double position)
    {
        if (mapping.Target.Param is { Kind: AutomationKind.Volume or AutomationKind.Send }) return Decibels.FromFaderPosition(position);
        if (mapping.Target.Param is { Kind: AutomationKind.DeviceParam } param && DeviceParameters(mapping.TrackId, param.Id).FirstOrDefault(p => p.Id == param.Param) is { } info) return ParamScale.FromPosition(info, position);
        return position;
    }
    /// <summary>
    /// Tempo targets ignore the stored range and always use 60..180. Every other target uses its
    /// range's own bounds.
    /// </summary>
    private static (double Min, double Max) DefaultMidiRange(MidiMapTarget target, MidiMapRange range) =>
        target.Kind is MidiMapKind.Tempo ? (60, 180) : (range.Min, range.Max);
    /// <summary>
    /// NaN or infinity throws. Math.Round uses round-half-to-even, so on a stepped 0..10 range 12.7
    /// becomes 10, 3.5 becomes 4 and 2.5 becomes 2.
    /// </summary>
    private static double ClampMappingValue(double value, MidiMapRange range)
    {
        if (!double.IsFinite(value)) throw new ArgumentException("Range must be finite numbers.");
        value = Math.Clamp(value, range.Min, range.Max); if (range.Stepped) value = Math.Round(value);
        return value;
    }
    /// <summary>
    /// Runs only when the track list reference or the Master differs between the two projects. When
    /// nothing is removed it returns the same project, which keeps the reference check in
    /// SyncMidiMappings cheap.
    /// </summary>
    private static Project PruneMidiMappings(Project before, Project next)
    {
        // Single-pass compare/remove with ReferenceEquals fast paths.
        if (next.MidiMappings.Count is 0 || (ReferenceEquals(next.Tracks, before.Tracks) && next.Master == before.Master)) return next;
        var prunedList = next.MidiMappings.RemoveAll(mapping =>
        {
            var target = mapping.Target;
            // A mapping on a device parameter goes when its device (on its track, or the Master for
            // track 0) is gone; the instrument (device 0) and every other kind of target stay.
            return target.Param is { Kind: AutomationKind.DeviceParam } param && param.Id != 0
                && (mapping.TrackId == 0
                    ? next.Master.FindDevice(param.Id) is null
                    : next.Tracks.FirstOrDefault(t => t.Id == mapping.TrackId)?.FindDevice(param.Id) is null);
        });
        // Reuses next when the count is unchanged, so an edit that removes nothing does not
        // produce a new mapping list.
        return prunedList.Count == next.MidiMappings.Count ? next : next with { MidiMappings = prunedList };
    }
    /// <summary>
    /// Resends the mapped keys only when the mapping list reference or the KeyStep knob sources
    /// have changed. The engine gets the distinct union of both key sets.
    /// </summary>
    private void SyncMidiMappings()
    {
        var keyStepKnobs = KeyStepKnobSources();
        if (ReferenceEquals(_syncedMappings, Project.MidiMappings) && keyStepKnobs.SequenceEqual(_syncedKeyStepKnobs)) return;
        _syncedMappings = Project.MidiMappings;
        _syncedKeyStepKnobs = keyStepKnobs;
        _engine.SetMappedMidi(Project.MidiMappings.Select(m => m.Source.Key).Concat(keyStepKnobs.Select(k => k.Key)).Distinct().ToList());
        // Forgets the last touched control if its mapping no longer exists.
        if (_lastMidiControl is { Mapping: var lastMapping } && !Project.MidiMappings.Contains(lastMapping)) _lastMidiControl = null;
    }
    internal void SetScriptMidiSystemListener(Action<MidiSystemMessage>? listener)
    {
        // True only when a listener is attached where there was none, or removed. Swapping one
        // listener for another leaves the capture, the revision and the backlog untouched.
        var enable = _scriptMidiSystemListener is null != listener is null;
        _scriptMidiSystemListener = listener;
        if (enable)
        {
            UpdateSystemCapture();
            // Bumping the revision makes any running delivery loop stop before the next message.
            _midiSystemRevision++;
            ClearScriptSystemBacklog();
        }
    }
    /// <summary>Discard still-queued compact packets; used when a listener handoff must not deliver stale device messages.</summary>
    public void ClearMidiSystemInput()
    {
        // Same revision bump and backlog clear as a listener change, so no queued message reaches
        // whoever listens next.
        _engine.ClearMidiSystemInput();
        _midiSystemRevision++;
        ClearScriptSystemBacklog();
    }
    internal void SetDeviceSystemInput(bool active)
    {
        // Repeating the same state does nothing, which avoids redundant engine capture calls.
        if (_deviceSystemInput == active) return;
        _deviceSystemInput = active;
        UpdateSystemCapture();
    }
    private void UpdateSystemCapture()
    {
        // Capture stays on while either a script or a device needs System input. An engine failure
        // becomes a warning instead of an exception.
        var capture = _scriptMidiSystemListener is not null || _deviceSystemInput;
        try { _engine.SetMidiSystemCapture(capture); }
        catch (EngineException e) { Warning?.Invoke(this, $"MIDI System input: {e.Message}"); }
        // The pump exists only while devices use System/SysEx input.
        if (!_deviceSystemInput) StopSystemPump();
    }
    /// <summary>Thread-safe pump lifecycle.</summary>
    internal void SetSystemPump(bool run)
    {
        lock (_systemPumpLock)
        {
            // A pump starts only when requested, with device input active, no pump already
            // running, and the session not disposed. A request to run that fails these checks does
            // nothing. The thread is a background thread, so it does not keep the process alive.
            if (run && _deviceSystemInput && _systemPump is null && !IsDisposed)
            {
                _systemPumpRun = true;
                _systemPump = new(SystemPumpLoop) { IsBackground = true, Name = "MIDI System input" };
                _systemPump.Start();
            }
            else if (!run) StopSystemPump();
        }
    }
    /// <summary>
    /// Clears the run flag and waits up to one second for the loop to notice. It does not wait when
    /// called from the pump thread itself, because joining the current thread would never return.
    /// </summary>
    private void StopSystemPump()
    {
        lock (_systemPumpLock)
        {
            var pump = _systemPump;
            if (pump is null) return;
            _systemPumpRun = false;
            if (!ReferenceEquals(Thread.CurrentThread, pump)) pump.Join(TimeSpan.FromSeconds(1));
            _systemPump = null;
        }
    }
    /// <summary>Scripts only need recent System messages; old backlog must not delay a button press's first song-position message.</summary>
    private void ClearScriptSystemBacklog()
    {
        // Empties the queue first and then zeroes the counter that the pump uses to bound it.
        while (_scriptSystemBacklog.TryDequeue(out _)) { }
        Interlocked.Exchange(ref _scriptSystemBacklogCount, 0);
    }
    /// <summary>Capture frequent clock/bulk SysEx without the per-frame poll throttle; batches are bounded.</summary>
    private void SystemPumpLoop()
    {
        // Each pass collects the engine's overflow count, reads up to 128 messages, gives each one
        // to the devices, and queues it for the script while the backlog holds fewer than 128. The
        // listed exception types end the pass instead of killing the thread.
        while (_systemPumpRun && !IsDisposed)
        {
            int messages = 0;
            try
            {
                var overflow = _engine.TakeMidiSystemOverflow();
                // The engine count is capped at int.MaxValue before it is added to the int
                // counter.
                if (overflow > 0) _systemPumpDropped += (int)Math.Min(overflow, int.MaxValue);
                foreach (var message in _engine.ReadMidiSystemInput(128))
                {
                    messages++;
                    DispatchDeviceSystemInput(message);
                    // Keep a bounded backlog for scripts; when it is full, count the message as dropped.
                    if (_scriptMidiSystemListener is not null)
                    {
                        // Increment-before-check keeps the counter bounded.
                        if (Interlocked.Increment(ref _scriptSystemBacklogCount) > 128) { Interlocked.Decrement(ref _scriptSystemBacklogCount); _systemPumpDropped++; }
                        else _scriptSystemBacklog.Enqueue(message);
                    }
                }
            }
            catch (Exception e) when (e is EngineException or ObjectDisposedException or InvalidOperationException) { }
            // Sleeps 2 ms only when a pass read nothing, so a busy stream is drained without a
            // pause.
            if (messages == 0) Thread.Sleep(2);
        }
    }
    /// <summary>Drain System/SysEx input. While the pump is running this only serves the script backlog; otherwise it reads the engine queue directly, bounded per call.</summary>
    private void PollMidiSystemInput()
    {
        // Delivers the pump's backlog while the pump runs, and also afterwards when leftover
        // messages or drops remain. Once the pump is gone, execution continues to the direct read
        // below.
        if (_systemPump is not null || !_scriptSystemBacklog.IsEmpty || _systemPumpDropped > 0)
        {
            PollScriptSystemBacklog();
            if (_systemPump is not null) return; // pump owns the fast, frame-independent drain
        }

        // With neither a script nor a device consuming input, the engine queue is not touched.
        if (_scriptMidiSystemListener is null && !_deviceSystemInput) return;
        // Any engine overflow skips reading for this poll. The warning appears only when a script
        // is attached.
        var dropped = _engine.TakeMidiSystemOverflow();
        if (dropped > 0)
        {
            if (_scriptMidiSystemListener is not null) Warning?.Invoke(this, $"MIDI System/SysEx input discarded ({dropped} messages); pending System input cleared.");
            return;
        }

        // With no script, up to four batches of 128 (512 messages) are read. The loop stops early
        // when a batch comes back short, meaning the queue is empty.
        if (_scriptMidiSystemListener is null)
        {
            // Device commands drain in bounded batches.
            for (var pass = 0; pass < 4; pass++)
            {
                var messages = _engine.ReadMidiSystemInput(128);
                foreach (var message in messages) DispatchDeviceSystemInput(message);
                if (messages.Count < 128) break;
            }
            return;
        }

        // Snapshots the project generation, the revision and the start time. The loop below stops
        // if the project is replaced, the input is cleared, or the listener changes or is removed,
        // possibly by the callback itself. It reads one message at a time, so messages it does not
        // reach stay in the engine for the next poll.
        var generation = ProjectGeneration; var revision = _midiSystemRevision; var started = Stopwatch.GetTimestamp();
        // Scripts get one message per callback, up to 32 per poll, serially on this thread.
        for (var pass = 0; pass < 32; pass++)
        {
            if (generation != ProjectGeneration || revision != _midiSystemRevision || _scriptMidiSystemListener is null) break;
            var messages = _engine.ReadMidiSystemInput(1);
            if (messages.Count == 0) break;
            // Devices see each message before the script callback runs.
            DispatchDeviceSystemInput(messages[0]);
            _scriptMidiSystemListener(messages[0]);
            // Caps the work at 32 messages or 16 ms per poll.
            if (Stopwatch.GetElapsedTime(started).TotalMilliseconds >= 16) break;
        }
    }
    private void PollScriptSystemBacklog()
    {
        // The exchange reads the dropped count and resets it to zero in one step. If anything was
        // dropped, the whole backlog is discarded and nothing is delivered this call.
        var dropped = Interlocked.Exchange(ref _systemPumpDropped, 0);
        if (dropped > 0)
        {
            // Pending stale System is worth less than one that arrives "now"; the counter itself must not grow while no script exists.
            ClearScriptSystemBacklog();
            if (_scriptMidiSystemListener is not null) Warning?.Invoke(this, $"MIDI System/SysEx input discarded ({dropped} messages); pending System input cleared.");
            return;
        }
        if (_scriptMidiSystemListener is null)
        {
            // A script that went away while its messages were still in flight must not leave messages waiting.
            ClearScriptSystemBacklog();
            return;
        }
        var generation = ProjectGeneration; var revision = _midiSystemRevision; var started = Stopwatch.GetTimestamp();
        for (var pass = 0; pass < 32; pass++)
        {
            // Uses the same generation, revision and listener guards as direct polling. The
            // counter is decremented for each dequeued message, so the pump can queue again.
            if (generation != ProjectGeneration || revision != _midiSystemRevision || _scriptMidiSystemListener is null || !_scriptSystemBacklog.TryDequeue(out var message)) break;
            Interlocked.Decrement(ref _scriptSystemBacklogCount);
            _scriptMidiSystemListener(message);
            if (Stopwatch.GetElapsedTime(started).TotalMilliseconds >= 16) break;
        }
    }
    /// <summary>
    /// An empty result throws, so no tool runs without notes.
    /// </summary>
    private List<NoteModel> ToolNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds)
    { var notes = SelectNotes(trackId, clipId, noteIds); if (notes.Count == 0) throw new ArgumentException("Select notes first (or use a clip with notes)."); return notes; }
    /// <summary>
    /// Accepts 0..max beats, where max is 64 unless a caller passes a smaller one.
    /// </summary>
    private static void ValidateToolBeats(double value, string name, double max = 64) { if (!double.IsFinite(value) || value is < 0 || value > max) throw new ArgumentException($"{name} must be 0..{max} beats."); }
    /// <summary>
    /// The strum step is limited to 0..4 beats. Notes are rewritten in place, keeping their ids.
    /// </summary>
    public void StrumNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, double step, StrumDirection direction, double curve = 0, bool keepEnds = true) { ValidateToolBeats(step, "Strum time", 4); UpdateNotes(trackId, clipId, MidiTools.Strum(ToolNotes(trackId, clipId, noteIds), step, direction, curve, keepEnds), "Strum Notes"); }
    /// <summary>
    /// Timing is 0..1 beat, the velocity spread is 0..127 and the length amount is 0..1. Notes keep
    /// their ids.
    /// </summary>
    public void HumanizeNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, double timing, int velocity, double length, int seed)
    { ValidateToolBeats(timing, "Timing", 1); if (velocity is < 0 or > 127 || !double.IsFinite(length) || length is < 0 or > 1) throw new ArgumentException("Velocity 0..127; length 0..1."); UpdateNotes(trackId, clipId, MidiTools.Humanize(ToolNotes(trackId, clipId, noteIds), timing, velocity, length, seed), "Humanize Notes"); }
    /// <summary>
    /// Every added note is validated before the clip changes, so a bad note aborts the whole edit.
    /// Inside the update, the listed ids are removed, and the added notes get consecutive ids
    /// starting at the reserved first id, in the order of added. The notes are then sorted by start
    /// and then pitch, and NextNoteId moves past the reserved block. The returned ids follow that
    /// same order; three added notes get first, first+1 and first+2.
    /// </summary>
    private IReadOnlyList<int> ReplaceToolNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> removeIds, IReadOnlyList<(int Pitch, double Start, double Duration, int Velocity)> added, string label)
    {
        // The number of added notes is capped at MaxChords.
        if (added.Count > MaxChords) throw new ArgumentException($"The tool would create more than 4096 notes.");
        foreach (var n in added) ValidateNote(n.Pitch, n.Start, n.Duration, n.Velocity, 1, 0);
        var remove = removeIds.ToHashSet(); var ids = new List<int>();
        UpdateMidiClip(trackId, clipId, clip => { var remaining = clip.Notes.Where(n => !remove.Contains(n.Id)).ToList(); var count = added.Count; var firstId = NoteIdReservation.Reserve(clip.NextNoteId, count); ids = [.. Enumerable.Range(0, count).Select(i => (int)(NoteIdReservation.First(firstId) + (ulong)i))]; remaining.AddRange(added.Select((n, i) => new NoteModel((int)(NoteIdReservation.First(firstId) + (ulong)i), n.Pitch, n.Start, n.Duration, n.Velocity))); return clip with { Notes = [.. remaining.OrderBy(n => n.Start).ThenBy(n => n.Pitch)], NextNoteId = NoteIdReservation.New(firstId + (ulong)count) }; }, label);
        return ids;
    }
    /// <summary>
    /// The rate must be 1/64..16 beats. The selected source notes are removed and replaced by the
    /// arpeggio.
    /// </summary>
    public IReadOnlyList<int> ArpeggiateNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, ArpStyle style, double rate, double gate, int octaves, int seed = 1)
    { if (!double.IsFinite(rate) || rate is < 0.015625 or > 16) throw new ArgumentException("Arpeggio rate must be 1/64..16 beats."); var source = ToolNotes(trackId, clipId, noteIds); return ReplaceToolNotes(trackId, clipId, [.. source.Select(n => n.Id)], MidiTools.Arpeggiate(source, style, rate, gate, octaves, seed), "Arpeggiate Notes"); }
    /// <summary>
    /// Stacked notes are added alongside the originals. An empty result returns no ids and records
    /// no edit.
    /// </summary>
    public IReadOnlyList<int> StackNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, StackKind kind) { var generated = MidiTools.Stack(ToolNotes(trackId, clipId, noteIds), kind, Project.RootNote, Project.Scale); return generated.Count is 0 ? [] : ReplaceToolNotes(trackId, clipId, [], generated, "Stack Notes"); }
    /// <summary>
    /// Start defaults to 0 and end to the clip length. Start must be at least 0, and the span must
    /// be between 1/128 and 4096 beats. For example, an 8-beat clip with no bounds gives (0, 8).
    /// </summary>
    private (double Start, double End) ToolRange(ulong trackId, ulong clipId, double? start, double? end)
    { var clip = RequireMidiClip(trackId, clipId); var from = start ?? 0; var to = end ?? clip.Length; if (!double.IsFinite(from) || !double.IsFinite(to) || from < 0 || to - from < 1.0 / 128 || to - from > 4096) throw new ArgumentException("The range must be a positive span inside the clip."); return (from, to); }
    /// <summary>
    /// Only notes at the chosen pitch whose start lies in [from, to) are replaced. The 1e-9
    /// tolerance keeps a note sitting at from inside the range and a note at to outside it.
    /// </summary>
    public IReadOnlyList<int> GenerateRhythm(ulong trackId, ulong clipId, double? start, double? end, int pitch, int steps, int pulses, int rotation = 0, double stepBeats = .25, double gate = .5, int velocity = 100, int accent = 120)
    { if (!NoteModel.IsValidPitch(pitch)) throw new ArgumentException("MIDI pitch must be 0..127."); if (steps is < 1 or > 64 || pulses is < 0 || pulses > steps) throw new ArgumentException("Use 1..64 steps and 0..steps pulses."); if (!double.IsFinite(stepBeats) || stepBeats is < 1.0 / 64 or > 4) throw new ArgumentException("Step must be 1/64..4 beats."); var (from, to) = ToolRange(trackId, clipId, start, end); var existing = RequireMidiClip(trackId, clipId).Notes.Where(n => n.Pitch == pitch && n.Start >= from - 1e-9 && n.Start < to - 1e-9).Select(n => n.Id).ToList(); return ReplaceToolNotes(trackId, clipId, existing, MidiTools.Rhythm(from, to, pitch, steps, pulses, rotation, stepBeats, gate, velocity, accent), "Generate Rhythm"); }
    public IReadOnlyList<int> GenerateMelodyRange(ulong trackId, ulong clipId, double? start, double? end, MelodyOptions options)
    {
        var (from, to) = ToolRange(trackId, clipId, start, end); var clip = RequireMidiClip(trackId, clipId);
        var opts = options with { Root = Project.RootNote, Scale = Project.Scale };
        // The generator works on a range that starts at 0. Notes starting at or past the range
        // length are dropped, the rest are shifted by from, and durations are trimmed to the range
        // end with a minimum of 1/128. For a range of 4..8, a note at 3.5 lasting 1 becomes a note
        // at 7.5 lasting 0.5.
        var generated = MelodyGenerator.Generate(to - from, opts).Where(n => n.Start < to - from - 1e-9).Select(n => (Math.Clamp(n.Pitch, 0, 127), from + n.Start, Math.Max(1.0 / 128, Math.Min(n.Duration, to - from - n.Start)), Math.Clamp(n.Velocity, 1, 127))).ToList();
        // Unlike the rhythm tool, every note starting inside the range is replaced, whatever its
        // pitch.
        var existing = clip.Notes.Where(n => n.Start >= from - 1e-9 && n.Start < to - 1e-9).Select(n => n.Id).ToList(); return ReplaceToolNotes(trackId, clipId, existing, generated, "Generate Melody");
    }
    private static void ValidateToolNumber(double value, string name, double min, double max) { if (!double.IsFinite(value) || value < min || value > max) throw new ArgumentException($"{name} must be {min}..{max}."); }
    /// <summary>
    /// Connecting notes are added without removing anything. An empty result records no edit.
    /// </summary>
    public IReadOnlyList<int> ConnectNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, double rate, double gate, double density, int seed)
    { ValidateToolNumber(rate, "Rate", 1.0 / 64, 4); ValidateToolNumber(gate, "Gate", 0.05, 1); ValidateToolNumber(density, "Density", 0, 1); var generated = MidiToolsMore.Connect(ToolNotes(trackId, clipId, noteIds), rate, gate, density, Project.RootNote, Project.Scale, seed); return generated.Count is 0 ? [] : ReplaceToolNotes(trackId, clipId, [], generated, "Connect Notes"); }
    /// <summary>
    /// Grace notes and flams are added beside the originals. The undo label depends on the kind.
    /// </summary>
    public IReadOnlyList<int> OrnamentNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, OrnamentKind kind, double time, double velocity, int count, bool above)
    { ValidateToolNumber(time, "Time", 1.0 / 128, 1); ValidateToolNumber(velocity, "Velocity", 0.05, 1); if (count is < 1 or > 4) throw new ArgumentException("Grace notes: 1..4."); var generated = MidiToolsMore.Ornament(ToolNotes(trackId, clipId, noteIds), kind, time, velocity, count, above, Project.RootNote, Project.Scale); return generated.Count is 0 ? [] : ReplaceToolNotes(trackId, clipId, [], generated, kind is OrnamentKind.Flam ? "Add Flams" : "Add Grace Notes"); }
    /// <summary>
    /// The value is checked only for Fixed and Scale modes. The gap is always checked.
    /// </summary>
    public void SpanNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, SpanMode mode, double value, double gap = 0)
    { if (mode is SpanMode.Fixed) ValidateToolNumber(value, "Length", 1.0 / 128, 64); if (mode is SpanMode.Scale) ValidateToolNumber(value, "Scale", .05, 8); ValidateToolNumber(gap, "Gap", 0, 4); UpdateNotes(trackId, clipId, MidiToolsMore.Span(ToolNotes(trackId, clipId, noteIds), mode, value, gap), "Span Notes"); }
    public void TimeWarpNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, double amount)
    { ValidateToolNumber(amount, "Amount", -1, 1); UpdateNotes(trackId, clipId, MidiToolsMore.TimeWarp(ToolNotes(trackId, clipId, noteIds), amount), "Time Warp"); }
    public void ShapeVelocities(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, VelocityShape shape, int low, int high, double amount, int seed)
    { if (low is < 1 or > 127 || high is < 1 or > 127) throw new ArgumentException("Velocities must be 1..127."); ValidateToolNumber(amount, "Amount", 0, 1); UpdateNotes(trackId, clipId, MidiToolsMore.VelocityShaper(ToolNotes(trackId, clipId, noteIds), shape, low, high, amount, seed), "Shape Velocity"); }
    public IReadOnlyList<int> ChopNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, int parts, double grid, ChopPattern pattern, double gate, double decay, int seed)
    { if (parts is < 1 or > 64) throw new ArgumentException("Parts must be 1..64."); ValidateToolNumber(grid, "Grid", 0, 4); ValidateToolNumber(gate, "Gate", 0.05, 1); ValidateToolNumber(decay, "Decay", 0, 1); var source = ToolNotes(trackId, clipId, noteIds); return ReplaceToolNotes(trackId, clipId, [.. source.Select(n => n.Id)], MidiToolsMore.Chop(source, parts, grid, pattern, gate, decay, seed), "Chop Notes"); }
    /// <summary>
    /// Passes no extra checks of its own beyond requiring notes. Notes keep their ids.
    /// </summary>
    public void RecombineNotes(ulong trackId, ulong clipId, IReadOnlyCollection<int> noteIds, RecombineTarget target, RecombineMode mode, int seed) => UpdateNotes(trackId, clipId, MidiToolsMore.Recombine(ToolNotes(trackId, clipId, noteIds), target, mode, seed), "Recombine Notes");
    /// <summary>
    /// Uses the same [from, to) rule with the 1e-9 tolerance as the melody tool, replacing every
    /// note starting in the range with the generated notes.
    /// </summary>
    private IReadOnlyList<int> ReplaceRange(ulong trackId, ulong clipId, double from, double to, IReadOnlyList<(int Pitch, double Start, double Duration, int Velocity)> generated, string label)
    { var existing = RequireMidiClip(trackId, clipId).Notes.Where(n => n.Start >= from - 1e-9 && n.Start < to - 1e-9).Select(n => n.Id).ToList(); return ReplaceToolNotes(trackId, clipId, existing, generated, label); }
}
