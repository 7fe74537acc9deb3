using AlsaFen.Core.Editing;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
/// A device parameter picked for a rack macro knob, with its range,
/// touch count and ranking score.
/// </summary>
public sealed record SmartMacroPick(
    ulong DeviceId,
    DeviceParamInfo Info,
    string Name,
    double Min,
    double Max,
    int Touches,
    double Score)
{
    /// <summary>Macro knob this parameter is assigned to.</summary>
    public int Macro { get; init; }
}

/// <summary>The rack and the parameters picked for its macro knobs.</summary>
public sealed record SmartMacroBuild(
    ulong RackId,
    IReadOnlyList<SmartMacroPick> Macros);

/// <summary>
/// Smart Tempo result: the clip's tempo segments (more than one segment
/// means the tempo varies), its analysis confidence, and the beat grid
/// it implies.
/// </summary>
public sealed record SmartTempoResult(
    double Bpm,
    double Confidence,
    double FirstBeatSeconds,
    IReadOnlyList<TempoSegment> Segments,
    IReadOnlyList<double> Beats)
{
    /// <summary>True when tempo genuinely varies (multi-segment bank).</summary>
    public bool Varies => Segments.Count > 1;
}
