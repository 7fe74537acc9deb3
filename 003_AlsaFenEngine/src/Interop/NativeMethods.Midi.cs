/*
 * Layouts for MIDI input ports, received messages tagged with their source port and generation,
 * track and device routes, and a source key made of kind, channel and number.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)] internal unsafe struct NdMidiInputInfo { public fixed byte Id[256], Name[256]; public int Enabled, Connected, Midi2; }
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdMidiMessage { public byte Status, Data1, Data2, Kind; public uint Value; public fixed byte SourceId[256]; public ulong SourceGeneration; }
[StructLayout(LayoutKind.Sequential)] internal unsafe struct NdMidiRoute { public ulong TargetTrackId, TargetDeviceId, SourceTrackId; }
/// <summary>
/// Reserved pads the three bytes to eight.
/// </summary>
[StructLayout(LayoutKind.Sequential)] internal unsafe struct NdMidiSource { public byte Kind, Channel, Number; public fixed byte Reserved[5]; }
