namespace AlsaFen.Core;

public sealed record TransportSettings(
    bool Metronome = false,
    double MetronomeVolume = 0.5,
    int CountInBars = 0)
{
    /// <summary>Count-in lengths offered in bars: 0 turns it off.</summary>
    public static readonly IReadOnlyList<int> CountInChoices = new[] { 0, 1, 2, 4 };

    /// <summary>Bars of lead-in offered before the selected range.</summary>
    public static readonly IReadOnlyList<int> PreRollChoices = new[] { 0, 1, 2, 4 };
    /// <summary>
    /// This must lie in 1 to MaxAuditionBars, because Steps rejects any value outside that range.
    /// </summary>
    public const int DefaultAuditionBars = 2;
    /// <summary>
    /// Steps enforces this cap, so AuditionBarChoices should stay at or under it.
    /// </summary>
    public const int MaxAuditionBars = 8;
    public static readonly IReadOnlyList<int> AuditionBarChoices = new[] { 1, 2, 4, 8 };

    /// <summary>Optional DJ settings.</summary>
    public DjSettings? Dj { get; init; }

    public WorkTimeRecord WorkTime { get; init; }

    /// <summary>IDs of dismissed mix/FX suggestions.</summary>
    public IReadOnlyList<string> AutoMixDismissed { get; init; }

    /// <summary>Log of auto-mix decisions.</summary>
    public IReadOnlyList<string> AutoMixLog { get; init; }

    /// <summary>Bars rendered before the start of the selected range.</summary>
    public int PreRollBars { get; init; } = 0;

    /// <summary>Bars auditioned on each side of a transition.</summary>
    public int AuditionBars { get; init; } = DefaultAuditionBars;

    public string? EnergyProfile { get; init; }
}
