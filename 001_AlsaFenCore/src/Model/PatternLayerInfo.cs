namespace AlsaFen.Core.Model;

/// <summary>One per-step layer: its id, display name, value range and default.</summary>
public sealed record PatternLayerInfo(
    PatternStepLayer Layer,
    string Id,
    string Name,
    double Min,
    double Max,
    double Default)
{
    /// <summary>
    /// Valid only while All keeps enum order; the indexer throws for a value past the end.
    /// </summary>
    public static PatternLayerInfo Of(PatternStepLayer layer) => All[(int)layer];

    /// <summary>
    /// Ids compare case-sensitively, so "Velocity" is not found.
    /// </summary>
    public static PatternLayerInfo Find(string id) =>
        All.FirstOrDefault(l => l.Id == id) ?? throw new ArgumentException(
            "Layer must be velocity, offset, length, repeat, pitch or chance.");

    /// <summary>True for layers whose range reaches below zero.</summary>
    public bool IsBipolar => Min < 0;

    /// <summary>
    /// Whole layers take integer values; the rest are fractional.
    /// </summary>
    public bool IsWhole => Layer is PatternStepLayer.Velocity or PatternStepLayer.Repeat or PatternStepLayer.Pitch;

    /// <summary>The layers in <see cref="PatternStepLayer"/> order, with their ranges and defaults.</summary>
    public static readonly PatternLayerInfo[] All =
    [
        new(PatternStepLayer.Velocity, "velocity", "Velocity", 1, 127, 100),
        new(PatternStepLayer.Offset, "offset", "Offset", -0.5, 0.5, 0),
        new(PatternStepLayer.Length, "length", "Length", 0.1, 1, 0.8),
        new(PatternStepLayer.Repeat, "repeat", "Repeat", 1, 8, 1),
        new(PatternStepLayer.Pitch, "pitch", "Pitch", -24, 24, 0),
        new(PatternStepLayer.Chance, "chance", "Chance", 0, 1, 1)
    ];
}
