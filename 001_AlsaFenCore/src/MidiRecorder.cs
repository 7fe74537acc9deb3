using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
/// Rebuilds note objects from RECORDED MIDI input while the transport rolls, at the beats the
/// events carry. A note-on closes any note still open on the same (track, channel, pitch), a
/// note-off closes its note, and notes still sounding when the pass ends are carried into the
/// next pass so nothing truncates at the loop seam.
/// </summary>
public sealed class MidiRecorder
{
    private sealed class Open
    {
        public double Start;
        public int Channel;
        public int Velocity;
        public int? Velocity16;
        /// <summary>What the lanes did while the note sounded — per-note curves travel with it.</summary>
        public readonly ExpressionRecorder Expression = new();
    }

    private readonly Dictionary<(ulong Track, int Channel, int Pitch), Open> _open = new();
    private readonly Dictionary<ulong, List<RecordedNote>> _notes = new();
    private readonly Dictionary<(ulong, int, int), (int Velocity, int? Velocity16)> _carry = new();

    /// <summary>One recorded note: where it starts, how long it lasted, how hard it was hit.</summary>
    public readonly record struct RecordedNote(int Pitch, double Start, double Duration, int Velocity)
    {
        /// <summary>MIDI 2.0 source velocity when it arrived as one, for a like round trip.</summary>
        public int? Velocity16 { get; init; }
        public int Channel { get; init; }
        /// <summary>Per-note lane curves, or null when no lane reached the note.</summary>
        public NoteExpression? Expression { get; init; }

        public NoteModel ToModel(int id, double start, double duration) =>
            new(id, Pitch, start, duration, Velocity) { Velocity16 = Velocity16, Expression = Expression, Channel = Channel };
    }

    public bool HasNotes => _notes.Values.Any(n => n.Count > 0) || _open.Count > 0;

    /// <summary>Tracks with any captured note (finished or still sounding).</summary>
    public IReadOnlyCollection<ulong> Tracks => _notes.Keys.Concat(_open.Keys.Select(k => k.Track)).Distinct().ToList();

    public void Feed(RecordedMidiEvent e)
    {
        if (e.IsNoteOn)
        {
            // Channel is the low nibble of the status byte, so a note-on on another channel at the
            // same pitch opens an independent note.
            var key = (e.TrackId, e.Status & 0x0F, e.Data1);
            // A repeated note-on without a note-off would otherwise overwrite the open entry and
            // lose the earlier note; it is closed at the new note's beat instead.
            if (_open.TryGetValue(key, out var overlap))
                Complete(e.TrackId, e.Data1, overlap, e.Beat);
            _open[key] = new() { Start = e.Beat, Channel = e.Status & 0x0F, Velocity = e.Data2,
                                Velocity16 = e.Kind is MidiEventKind.Midi2Channel ? (int)e.Velocity16 : null };
        }
        else if (e.IsNoteOff && _open.Remove((e.TrackId, e.Status & 0x0F, e.Data1), out var open))
        {
            // A note-off whose key was never opened, or was already closed, falls through to the
            // expression check and records nothing.
            Complete(e.TrackId, e.Data1, open, e.Beat);
        }
        else if (ExpressionRecorder.Lane(e.Status, e.Data1, e.Kind) is { } lane &&
                 _open.TryGetValue((e.TrackId, e.Status & 0x0F, e.Data1), out var note))
        {
            // Expression times are relative to the note's start, so the curve moves with the note
            // if it is shifted later.
            note.Expression.Add(lane, e.Beat - note.Start,
                ExpressionRecorder.Value(lane, e.Status, e.Data1, e.Data2, e.Kind, e.Value));
        }
    }

    public void CloseAll(double beat)
    {
        // Iterates a copy because Complete adds to _notes while the open set is enumerated.
        foreach (var ((track, _, pitch), open) in _open.ToList())
            Complete(track, pitch, open, beat);
        _open.Clear();
    }

    /// <summary>
    /// Finish the current pass's notes at the seam. Held notes are remembered under the
    /// (track, channel, pitch) identity and reopened with BeginPass.
    /// </summary>
    public void EndPass(double beat)
    {
        _carry.Clear();
        // Only velocity and channel survive the seam; the expression captured so far stays with
        // the closed note in this pass.
        foreach (var ((track, channel, pitch), open) in _open) _carry[(track, channel, pitch)] = (open.Velocity, open.Velocity16);
        // Must follow the copy into _carry, since CloseAll empties _open.
        CloseAll(beat);
    }

    /// <summary>
    /// Start the next pass: drop the previous pass's notes and reopen anything still held
    /// from the previous pass at the new pass's first beat.
    /// </summary>
    public void BeginPass(double beat)
    {
        // The previous pass's notes are discarded here, so callers must read them between EndPass
        // and BeginPass.
        _notes.Clear();
        _open.Clear();
        foreach (var ((track, channel, pitch), (velocity, velocity16)) in _carry)
            _open[(track, channel, pitch)] = new() { Start = beat, Channel = channel, Velocity = velocity, Velocity16 = velocity16 };
        // Cleared so a later BeginPass without an EndPass cannot reopen the same held notes again.
        _carry.Clear();
    }

    /// <summary>The track's recorded notes, with those still sounding drawn up to the current beat.</summary>
    public IReadOnlyList<RecordedNote> NotesFor(ulong trackId, double currentBeat)
    {
        var result = _notes.TryGetValue(trackId, out var n) ? n.ToList() : new List<RecordedNote>();
        foreach (var ((track, _, pitch), open) in _open)
            if (track == trackId) result.Add(Note(pitch, open, Math.Max(1.0/128, currentBeat - open.Start)));
        return result;
    }

    public void Clear()
    {
        _open.Clear();
        _notes.Clear();
        _carry.Clear();
    }

    private static RecordedNote Note(int pitch, Open open, double duration) =>
        new(pitch, open.Start, duration, open.Velocity) { Velocity16 = open.Velocity16,
            Channel = open.Channel, Expression = open.Expression.Build() };

    /// <summary>Settle one note into its track's list, at least a 128th of a beat long.</summary>
    private void Complete(ulong track, int pitch, Open open, double end)
    {
        // Keeps zero or negative spans, such as an off at the same beat as its on, visible and
        // editable.
        var duration = Math.Max(1.0/128, end - open.Start);
        if (!_notes.TryGetValue(track, out var list)) _notes[track] = list = new();
        list.Add(Note(pitch, open, duration));
    }
}
