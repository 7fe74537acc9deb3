namespace AlsaFen.Core.Model;

/// <summary>
/// A named time-position the timeline can jump to.
/// `Length &gt; 0` makes a section: a span you arrange and jump to as a whole.
/// </summary>
public sealed record ArrangementMarker(ulong Id, string Name, double Start, double Length = 0)
{
    /// <summary>Where this marker ends. Equals `Start` for a point marker.</summary>
    public double End       => Start + Length;
    /// <summary>True when this marker spans a range rather than being a point.</summary>
    public bool   IsSection => Length > 0;
    /// <summary>The per-marker review state.</summary>
    public TransitionReview Review { get; init; }
    /// <summary>Desired energy at this spot. Null when unset.</summary>
    public double?          EnergyTarget { get; init; }
}
