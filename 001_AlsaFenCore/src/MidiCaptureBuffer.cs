using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
///   Adapts a live MIDI stream (clock + data point pairs) into completed <see cref="Note" /> spans for
///   harmony snapshots. An open note is recorded when its Note On arrives. It is closed when the matching
///   Note Off arrives, or when the sustain pedal lifts if the pedal was holding it. All-notes-off,
///   all-sound-off and a stream reset also close it. Channel messages are kept as well, so the state of
///   the stream at any point can be replayed.
/// </summary>
internal sealed class MidiCaptureBuffer
{
    private const int MaxNotes = 8192;

    /// <summary>
    /// Only one open note exists per track, channel and pitch. A repeat Note On closes the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<(ulong track, int channel, int pitch), Open> _open = new();
    private readonly Dictionary<(ulong track, int channel, int pitch), ExpressionRecorder> _expression = new();
    /// <summary>
    /// The pedal is tracked per track and channel, the same scope as CC64 itself.
    /// </summary>
    private readonly HashSet<(ulong track, int channel)> _sustain = new();
    private readonly List<Note> _notes = new();
    private readonly List<CapturedMidiEvent> _messages = new();

    public bool Overflowed { get; private set; }

    /// <summary>
    ///   Discards everything recorded before this point, without issuing notes-off for what is still
    ///   ringing.
    /// </summary>
    public void Clear()
    {
        _open.Clear(); _expression.Clear(); _notes.Clear(); _sustain.Clear(); _messages.Clear();
        Overflowed = false;
    }

    /// <summary>
    ///   True when the capture holds anything for any of these tracks, completed or still open.
    /// </summary>
    public bool HasNotes(IReadOnlyCollection<ulong> tracks) =>
        _notes.Any(n => tracks.Contains(n.TrackId)) || _open.Keys.Any(k => tracks.Contains(k.track));

