using System.Text.Json.Serialization;

namespace AlsaFen.Core.Model;

/// <summary>
/// One pattern row: the pitch it plays, the name it shows, and optional per-row
/// steps, step length, swing and direction, plus mute and solo.
/// </summary>
public sealed record PatternRow(int Pitch, string Name)
{
    /// <summary>
    /// Null means the row has no value of its own, and null is left out of the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Steps { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? StepBeats { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Swing { get; init; }

    /// <summary>
    /// Left out when it is the default value, and read back as that default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatternDirection Direction { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Muted { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Solo { get; init; }

    /// <summary>Set when the row's name was given by hand.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CustomName { get; init; }
}
