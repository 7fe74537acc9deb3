using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>
///     Immutable core data for a MIDI clip: notes, their content and their position.
/// </summary>
public sealed record MidiClipModel(ulong Id, string Name, double Start, double Length, ImmutableList<NoteModel> Notes,
    int NextNoteId, string? Color = null) : ClipModel(Id, Name, Start, Length, Color)
{
    /// <summary>Non-note MIDI — CC curves, program changes, bends — addressed inside this clip.</summary>
    public ImmutableList<MidiClipMessage> Messages { get; init; } = [];

    /// <summary>The shape the notes are drawn through. <c>null</c> is the historical literal note list.</summary>
    public PatternModel? Pattern { get; init; }

    /// <summary>The groove this clip is laid into, by reference. <c>null</c> is none.</summary>
    public ulong? GrooveId { get; init; }

    public NoteModel? FindNote(int id)
    {
        return Notes.Find(n => n.Id == id);
    }

    /// <summary>
    ///     The swung onsets. The pattern shapes the notes; the groove shapes <em>them</em> — and the same clip can be
    ///     laid into any groove by referencing it, the way Ableton and Bitwig do.
    /// </summary>
    public IEnumerable<(double StartBeats, double Duration, NoteModel Note)> AudibleNoteModels(GrooveModel? groove,
        double amount)
    {
        // A zero or negative amount yields the unswung notes unchanged, with their stored
        // velocities.
        if (groove is null || amount <= 0)
        {
            foreach (var (s, d, n) in AudibleNoteModels()) yield return (s, d, n);
            yield break;
        }

        foreach (var (s, d, n) in AudibleNoteModels())
        {
            // Seeding with both clip and note id keeps the groove's variation stable per note
            // across calls, yet distinct between clips sharing a groove.
            var (onset, velocity) = groove.Apply(s, n.Velocity, amount, HashCode.Combine(Id, n.Id));
            // Swung late is still more of this note, not the downbeat of the next clip.
            onset = Math.Clamp(onset, Start, Math.BitDecrement(Start + Length));
            // Duration is recomputed from the moved onset so a late note still ends by the clip
            // end.
            yield return (onset, Math.Min(d, Start + Length - onset),
                n with
                {
                    Velocity = velocity
                });
        }
    }

    /// <summary>
    ///     What the clip actually plays — onsets in <em>beats</em> on the timeline, each note clipped to the clip's
    ///     length. Yields nothing while the clip is not <see cref="ClipModel.Enabled" />.
    ///     <para />
    ///     The pattern, if any, is drawn for the clip and clipped again to it; otherwise the stored notes are.
    /// </summary>
    public IEnumerable<(double StartBeats, double Duration, NoteModel Note)> AudibleNoteModels()
    {
        if (!Enabled) yield break;

        var pattern = Pattern;
        // A pattern is rendered fresh on every call, so its notes are never read from Notes; both
        // enumerators must pick the same source or the FFI view and the model view disagree.
        var shaped = pattern is null ? Notes : pattern.Render(this);
        foreach (var note in shaped)
        {
            // Notes at or past the clip's length, or before its start, are silent rather than
            // wrapped; a note at 4.0 in a 4-beat clip is dropped.
            if (note.Start >= Length || note.Start < 0) continue;

            // Tails are cut at the clip end: a note at 3.5 lasting 2 in a 4-beat clip plays 0.5.
            var duration = Math.Min(note.Duration, Length - note.Start);
            if (duration <= 0) continue;

            yield return (Start + note.Start, duration, note);
        }
    }

    /// <summary>
    ///     <see cref="AudibleNoteModels()" />, destructured — the shape an FFI consumer crosses once, not once per note per
    ///     field. Notes only: CC, bend and expression messages are not included.
    /// </summary>
    public IEnumerable<(double StartBeats, double Duration, int Pitch, int Velocity, double Chance, int VelocityRange,
            int Channel)>
        AudibleNotes()
    {
        if (!Enabled) yield break;

        var pattern = Pattern;
        var shaped = pattern is null ? Notes : pattern.Render(this);
        foreach (var note in shaped)
        {
            if (note.Start >= Length || note.Start < 0) continue;

            var duration = Math.Min(note.Duration, Length - note.Start);
            if (duration <= 0) continue;

            yield return (Start + note.Start, duration, note.Pitch, note.Velocity, note.Chance, note.VelocityRange,
                note.Channel);
        }
    }

    public override ClipModel TrimStart(double newStart, double tempo)
    {
        // The new start cannot pass End minus MinLength, so the clip never shrinks below
        // MinLength; it also cannot go before beat 0.
        newStart = Math.Clamp(newStart, 0, End - MinLength);
        var shift = newStart - Start;

        // Notes before the new start are dropped, not pulled in.
        if (Pattern is { } pattern)
            return this with
            {
                Start = newStart,
                Length = End - newStart,
                Messages = MidiClipMessages.Slice(Messages, shift, Length),
                
                // Invariant in <see cref="PatternModel.Phase" /> and what makes this a cut, not a trim: the figure lands where
                // it was drawn, not where it started reading.
                Pattern = pattern with { Phase = pattern.WrapPhase(pattern.Phase + shift) },
                Envelopes = ShiftEnvelopes(Envelopes, shift)
            };

        // Only notes at or after the cut survive, shifted so their timeline position is unchanged;
        // a note straddling the new start is dropped whole.
        var notes = Notes.Where(n => n.Start >= shift)
            .Select(n => n with { Start = n.Start - shift })
            .ToImmutableList();

        return this with
        {
            Start = newStart,
            Length = End - newStart,
            Notes = notes,
            Messages = MidiClipMessages.Slice(Messages, shift, Length),
            Envelopes = ShiftEnvelopes(Envelopes, shift)
        };
    }

    protected override ClipModel CutAt(double beat, double tempo)
    {
        // Offset is relative to the clip, so the left part keeps Start and only shortens.
        var offset = beat - Start;

        if (Pattern is not null)
        {
            // Notes are drawn, not stored — only the conventional traits are in the source to wear the cut.
            return this with { Length = offset, Messages = MidiClipMessages.Slice(Messages, 0, offset) };
        }

        return this with
        {
            Length = offset,
            Messages = MidiClipMessages.Slice(Messages, 0, offset),
            Notes = Notes.Where(n => n.Start < offset)
                .Select(n => n.End <= offset ? n : n with { Duration = offset - n.Start })
                .ToImmutableList()
        };
    }
}
