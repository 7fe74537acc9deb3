namespace AlsaFen.Core.Model;

/// <summary>What an editor pitch ladder is showing.</summary>
public enum MusicalScaleKind
{
    /// <summary>
    /// Scales the pitch ladder can show; Chromatic shows every semitone.
    /// </summary>
    Chromatic, Major, Minor, MajorPentatonic, MinorPentatonic, Dorian, Phrygian,
    Lydian, Mixolydian, Locrian, HarmonicMinor, MelodicMinor, Blues,
}