    /// <summary>Feeds one event (TrackId + Channel select the stream it belongs to).</summary>
    /// <remarks>
    ///   THE LIFECYCLE OF ONE NOTE, as a recorded note goes through here:
    ///   NoteOn opens, NoteOff or panic completes, Trim may age it out.
    /// </remarks>
    public void Feed(CapturedMidiEvent e)
    {
        var key = (e.TrackId, e.Channel, (int)e.Data1);
        var note = (e.TrackId, e.Channel);
        // Expression events only attach to a note that is held and not yet released. Their time is
        // relative to the note's start. A pedal-held note after key-up takes no more expression.
        if (ExpressionRecorder.Lane(e.Status, e.Data1, e.Kind) is { } kind)
        {
            if (_open.TryGetValue(key, out var held) && !held.Released)
            {
                if (!_expression.TryGetValue(key, out var r)) _expression[key] = r = new ExpressionRecorder();
                r.Add(kind, e.Clock - held.Note.Start, ExpressionRecorder.Value(kind, e.Status, e.Data1, e.Data2, e.Kind, e.Value));
            }
            // Per-note events never reach the message log. A channel-wide expression event is also
            // swallowed when an open note matches its Data1.
            if (e.IsPerNote || _open.ContainsKey(key)) return;
        }

        if (e.IsPerNote) return;

        if (e.Status is >= 0xA0 and < 0xF0)
        {
            // When the message log reaches 32768 entries, the whole capture is discarded and
            // Overflowed is set. The event that hit the limit is not kept.
            if (_messages.Count >= 32768) { Clear(); Overflowed = true; return; }
            _messages.Add(e);
        }
        if (e.Status == 0)
        {
            // A stream reset: every channel this track has used gets its pedal, controllers,
            // pitch bend and pressure put back, then all of the track's notes are closed.
            foreach (var ch in _open.Keys.Where(k => k.track == e.TrackId).Select(k => k.channel)
                         .Concat(_messages.Where(x => x.TrackId == e.TrackId).Select(x => x.Channel)).Distinct().ToArray())
            {
                var reset = e;
                // A synthetic reset is fed back through Feed once per channel. Pedal-off (CC64 =
                // 0) releases the notes the pedal held. Reset-all-controllers (CC121) does the
                // same. Pitch bend with Data2 = 64 is the centre position. Channel pressure is set
                // to 0. These land in _messages, so a replay reaches the reset state.
                reset = reset with { Status = (byte)(0xB0 | ch), Data1 = 64, Data2 = 0 };
                Feed(reset);
                reset = e;
                reset = reset with { Status = (byte)(0xB0 | ch), Data1 = 121, Data2 = 0 };
                Feed(reset);
                reset = e;
                reset = reset with { Status = (byte)(0xE0 | ch), Data1 = 0, Data2 = 64 };
                Feed(reset);
                reset = e;
                reset = reset with { Status = (byte)(0xD0 | ch), Data1 = 0, Data2 = 0 };
                Feed(reset);
            }
            // A null channel closes every channel of the track and drops all of its pedal state.
            Close(e.TrackId, null, e.Clock, e.Seconds);
        }
        else if (e.IsNoteOn)
        {
            // Re-striking a pitch restarts it - otherwise the first note of a repeated chord
            // would be left open forever.
            if (_open.Remove(key, out var prior)) Complete(key, prior.Note, e.Clock, e.Seconds);
            // When MaxNotes notes are open, everything is discarded and the new Note On is
            // dropped.
            if (_open.Count >= MaxNotes) { Clear(); return; }
            _open[key] = new Open(new Note(e.TrackId, (int)e.Data1, (int)e.Data2, e.Clock, e.Clock,
                e.Beat, e.Playing, e.Seconds, e.Seconds)
            { Channel = e.Channel,
              Velocity16 = e.Kind == MidiEventKind.NoteOn16 ? (int)e.Velocity16 : (int?)null });
        }
        else if (e.IsNoteOff && _open.TryGetValue(key, out var noted))
        {
            // While the pedal is down, a key release only marks the note Released and records
            // KeyEnd. The note stays open.
            if (_sustain.Contains(note))
                // The key is up but the pedal still holds the sound; the note ends when the
                // pedal lifts.
                _open[key] = noted with { Released = true, Note = noted.Note with { KeyEnd = e.Clock, KeyEndSeconds = e.Seconds } };
            else
            {
                _open.Remove(key);
                Complete(key, noted.Note, e.Clock, e.Seconds);
            }
        }
        else if ((e.Status & 0xF0) == 0xB0)
        {
            // Pedal values of 64 and up mean down. Anything lower is handled as a lift below.
            if (e.Data1 == 64 && e.Data2 >= 64) _sustain.Add(note);
            else if (e.Data1 is 64 or 121)
            {
                // Lifting the pedal, or resetting all controllers, ends the notes the pedal held.
                _sustain.Remove(note);
                // The keys are copied first because the dictionary is changed inside the loop.
                foreach (var k in _open.Keys.Where(k => k.track == e.TrackId && k.channel == e.Channel && _open[k].Released).ToArray())
                { Complete(k, _open[k].Note, e.Clock, e.Seconds); _open.Remove(k); }
            }
            else if (e.Data1 is 120 or 123) Close(e.TrackId, e.Channel, e.Clock, e.Seconds);
        }
    }

    private void Close(ulong track, int? channel, double clock, double seconds)
    {
        // The panic is per sender's stream, not per track: a performer whose second instrument
        // went silent would be cut off by the first one's CC123 otherwise.
        foreach (var k in _open.Keys.Where(k => k.track == track && (channel is null || k.channel == channel)).ToArray())
        { Complete(k, _open[k].Note, clock, seconds); _open.Remove(k); }
        // The pedal state is cleared too, so notes struck after a panic are not held by a stale
        // pedal.
        _sustain.RemoveWhere(k => k.track == track && (channel is null || k.channel == channel));
    }

    private void Complete((ulong track, int channel, int pitch) key, Note note, double clock, double seconds)
    {
        // Expression is taken out with the note, so a re-struck pitch starts with an empty
        // recorder.
        _expression.Remove(key, out var expression);
        _notes.Add(note with
        {
            End = Math.Max(note.Start + 0.0078125, clock),   // never zero-length
            EndSeconds = Math.Max(note.StartSeconds, seconds),
            Expression = expression?.Build(),
        });
        // Only the newest MaxNotes completed notes are kept. The oldest is dropped first.
        if (_notes.Count > MaxNotes) _notes.RemoveAt(0);
    }

