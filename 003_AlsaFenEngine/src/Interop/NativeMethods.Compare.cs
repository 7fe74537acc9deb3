/*
 * Sequential layouts for a modulation link from a source device output to a target device
 * parameter, and for match EQ capture status.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct NdModulation {
    public ulong Id, SourceTrackId, SourceDeviceId, TargetTrackId, TargetDeviceId;
    public uint Param;
    public float Depth;
    public uint SourceOutput, Mode;
    public float RangeMin, RangeMax;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NdMatchEqStatus { public int Running, Sidechain; public float ReferenceSeconds, InputSeconds; }
