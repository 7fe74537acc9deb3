namespace AlsaFen.Core.KeyStep;

/// <summary>One note, in beats from the clip’s start, pitch a MIDI note number.</summary>
public readonly record struct KeyStepClipNote(int Pitch, double Start, double Duration, int Velocity);

/// <summary>Turns a pattern into a MIDI note clip and lays a clip’s notes back onto a pattern’s grid.</summary>
public static class KeyStepClipConverter
{
    /// <summary>The pattern as notes: one per note in each step, with its pitch and velocity and a
    /// length from its half‑step length and the gate. The clip length is the pattern’s length.</summary>
    public static (IReadOnlyList<KeyStepClipNote> Notes, double ClipLength) ToClip(KeyStepPattern pattern)
    {
        var step = pattern.StepBeats;
        var gate = pattern.Gate;
        var notes = new List<KeyStepClipNote>();
        for (var s = 0; s < pattern.Length; s++)
            foreach (var note in pattern.Notes(s))
            {
                // Length is in half‑steps less one, so the key occupies (L ÷ 2 − 1 + gate) of a step.
                var beats = Math.Max(note.Length / 2.0 - 1 + gate, 0.05) * step;
                notes.Add(new KeyStepClipNote(note.Pitch, s * step, beats, note.Velocity));
            }
        return (notes, pattern.Length * step);
    }

    /// <summary>A clip’s notes laid back down on the grid. The pattern’s settings come from the
    /// template (or an initial pattern); its steps are cleared and refilled, and its length is set
    /// from the clip.</summary>
    public static KeyStepPattern FromClip(IEnumerable<KeyStepClipNote> notes, double clipLength, KeyStepPattern? template = null)
    {
        var pattern = (template ?? KeyStepPattern.Init()).Clone();
        pattern.ClearSteps();
        var step = pattern.StepBeats;
        var gate = pattern.Gate;
        // The small epsilon stops a length a hair over a whole step count from rounding up a step;
        // the result is always 1 to 64 steps.
        var steps = Math.Clamp((int)Math.Ceiling(clipLength / step - 1e-6), 1, 64);
        pattern.Length = steps;
        // Notes snap to the nearest step; notes landing on the same step share it, and any outside
        // the pattern are dropped.
        foreach (var bucket in notes.GroupBy(note => (int)Math.Round(note.Start / step)))
        {
            if (bucket.Key < 0 || bucket.Key >= steps) continue;
            pattern.SetNotes(bucket.Key, bucket.Select(note => new KeyStepNote(
                Pitch: note.Pitch,
                Velocity: Math.Clamp(note.Velocity, 1, 127),
                Length: Math.Clamp((int)Math.Round((note.Duration / step + 1 - gate) * 2), 1, 128))));
        }
        return pattern;
    }
}
