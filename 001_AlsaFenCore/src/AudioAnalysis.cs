namespace AlsaFen.Core;

/// <summary>Pitch detection together with loudness.</summary>
public sealed record AudioAnalysis(int? MidiNote, double Confidence, double RmsDb) {
    /// <summary>
    /// Midi note 61 gives pitch class 1; null when no pitch was detected.
    /// </summary>
    public int? PitchClass => MidiNote is { } note ? note % 12 : null;
}
