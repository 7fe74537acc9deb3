namespace AlsaFen.Core;

/// <summary>The parts of a sample's fit score, in fit's fixed part order.</summary>
public enum FitPart { Similarity, Key, Tempo, Masking, Kick, Bass, Surplus }
