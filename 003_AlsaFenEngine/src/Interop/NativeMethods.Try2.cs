/*
 * A MIDI output port's UTF-8 id and name, with a MIDI 2 flag.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdMidiOutputInfo { public fixed byte Id[256], Name[256]; public int Midi2; }
