namespace AlsaFen.Core;

using AlsaFen.Engine;

/// <summary>
/// The plan's Genre defaults to the Psytrance value, matching the "psytrance" string default in the
/// options.
/// </summary>
public sealed record AutoArrangePlan(
    string StructureId,
    string StructureName,
    double SourceFrom,
    double SourceTo,
    IReadOnlyList<AutoArrangeSection> Sections,
    IReadOnlyList<AutoArrangeLayer> Layers,
    double BeatsPerBar,
    ArrangeGenre Genre = ArrangeGenre.Psytrance
)
{
    public IReadOnlyList<double> Energy { get; init; } = Array.Empty<double>();
    public string? Preset { get; init; }
    public string? SourceScene { get; init; }
    public IReadOnlyList<AutoArrangeDropped> Dropped { get; init; } =
        Array.Empty<AutoArrangeDropped>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Sections are taken to be in time order, so the last section's End is the whole length; with
    /// no sections the plan is zero beats long.
    /// </summary>
    public double TotalBeats =>
        Sections.Count == 0 ? 0.0 : Sections[^1].End;

    /// <summary>
    /// Negative when SourceTo is before SourceFrom; nothing here checks the order.
    /// </summary>
    public double SourceLength => SourceTo - SourceFrom;
}

public sealed record AutoArrangeDropped(ulong TrackId, string TrackName, int Clips);

public sealed record AutoArrangeOptions
{
    public string? StructureId { get; init; }
    public double? TargetBars { get; init; }
    public double? TargetMinutes { get; init; }
    public double? From { get; init; }
    public double? To { get; init; }
    public ulong? SceneId { get; init; }
    public bool Progressive { get; init; } = true;
    public string Genre { get; init; } = "psytrance";
    /// <summary>
    /// Keyed by track id; each list holds one on or off flag per entry.
    /// </summary>
    public IReadOnlyDictionary<ulong, IReadOnlyList<bool>>? Matrix { get; init; }
    public bool Transitions { get; init; } = true;
    public bool BuildUps { get; init; } = true;
    public double Variation { get; init; } = 0.4;
    public bool Sends { get; init; } = true;
    public bool Fills { get; init; } = true;
}

/// <summary>One section of a planned arrangement, in beats from the plan's start.</summary>
public sealed record AutoArrangeSection(string Name, SectionKind Kind, double Start, double Length)
{
    public double End => Start + Length;
}

/// <summary>
/// One track's layer in a planned arrangement: its role (and where that came from) and, per
/// section, whether it plays and the beats inside the section where it enters and exits.
/// </summary>
public sealed record AutoArrangeLayer(
    ulong TrackId,
    string TrackName,
    TrackRole Role,
    TrackRoleSource RoleSource,
    IReadOnlyList<bool> Plays,
    IReadOnlyList<double> Enter,
    IReadOnlyList<double> Exit);
