using System.Collections.Immutable;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>One breakpoint of a note's expression lane: beats from the note's own start, and the
/// lane's value (semitones for Pitch, 0..1 otherwise).</summary>
public readonly record struct ExpressionPoint(double Time, double Value);

/// <summary>
/// A note's per-note expression: a breakpoint curve for each lane (pitch, slide, pressure), each
/// in time order; an empty lane leaves the note's channel value alone.
/// </summary>
public sealed record NoteExpression
{
    public static readonly NoteExpression Empty = new();

    /// <summary>Every lane, in the order the recorder keeps them.</summary>
    public static readonly IReadOnlyList<NoteExpressionKind> Kinds =
        [NoteExpressionKind.Pitch, NoteExpressionKind.Slide, NoteExpressionKind.Pressure];

    public ImmutableList<ExpressionPoint> Pitch { get; init; } = [];
    public ImmutableList<ExpressionPoint> Slide { get; init; } = [];
    public ImmutableList<ExpressionPoint> Pressure { get; init; } = [];

    public ImmutableList<ExpressionPoint> this[NoteExpressionKind kind] => kind switch
    {
        NoteExpressionKind.Pitch => Pitch,
        NoteExpressionKind.Slide => Slide,
        NoteExpressionKind.Pressure => Pressure,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    public bool IsEmpty => Pitch.IsEmpty && Slide.IsEmpty && Pressure.IsEmpty;

    /// <summary>A copy with one lane replaced by <paramref name="points"/>, sorted by time.</summary>
    public NoteExpression With(NoteExpressionKind kind, IEnumerable<ExpressionPoint> points)
    {
        ImmutableList<ExpressionPoint> lane = [.. points.OrderBy(p => p.Time)];
        return kind switch
        {
            NoteExpressionKind.Pitch => this with { Pitch = lane },
            NoteExpressionKind.Slide => this with { Slide = lane },
            NoteExpressionKind.Pressure => this with { Pressure = lane },
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    /// <summary>
    /// The expression of the same note after its start moved <paramref name="delta"/> beats later
    /// (earlier when negative): every point keeps its place in time, so its offset drops by
    /// <paramref name="delta"/>; points that fall before the new start are cut, and a lane that
    /// was sounding there starts with its value at the cut. Null when nothing is left.
    /// </summary>
    public NoteExpression? TrimStart(double delta)
    {
        if (delta == 0) return this;
        var result = Empty;
        foreach (var kind in Kinds)
        {
            var lane = this[kind];
            var kept = lane.Where(p => p.Time - delta >= 0).Select(p => p with { Time = p.Time - delta }).ToList();
            if (lane.Count > 0 && lane[0].Time < delta && (kept.Count == 0 || kept[0].Time > 0))
                kept.Insert(0, new ExpressionPoint(0, ValueAt(lane, delta)));
            result = result.With(kind, kept);
        }
        return result.IsEmpty ? null : result;
    }

    /// <summary>The lane's piecewise-linear value at <paramref name="time"/>, held flat before its
    /// first point and after its last.</summary>
    private static double ValueAt(IReadOnlyList<ExpressionPoint> lane, double time)
    {
        if (time <= lane[0].Time) return lane[0].Value;
        for (int i = 1; i < lane.Count; i++)
            if (time <= lane[i].Time)
            {
                var (a, b) = (lane[i - 1], lane[i]);
                return b.Time - a.Time <= 0 ? b.Value : a.Value + (b.Value - a.Value) * (time - a.Time) / (b.Time - a.Time);
            }
        return lane[^1].Value;
    }

    /// <summary>The lane's lowest value: -48 semitones for Pitch, else 0.</summary>
    public static double Min(NoteExpressionKind kind) => kind == NoteExpressionKind.Pitch ? -48 : 0;

    /// <summary>The lane's highest value: 48 semitones for Pitch, else 1.</summary>
    public static double Max(NoteExpressionKind kind) => kind == NoteExpressionKind.Pitch ? 48 : 1;

    /// <summary>Lanes compare by their points, so equal curves make equal notes.</summary>
    public bool Equals(NoteExpression? other) => other is not null
        && Pitch.SequenceEqual(other.Pitch) && Slide.SequenceEqual(other.Slide) && Pressure.SequenceEqual(other.Pressure);

    public override int GetHashCode() => HashCode.Combine(Pitch.Count, Slide.Count, Pressure.Count);
}
