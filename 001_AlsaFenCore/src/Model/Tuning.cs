namespace AlsaFen.Core.Model;

/// <summary>A Scala microtonal note mapping plus its A4 frequency. Null means standard tuning.</summary>
public sealed record TuningModel(string Name, string Scale, string? Keyboard = null, double ConcertA = 440d)
{
    /// <summary>
    /// These are the bounds allowed for the A4 frequency in Hz.
    /// </summary>
    public const double MinConcertA = 380d;
    public const double MaxConcertA = 500d;

    /// <summary>
    /// Only a missing tuning counts as standard; a tuning at 440 Hz with a scale is still treated
    /// as custom.
    /// </summary>
    public static bool IsStandard(TuningModel? tuning) => tuning is null;
}

public sealed class ScalaFormatException(string message) : FormatException(message)
{
}
