/*
 * Names seventeen chord qualities: triads, suspensions, sixths, sevenths and ninths.
 */
namespace AlsaFen.Core.Model;

public enum ChordQuality
{
    Major, Minor, Diminished, Augmented, Sus2, Sus4,
    Major7, Minor7, Dominant7, HalfDiminished7, Diminished7,
    Major6, Minor6, Add9, Dominant9, Major9, Minor9,
}
