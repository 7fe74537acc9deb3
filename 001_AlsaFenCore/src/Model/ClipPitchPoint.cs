namespace AlsaFen.Core.Model;

/// <summary>One point on an audio clip's repitch curve: a semitone offset at a beat from the clip's own
/// start. A Hold point keeps its pitch flat up to the next point instead of gliding to it.</summary>
public sealed record ClipPitchPoint(double Beat, double Semitones, bool Hold = false);
