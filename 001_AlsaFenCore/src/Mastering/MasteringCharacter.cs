namespace AlsaFen.Core.Mastering;

/// <summary>The colour a master's filter stage is voiced in. One character is active at a time. The engine's
/// string ids — <c>clean</c>/<c>warm</c>/<c>punch</c>/<c>open</c> — are a contract, so they must not move.</summary>
public enum MasteringCharacter
{
    /// <summary>
    /// The EnumMember values are the engine's string ids, so members may be renamed but these
    /// strings must stay the same.
    /// </summary>
    [System.Runtime.Serialization.EnumMember(Value = "clean")] Clean,
    [System.Runtime.Serialization.EnumMember(Value = "warm")] Warm,
    [System.Runtime.Serialization.EnumMember(Value = "punch")] Punch,
    [System.Runtime.Serialization.EnumMember(Value = "open")] Open,
}
