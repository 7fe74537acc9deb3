/*
 * Received MIDI system and extended messages carried as raw bytes with their source, generation
 * and receive time, plus capture clock state and captured channel events. Each raw message's Bytes
 * buffer holds up to 4096 bytes.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdMidiSystemMessage { public ulong Generation; public double ReceivedSeconds; public uint Size; public byte Group; public fixed byte Reserved[3]; public fixed byte SourceId[256]; public fixed byte Bytes[4096]; }

[StructLayout(LayoutKind.Sequential)] internal unsafe struct NdMidiCaptureState { public double Clock; public ulong Generation, Dropped; public double Seconds; }

/// <summary>
/// Reserved pads Kind to eight bytes, so the struct ends on an eight-byte boundary at 56 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdCapturedMidi { public double Clock, Beat; public ulong TrackId, Generation; public byte Status, Data1, Data2, Playing; public uint Value; public double Seconds; public byte Kind; public fixed byte Reserved[7]; }

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdMidiExtendedMessage { public ulong Generation; public double ReceivedSeconds; public uint Size; public byte Group, Kind, StreamId, Reserved; public fixed byte SourceId[256]; public fixed byte Bytes[4096]; }
