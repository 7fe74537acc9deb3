/*
 * Audio clip layout covering source region, fades, gain, warp, pitch, formant and beat-slicing
 * settings, plus gain and pitch points referenced by pointer and count.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct NdAudioClip
{
    public ulong SampleId;
    public double Start, Length, SourceStart, FadeIn, FadeOut;
    public float Gain;
    public int Reverse, Warp;
    public uint WarpMarkerCount;
    public nint WarpMarkers;
    public uint GainPointCount;
    public nint GainPoints;
    public double PitchSemitones;
    public uint Repitch, PitchPointCount;
    public nint PitchPoints;
    public double SourceSpanSeconds;
    public uint FadeInShape, FadeOutShape;
    public double FadeInCurve, FadeOutCurve;
    /// <summary>
    /// Each Reserved uint pairs with the uint before it, so the next double or pointer stays
    /// eight-byte aligned.
    /// </summary>
    public uint Formant, ReservedFormant;
    public double FormantBaseHz;
    public uint WarpMode;
    public uint BeatsLoop;
    public double BeatsPreserve, BeatsEnvelope;
    public uint HitpointCount, ReservedBeats;
    public nint Hitpoints;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NdClipGainPoint { public double Beat; public float Gain; public uint Reserved; }

[StructLayout(LayoutKind.Sequential)]
internal struct NdClipPitchPoint { public double Beat, Semitones; public uint Hold, Reserved; }
