namespace AlsaFen.Core.Model;

/// <summary>How a track retunes its notes. Off keeps fixed steps; Mpe retunes each note on its own
/// member channel; PitchBend bends the whole track.</summary>
public enum TuningRetune { Off, Mpe, PitchBend }
