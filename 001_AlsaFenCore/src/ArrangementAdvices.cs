namespace AlsaFen.Core;

/// <summary>
/// One note on the arrangement, tied to a marker, section and position,
/// with an optional fix.
/// </summary>
public sealed record ArrangementAdvice(
    string Id,
    string Kind,
    ulong MarkerId,
    string Section,
    double Beat,
    int Bar,
    double Severity,
    string Text,
    AdviceFix? Fix);

/// <summary>
/// An edit that can be applied to address a piece of advice.
/// </summary>
public sealed record AdviceFix(AdviceFixKind Kind, string Label)
{
    /// <summary>
    /// Target track for the fix; zero is the default when the fix kind does not set it, as all
    /// these init properties are optional.
    /// </summary>
    public ulong TrackId { get; init; }
    public ulong DonorMarkerId { get; init; }
    public double From { get; init; }
    public double To { get; init; }
    /// <summary>
    /// From, To and Bars default to zero when not set.
    /// </summary>
    public double Bars { get; init; }

    /// <summary>True where the fix is a transition.</summary>
    public bool Local => Kind == AdviceFixKind.Transition;
}

/// <summary>
/// Section energies, targets and advice are separate lists.
/// </summary>
public sealed record ArrangementAdviceReport(
    ArrangeGenre? Genre,
    IReadOnlyList<SectionEnergy> Sections,
    IReadOnlyList<SectionTarget> Targets,
    IReadOnlyList<ArrangementAdvice> Advice);
