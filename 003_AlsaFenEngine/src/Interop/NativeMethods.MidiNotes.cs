/*
 * Note and per-note expression layouts. The Reserved bytes pad after Velocity16 and after Kind, so
 * each following double starts on an eight-byte boundary.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdNote { public double Start, Duration; public byte Pitch, Velocity, VelocityRange, Channel; public ushort Velocity16; public fixed byte Reserved[2]; public double Chance; }

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdNoteExpression { public uint Note; public byte Kind; public fixed byte Reserved[3]; public double Time, Value; }
