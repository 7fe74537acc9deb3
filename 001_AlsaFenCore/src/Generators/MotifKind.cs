namespace AlsaFen.Core.Generators;

/// <summary>What kind of material the analysed selection is made of, which decides what it is allowed to
/// become.</summary>
public enum MotifKind { Gate, Arpeggio, Chords, Bass, Melody, Drums }
