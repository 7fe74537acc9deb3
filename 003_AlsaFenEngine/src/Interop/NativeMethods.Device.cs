/*
 * Native layouts for an effect instance with its rack, chain and key and velocity zone, a single
 * editor parameter change, and parameter metadata stored in fixed UTF-8 arrays.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdEffectDesc {
    public ulong Id;
    public fixed byte TypeId[256];
    public int Bypass;
    public uint Kind;
    public ulong RackId, ChainId;
    public uint ZoneEnabled;
    public byte KeyLow, KeyHigh, VelocityLow, VelocityHigh, KeyFadeLow, KeyFadeHigh, VelocityFadeLow, VelocityFadeHigh;
    public uint ClipSlot, Reserved;
}

/// <summary>
/// This struct has no StructLayout attribute, but C# structs default to sequential layout.
/// </summary>
internal struct NdEditorParamChange { public uint Index; public float Value; }

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdParamInfo {
    public fixed byte Id[32], Name[64], Unit[16];
    public float Min, Max, DefaultValue;
    public uint Kind;
    public int Logarithmic;
    public uint EnumCount;
    /// <summary>
    /// Twelve 16-byte label slots share one inline array.
    /// </summary>
    public fixed byte EnumLabels[12 * 16];
}
