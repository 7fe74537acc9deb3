using System.Text.Json.Serialization;

namespace AlsaFen.Core.Model;

/// <summary>
/// A single keyboard/velocity mapping zone with configurable fade regions on each edge.
/// <br/>
/// <br/>Velocity ranges from 0-127.
/// </summary>
public record MidiZoneModel(
    int KeyLow = 0,
    int KeyHigh = 127,
    int VelocityLow = 1,
    int VelocityHigh = 127,
    int KeyFadeLow = 0,
    int KeyFadeHigh = 0,
    int VelocityFadeLow = 0,
    int VelocityFadeHigh = 0)
{
    /// <summary>True when this zone spans the entire key and velocity range with no fade regions (legacy full-range channel behavior).</summary>
    [JsonIgnore]
    public bool IsFull =>
        KeyLow <= 0 && KeyHigh >= 127 &&
        VelocityLow <= 0 && VelocityHigh >= 127 &&
        KeyFadeLow <= 0 && KeyFadeHigh <= 0 &&
        VelocityFadeLow <= 0 && VelocityFadeHigh <= 0;
}

/// <summary>
/// Positional record: the serializer reads and writes these as camelCase properties through
/// ChannelPresetJsonContext. The four ulong fields and Steps carry no range checks here; LfoRate
/// and LfoDepth stay null unless set, and nulls are written as JSON null.
/// </summary>
public record ModulationModel(
    ulong PolyAftertouch,
    ulong CC,
    ulong NoteBend,
    ulong Aftertouch,
    ulong Steps,
    string? Id,
    double GlideRate,
    int RampRate,
    double? LfoRate = null,
    double? LfoDepth = null);
