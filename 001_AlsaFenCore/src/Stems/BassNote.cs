namespace AlsaFen.Core.Stems;

/// <summary>One detected bass note: start and end in seconds, MIDI pitch, and level in dB.</summary>
public sealed record BassNote(double Start, double End, int Pitch, double LevelDb);
