namespace AlsaFen.Core;

using System.Collections.Immutable;
using AlsaFen.Core.Generators;
using AlsaFen.Core.Model;

public sealed partial class DawSession
{
    /// <summary>
    /// Generates drums into a MIDI clip, mapped onto the track's kit. A pattern
    /// clip gets the kit's rows and the hits snapped to its cells; a plain clip
    /// gets notes. When other parts are kept, only the generated parts' pitches
    /// are replaced.
    /// </summary>
    public void GenerateDrums(ulong trackId, ulong clipId, DrumOptions options)
    {
        var track = RequireMidiTrack(trackId);
        var clip = RequireMidiClip(trackId, clipId);
        var routing = DrumKit.Map(track.Instrument);
        // A GM pitch on the kit: its pad's pitch, null when the kit has no pad for it; without a
        // kit every pitch stays as it is.
        int? map(int pitch) => routing is null ? pitch : routing.TryGetValue(pitch, out int pad) ? pad : null;
        // With other parts kept, these are the kit pitches the generated parts own; only notes on
        // them are dropped. Null means every existing note is replaced.
        var replaced = options.KeepOtherParts
            ? DrumKit.PartPitches(options).Select(p => map(p)).OfType<int>().ToHashSet()
            : null;

        // Generated pitches the kit cannot play are dropped, not left at their general pitch.
        IReadOnlyList<GeneratedNote> Remap(IEnumerable<GeneratedNote> notes) =>
            [.. notes.Where(n => map(n.Pitch) is not null)
                .Select(n => n with { Pitch = map(n.Pitch)!.Value })];

        // Ids are renumbered from 1 over kept then added notes, so kept notes may change id.
        ImmutableList<NoteModel> Merge(IEnumerable<NoteModel> current, IEnumerable<NoteModel> added) =>
            [.. (replaced is null ? [] : current.Where(n => !replaced.Contains(n.Pitch)))
                .Concat(added)
                .Select((n, i) => n with { Id = i + 1 })];

        if (clip.Pattern is { } pattern)
        {
            var rows = PadRows(track) ?? DrumGenerator.KitRows.ToImmutableList();
            // Keeping other parts keeps the existing rows and appends only missing kit rows below,
            // so existing rows keep their order.
            var kit = options.KeepOtherParts
                ? pattern with { Swing = Math.Clamp(options.Swing, 0.0, 0.5) }
                : pattern with { Rows = rows, Swing = Math.Clamp(options.Swing, 0.0, 0.5) };
            if (options.KeepOtherParts)
            {
                foreach (var row in rows.Where(r => kit.RowOf(r.Pitch) is null))
                {
                    kit = kit with { Rows = kit.Rows.Add(row) };
                }
            }
            // Swing lives on the pattern, so the hits are generated straight.
            var generated = Remap(DrumGenerator.Generate(
                pattern.Cycle, options with { Swing = 0.0 }, pattern.StepBeats));
            EditPattern(trackId, clipId, c => c with
            {
                Pattern = kit,
                Notes = Merge(c.Notes, ToCells(generated, kit)),
            }, "Generate Drums");
            return;
        }

        // Plain clips are generated on a quarter-beat grid with the requested swing baked into
        // note times.
        var fresh = Remap(DrumGenerator.Generate(clip.Length, options, 0.25));
        if (replaced is null)
        {
            ReplaceNotes(trackId, clipId, fresh, "Generate Drums");
            return;
        }
        UpdateClip(trackId, clipId, c => c is MidiClipModel midi
            ? midi with
            {
                Notes = Merge(midi.Notes, fresh.Select(n => new NoteModel(
                    0, n.Pitch, (double)n.Start, (double)n.Duration, n.Velocity))),
            }
            : c, "Generate Drums");
    }

    /// <summary>
    /// Snaps generated notes onto a drum pattern's cells, dropping notes with no
    /// row, notes outside a row's steps and repeated hits on the same cell.
    /// </summary>
    private static ImmutableList<NoteModel> ToCells(
        IEnumerable<GeneratedNote> notes, PatternModel pattern)
    {
        // At most one note per cell, so generation rounding never stacks hits.
        var seen = new HashSet<(int Pitch, int Step)>();
        var cells = new List<NoteModel>();
        foreach (var note in notes)
        {
            if (pattern.RowOf(note.Pitch) is not { } row)
            {
                continue;
            }
            // The generators work in straight grid beats; the cell is the
            // beat the row's voice lands on.
            var beats = pattern.BeatsOf(row);
            // Rounds to the nearest step of this row; e.g. a start of 0.26 on a 0.25-beat row
            // lands on step 1, at beat 0.25.
            var step = (int)Math.Round(note.Start / beats);
            if (step < 0 || step >= pattern.StepsOf(row)
                || !seen.Add((note.Pitch, step)))
            {
                continue;
            }
            // Duration is kept between 1/128 of a beat and one step, velocity within MIDI's
            // 1..127.
            cells.Add(new NoteModel(
                cells.Count + 1, note.Pitch, step * beats,
                Math.Clamp(note.Duration, 0.5 / 64, beats),
                Math.Clamp(note.Velocity, 1, 127)));
        }
        return [.. cells];
    }

    private void ReplaceNotes(
        ulong trackId, ulong clipId,
        IReadOnlyList<GeneratedNote> notes, string label)
    {
        var models = notes
            .Select((n, i) => new NoteModel(
                i + 1, n.Pitch, (double)n.Start, (double)n.Duration, n.Velocity))
            .ToImmutableList();
        // Clearing Source applies to every clip kind, not only MIDI clips.
        UpdateClip(
            trackId, clipId, c => c is MidiClipModel midi
                ? midi with { Notes = models } : c, label);
    }
}
