using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace AlsaFen.Core.Model;

/// <summary>
/// This class serves as a base class for all clip models,
/// encapsulating common properties and functionalities
/// shared across different clip types.
/// </summary>
/// <param name="Id">The unique identifier for the clip.</param>
/// <param name="Name">The name of the clip.</param>
/// <param name="Start">The start position of the clip in beats.</param>
/// <param name="Length">The length of the clip in beats.</param>
/// <param name="Color">The color of the clip, represented as an RGB hex string (e.g., "#RRGGBB").</param>
public abstract record ClipModel(
    ulong Id,
    string Name,
    double Start,
    double Length,
    string Color)
{
    #region Properties
    /// <summary>
    /// The unique identifier for the clip.
    /// </summary>
    public ulong Id { get; init; } = Id;
    /// <summary>
    /// The name of the clip.
    /// </summary>
    public string Name { get; init; } = Name;
    /// <summary>
    /// The start position of the clip in beats.
    /// </summary>
    public double Start { get; init; } = Start;
    /// <summary>
    /// The length of the clip in beats.
    /// </summary>
    public double Length { get; init; } = Length;
    /// <summary>
    /// The color of the clip, represented as an RGB hex string (e.g., "#RRGGBB").
    /// </summary>
    public string Color { get; init; } = Color;
    /// <summary>
    /// Whether the clip is enabled.
    /// If false, its audio will not be heard, and it will be grayed out in the UI.
    /// </summary>
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// The envelope lanes of the clip,
    /// representing automation curves.
    /// </summary>
    public ImmutableList<AutomationLane> Envelopes { get; init; }
        = ImmutableList.Create<AutomationLane>();
    #endregion Properties

    #region Utilities
    /// <summary>
    /// Returns envelope lanes moved by the specified number of beats,
    /// dropping points that would fall before the new clip start.
    /// </summary>
    public static ImmutableList<AutomationLane> ShiftEnvelopes(
        ImmutableList<AutomationLane> lanes, double shift)
    {
        // An empty list or zero shift returns the same instance, avoiding new allocations.
        if (lanes.Count is 0 || shift == 0)
        {
            return lanes;
        }
        // A negative shift moves every point later and keeps them all; a positive shift drops
        // points at or before the cut and inserts a point at beat 0 holding the value the lane had
        // at the cut, so the curve still starts where the old one stood.
        return lanes
            .Select(lane => shift < 0
                ? lane with
                {
                    Points = lane.Points
                        .Select(p => p with { Beat = p.Beat - shift })
                        .ToImmutableList()
                }
                : lane with
                {
                    Points = lane.Points.Count is 0
                        ? ImmutableList.Create<AutomationPoint>()
                        : lane.Points
                            .Where(p => p.Beat > shift)
                            .Select(p => p with { Beat = p.Beat - shift })
                            .Prepend(new AutomationPoint(
                                0,
                                lane.ValueAt(shift, false, false).GetValueOrDefault(),
                                0))
                            .ToImmutableList()
                })
            .ToImmutableList();
    }

    /// <summary>An audio clip with its repitch curve switched on or off, the curve itself kept;
    /// any other clip as it is.</summary>
    public ClipModel WithPitchEnvelopeEnabled(bool enabled) =>
        this is AudioClipModel audio && audio.PitchEnvelopeEnabled != enabled
            ? audio with { PitchEnvelopeEnabled = enabled }
            : this;
    #endregion Utilities

    #region Length
    /// <summary>
    /// The minimum length of a clip in beats (1/16th).
    /// </summary>
    public const double MinLength = 0.0625; // 1/16th
    /// <summary>
    /// The end position of the clip in beats.
    /// </summary>
    public double End => Start + Length;
    /// <summary>
    /// Returns a copy of this clip trimmed at its start so that
    /// playback begins at the specified beat.
    /// </summary>
    public abstract ClipModel TrimStart(double newStart, double tempo);
    /// <inheritdoc cref="TrimStart(double,double)" />
    /// <param name="newStart">The new start beat.</param>
    /// <param name="tempo">The clip tempo, for real-time-locked clips.</param>
    /// <param name="map">The tempo map of the audio source.</param>
    public virtual ClipModel TrimStart(double newStart, double tempo, TempoMapModel map)
        => TrimStart(newStart, tempo);
    /// <summary>
    /// Returns a copy of the specified beat range of this clip,
    /// or <c>null</c> if the range is too short (or this clip is).
    /// </summary>
    /// <param name="start">The absolute start beat of the range.</param>
    /// <param name="end">The absolute end beat of the range.</param>
    /// <param name="tempo">The clip tempo, for real-time-locked clips.</param>
    /// <param name="map">The tempo map of the audio source.</param>
    /// <returns>The sliced clip model.</returns>
    public ClipModel? Slice(double start, double end, double tempo, TempoMapModel? map = null)
    {
        // The range is clamped to the clip first, so a range reaching past either edge only takes
        // the overlapping part.
        start = Math.Max(Start, start);
        end = Math.Min(End, end);
        // Ranges shorter than MinLength, including ranges that miss the clip and become negative,
        // yield null.
        if (end - start < MinLength)
        {
            return null;
        }
        if (this is MidiClipModel mcm)
        {
            // A patterned clip keeps its pattern and only shifts the phase by the slice offset, so
            // notes are not filtered here.
            if (mcm.Pattern is { } pattern)
            {
                // Phase 0 of the origin clip sits on its beat 0, so the
                // sliced clip’s phase-0 beat moves by the slice offset
                return mcm with
                {
                    Start = start,
                    Length = end - start,
                    Messages = MidiClipMessages.Slice(
                        mcm.Messages, start - Start, end - Start),
                    Pattern = pattern with
                    {
                        Phase = pattern.WrapPhase(
                            pattern.Phase + start - Start)
                    },
                    Envelopes = ShiftEnvelopes(Envelopes, start - Start)
                };
            }
            // Note positions are relative to the clip start while start and end are absolute,
            // hence the added Start; notes are cut to the range, rebased to the new start, and
            // dropped if shorter than NoteModel.MinDuration.
            return mcm with
            {
                Start = start,
                Length = end - start,
                Envelopes = ShiftEnvelopes(Envelopes, start - Start),
                Messages = MidiClipMessages.Slice(
                    mcm.Messages, start - Start, end - Start),
                Notes = mcm.Notes
                    .Where(n => Start + n.End > start && Start + n.Start < end)
                    .Select(n => n with
                    {
                        Start = Math.Max(start, Start + n.Start) - start,
                        Duration = Math.Min(end, Start + n.End)
                            - Math.Max(start, Start + n.Start),
                        Expression = n.Expression?.TrimStart(
                            Math.Max(0, start - Start - n.Start))
                    })
                    .Where(n => n.Duration >= NoteModel.MinDuration)
                    .ToImmutableList()
            };
        }
        // Trim the head
        var clip = start > Start ? TrimStart(start, tempo, map) : this;
        // Then deal with the tail
        return end >= clip.End ? clip : clip.CutAt(end, tempo, map);
    }

    /// <summary>
    /// Splits this clip at the specified beat, or returns <c>null</c>
    /// if either part would be shorter than <see cref="MinLength"/>.
    /// </summary>
    /// <param name="beat">The beat at which to split the clip.</param>
    /// <param name="rightId">The identifier of the right part.</param>
    /// <param name="tempo">The clip tempo, for real-time-locked clips.</param>
    /// <param name="map">The tempo map of the audio source.</param>
    public (ClipModel, ClipModel)? Split(
        double beat, ulong rightId, double tempo, TempoMapModel? map = null)
    {
        // Enforce minimum length constraints
        if (beat - Start < MinLength || End - beat < MinLength)
        {
            // Either side shorter than MinLength means no split, so both returned parts always
            // meet the minimum length.
            return null;
        }
        // Both halves come from this unchanged clip, so the left cut and the right trim do not
        // affect each other; only the right part takes the new identifier.
        var left = CutAt(beat, tempo, map);
        var right = TrimStart(beat, tempo, map) with { Id = rightId };
        return (left, right);
    }
    /// <summary>
    /// Cuts this clip at the specified beat,
    /// ignoring the start of this clip.
    /// </summary>
    protected virtual ClipModel CutAt(double beat, double tempo, TempoMapModel? map)
    {
        // This base overload ignores the tempo map and falls through to the tempo-only cut.
        return CutAt(beat, tempo);
    }
    /// <inheritdoc cref="CutAt(double, double,
    /// TempoMapModel?)" />
    /// <param name="beat">The beat at which to cut the clip.</param>
    /// <param name="tempo">The clip tempo, for real-time-locked clips.</param>
    protected virtual ClipModel CutAt(double beat, double tempo)
    {
        // Only Length changes, so the start, envelopes and content stay as they are and anything
        // past the new end is still held but lies beyond the clip.
        return this with
        {
            Length = beat - Start
        };
    }
    #endregion Length
}
