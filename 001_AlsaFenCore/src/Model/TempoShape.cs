namespace AlsaFen.Core.Model;

/// <summary>How tempo changes between markers.</summary>
public enum TempoShape
{
    /// <summary>
    /// Step jumps at the marker; the other shapes move gradually toward the next marker's tempo.
    /// </summary>
    Step,
    Linear,
    Exponential,
    Bezier,
}
