namespace AlsaFen.Core.Music;

/// <summary>A loop's guessed tempo and length, with where the guess came from.</summary>
public sealed record LoopTempoGuess(double Bpm, double Beats, string Source, bool IsLoop);
