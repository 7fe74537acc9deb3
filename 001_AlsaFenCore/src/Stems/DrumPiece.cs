namespace AlsaFen.Core.Stems;

/// <summary>The drum kit's output pieces, in piece-id order. Values equal the piece id.</summary>
public enum DrumPiece { Kick, Snare, Clap, ClosedHat, OpenHat }
