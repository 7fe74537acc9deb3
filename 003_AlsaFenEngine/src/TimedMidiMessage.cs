namespace AlsaFen.Engine;

/// <summary>
/// A three-byte message stamped with a beat; the optional Value travels alongside.
/// </summary>
public readonly record struct TimedMidiMessage(
    double Beat,
    byte Status,
    byte Data1,
    byte Data2
)
{
    /// <summary>
    /// Optional payload for meta-control messages whose value is
    /// carried outside the data bytes.
    /// Default null — every other message shape leaves this unset
    /// and existing call sites compile unchanged.
    /// </summary>
    public uint? Value { get; init; }
}
