/*
 * A loop's length in frames, with its sample rate, beats and tempo.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct NdLooperLoop { public uint Frames; public double SampleRate, Beats, Tempo; }
