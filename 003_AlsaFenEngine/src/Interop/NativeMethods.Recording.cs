/*
 * A recorded MIDI event stamped with beat and track, and a recorded audio take with its file path,
 * beat span, format, overflow flag and timing points.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct NdRecordedMidi { public double Beat; public ulong TrackId; public byte Status, Data1, Data2, Kind; public uint Value; }

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdRecordedTake
{
    public fixed byte Path[1024];
    public double StartBeat;
    public ulong Frames, TrackId;
    public uint SampleRate, Channels;
    public int Overflow;
    public uint TimingIncomplete;
    public double EndBeat;
    public NdTakeTimePoint* TimingPoints;
    public uint TimingPointCount, TimingReserved;
}
