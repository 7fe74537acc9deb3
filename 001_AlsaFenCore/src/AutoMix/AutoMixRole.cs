namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The part a track plays in the mix. The drum roles come first, Kick through Drums, next to each
/// other; the order also breaks ties between guesses and is the order the roles are stored in.
/// </summary>
public enum AutoMixRole
{
    Kick,
    Snare,
    Hats,
    Percussion,
    Drums,
    Bass,
    Music,
    Pad,
    Lead,
    Atmos,
    Vocal,
    FX,
    Other,
}
