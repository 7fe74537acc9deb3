using System.Collections.Generic;

namespace AlsaFen.Engine;

/// <summary>
/// A descriptor for an audio clip, containing information about the sample, start time, length, source start time, and fade in/fade out times.
/// </summary>
public readonly record struct AudioClipDescriptor(
    ulong SampleId,
    double Start,
    double Length,
    double SourceStart = 0.0,
    double FadeIn = 0.0,
    double FadeOut = 0.0,
    float Gain = 1.0f,
    bool Reverse = false,
    bool Warp = false,
    IReadOnlyList<(double Beat, double Seconds)>? WarpMarkers = null,
    IReadOnlyList<(double Beat, float Gain)>? GainEnvelope = null,
    double PitchSemitones = 0.0,
    bool Repitch = false,
    IReadOnlyList<(double Beat, double Semitones, bool Hold)>? PitchEnvelope = null,
    double SourceSpanSeconds = -1.0,
    AudioFadeShape FadeInShape = AudioFadeShape.Linear,
    AudioFadeShape FadeOutShape = AudioFadeShape.Linear,
    double FadeInCurve = 0.0,
    double FadeOutCurve = 0.0,
    bool Formant = false,
    double FormantBaseHz = 0.0,
    WarpMode WarpMode = WarpMode.Complex,
    double BeatsPreserve = 0.0,
    BeatsLoop BeatsLoop = BeatsLoop.Off,
    double BeatsEnvelope = 1.0,
    IReadOnlyList<double>? Hitpoints = null);
