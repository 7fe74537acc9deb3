/*
 * Engine start settings led by StructSize, and two-channel peak, RMS and true-peak meters.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

internal struct NdEngineConfig
{
    public uint StructSize, SampleRate, MaxBlockSize, OutputChannels;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdMeter
{
    public fixed float Peak[2], Rms[2], TruePeak[2];
}
