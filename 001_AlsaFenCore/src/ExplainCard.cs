using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core;

/// <summary>One "Explain this mix" effect card: the device it describes, its state, the
/// measured delta and the perceptual phrases the card shows.</summary>
public sealed record ExplainCard(
    ulong DeviceId,
    string Name,
    string Type,
    int Index,
    ExplainCardState State,
    ExplainDelta Delta,
    IReadOnlyList<string> Phrases,
    double Influence)
{
    /// <summary>
    /// The measured delta with this device taken out of the chain; null when not measured that way.
    /// </summary>
    public ExplainDelta? Removed { get; init; }

    /// <summary>
    /// Decibel value in use for a level match; null when none applies.
    /// </summary>
    public double? MatchDb { get; init; }

    /// <summary>
    /// Suggested fix for this card, or null when the card offers none.
    /// </summary>
    public ExplainFix? Fix { get; init; }

    /// <summary>The card's line: a fixed word for an off, skipped or unchanged card and its
    /// perceptual phrases joined with ", " for the rest.</summary>
    public string Text =>
        State == ExplainCardState.Off ? "off" :
        State == ExplainCardState.Skipped ? "not measured" :
        State == ExplainCardState.NoChange ? "no measurable change" : string.Join(", ", Phrases);
}
