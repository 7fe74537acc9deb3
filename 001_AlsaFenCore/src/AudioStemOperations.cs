namespace AlsaFen.Core;

/// <summary>
/// A hit point in an audio clip, in seconds and in beats, with its level.
/// </summary>
public sealed record AudioHitpoint(double Seconds, double Beat, bool Manual, double LevelDb);

/// <summary>
/// A request to change one audio clip's pitch, gain or repitch setting.
/// </summary>
/// <param name="PitchSemitones">Transposition in semitones. Negative lowers.</param>
/// <param name="GainDb">Clip gain in decibels.</param>
/// <param name="Repitch">
/// Whether a changed rate changes pitch with it, like speeding a tape up. Null leaves it as it is.
/// </param>
public sealed record AudioClipEdit(ulong TrackId, ulong ClipId, double? PitchSemitones = null, double? GainDb = null, bool? Repitch = null);
