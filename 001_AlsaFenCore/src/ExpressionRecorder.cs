using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>The three identified lanes a note can record (same order as NoteExpression.Kinds).</summary>
internal sealed class ExpressionRecorder
{
    private readonly List<ExpressionPoint>[] _lanes = { new(), new(), new() };

    /// <summary>The lane a raw event carries, or null when it drives no expression.</summary>
    public static NoteExpressionKind? Lane(byte status, byte data1, MidiEventKind kind) => kind switch {
        MidiEventKind.PerNotePitchBend => NoteExpressionKind.Pitch,
        MidiEventKind.ControlChange when status is >= 0xB0 and <= 0xBF && data1 == 74 => NoteExpressionKind.Slide,
        MidiEventKind.Midi2Channel when status is >= 0xA0 and <= 0xAF => NoteExpressionKind.Pressure,
        _ => null,
    };

    /// <summary>The event's value in the lane's own unit. MIDI 1.0 data reads on its MIDI 2.0 scale.</summary>
    public static double Value(NoteExpressionKind kind, byte status, byte data1, byte data2, MidiEventKind eventKind, uint value) =>
        kind == NoteExpressionKind.Pitch ? Midi2.PerNoteSemitones(value) : Midi2.Unit(Midi2.Value32(status, data1, data2, eventKind, value));

    public void Add(NoteExpressionKind kind, double time, double value)
    {
        var list = _lanes[(int)kind];
        // Events arriving just before the note start clamp to time 0 rather than producing
        // negative offsets.
        time = Math.Max(0, time);
        // Points within 1e-9 of the last time, or earlier, replace its value instead of adding,
        // keeping times strictly increasing.
        if (list.Count > 0 && list[^1].Time >= time - 1e-9) list[^1] = list[^1] with { Value = value };
        else if (list.Count < 4096) list.Add(new(time, value));
    }

    public NoteExpression? Build()
    {
        var expression = NoteExpression.Empty;
        foreach (var kind in NoteExpression.Kinds)
            if (_lanes[(int)kind].Count > 0) expression = expression.With(kind, Thin(kind, _lanes[(int)kind]));
        return expression.IsEmpty ? null : expression;
    }

    /// <summary>
    /// Drop points that lie, within one display pixel of the lane's range, on the straight line
    /// between their kept neighbours: what the editor's piecewise-linear display already shows, so
    /// hardware CC chirps cannot balloon one note's stored state. First and last always survive.
    /// </summary>
    internal static List<ExpressionPoint> Thin(NoteExpressionKind kind, IReadOnlyList<ExpressionPoint> points)
    {
        // A lane spanning 0 to 1 gives epsilon 0.001, so deviations up to that much from the line
        // are dropped.
        var epsilon = (NoteExpression.Max(kind) - NoteExpression.Min(kind)) / 1000.0; // one editor pixel
        var kept = new List<ExpressionPoint>();
        for (var i = 0; i < points.Count; i++)
        {
            // The first point and the last point skip the test and are always kept.
            if (kept.Count > 0 && i + 1 < points.Count)
            {
                // The line runs from the last kept point, not the previous raw point, so slow
                // drifts accumulate until they exceed epsilon.
                var (prev, curr, next) = (kept[^1], points[i], points[i + 1]);
                var span = next.Time - prev.Time;
                // A zero span between prev and next compares against prev's value to avoid
                // dividing by zero.
                var line = span <= 0 ? prev.Value : prev.Value + (next.Value - prev.Value) * (curr.Time - prev.Time) / span;
                if (Math.Abs(line - curr.Value) <= epsilon) continue;
            }
            kept.Add(points[i]);
        }
        return kept;
    }
}