    /// <summary>Removes input that now lies before the oldest playback still running.</summary>
    /// <remarks>The stream state as of the cut is kept, moved to the cut; open notes of these tracks stay.</remarks>
    public void Trim(double cutoff, IReadOnlySet<ulong> tracks)
    {
        // The state is computed before removal, because it needs the messages that are about to be
        // cut.
        var retained = Initial(_messages.Where(e => tracks.Contains(e.TrackId)), cutoff).ToArray();
        _messages.RemoveAll(e => e.Clock < cutoff || !tracks.Contains(e.TrackId));
        // State events are moved to the cutoff and put first, so a replay sets state before the
        // later messages.
        _messages.InsertRange(0, retained.Select(e => { var m = e with { Clock = cutoff }; return m; }));
        _notes.RemoveAll(n => n.End <= cutoff || !tracks.Contains(n.TrackId));
        foreach (var k in _open.Keys.Where(k => !tracks.Contains(k.track)).ToArray()) { _open.Remove(k); _expression.Remove(k); }
        _sustain.RemoveWhere(k => !tracks.Contains(k.track));
    }

    /// <summary>Messages of these tracks between <paramref name="from" /> and <paramref name="to" />, preceded by the stream state as of <paramref name="from" />, placed at <paramref name="from" />.</summary>
    public IReadOnlyList<CapturedMidiEvent> Messages(IReadOnlyCollection<ulong> tracks, double from, double to)
    {
        var inRange = _messages.Where(e => tracks.Contains(e.TrackId)).ToArray();
        // The state events all take the clock from, so they sort ahead of the range. The range
        // includes both ends.
        return Initial(inRange, from).Select(e => { var m = e with { Clock = from }; return m; })
            .Concat(inRange.Where(e => e.Clock >= from && e.Clock <= to)).ToArray();
    }

    /// <summary>The stream state before <paramref name="from" />, per track, as the events that set it.</summary>
    private static IEnumerable<CapturedMidiEvent> Initial(IEnumerable<CapturedMidiEvent> events, double from)
    {
        foreach (var g in events.GroupBy(e => e.TrackId))
        {
            // Reference equality keeps equal messages at the same clock as separate keys.
            // Otherwise Add would collide on them.
            var map = new Dictionary<MidiClipMessage, CapturedMidiEvent>(ReferenceEqualityComparer.Instance);
            foreach (var m in g.Where(e => e.Clock < from))
                map.Add(new MidiClipMessage(m.Clock, m.Status, m.Data1, m.Data2), m);
            foreach (var message in MidiClipMessages.StateBefore(map.Keys, from))
                yield return map[message];
        }
    }

    /// <summary>A frozen-time copy of everything currently felt, at the value as of now.</summary>
    public IReadOnlyList<Note> Snapshot(IReadOnlyCollection<ulong> tracks, double clock, double cutoff, double seconds) =>
        _notes.Concat(_open.Select(o => o.Value.Note with { End = Math.Max(o.Value.Note.Start + 0.0078125, clock),
            EndSeconds = Math.Max(o.Value.Note.StartSeconds, seconds),
            Expression = _expression.TryGetValue(o.Key, out var r) ? r.Build() : null }))
            .Where(n => tracks.Contains(n.TrackId) && n.End > cutoff)
            .Select(n => n.Start < cutoff
                ? n with { Truncated = true, Start = cutoff, SongBeat = n.SongBeat + cutoff - n.Start }
                : n)
            .OrderBy(n => n.Start).ThenBy(n => n.TrackId).ThenBy(n => n.Pitch).ToArray();

    internal sealed record Note(ulong TrackId, int Pitch, int Velocity, double Start, double End, double SongBeat,
        bool Playing, double StartSeconds, double EndSeconds)
    {
        public int Channel { get; init; }
        public double? KeyEnd { get; init; }
        public double? KeyEndSeconds { get; init; }
        public bool Truncated { get; init; }
        public int? Velocity16 { get; init; }
        public NoteExpression? Expression { get; init; }
    }

    private sealed record Open(Note Note, bool Released = false);
}
