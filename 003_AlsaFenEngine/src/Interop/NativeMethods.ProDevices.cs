/*
 * Impulse response metadata held in fixed UTF-8 buffers with loaded and building flags, and one
 * entry in a list of built-in impulses.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdImpulseInfo
{
    public fixed byte Reference[1024];
    public fixed byte Name[256];
    public fixed byte Error[256];
    public uint Channels, SourceRate;
    public double Seconds;
    public int Loaded, Building;
}

[StructLayout(LayoutKind.Sequential)] internal unsafe struct NdFactoryImpulse { public fixed byte Id[64], Name[64], Category[32]; public uint Channels; public float Seconds; }
