namespace AlsaFen.Core;

/// <summary>
/// What a track is FOR in the arrangement: the part it plays. None is an undeclared role (the
/// arranger counts it as Synth); Mix is an unset stave, also counted as Synth.
/// </summary>
public enum TrackRole
{
    None,
    Kick, Snare, Clap, Hats, Cymbal, Toms, Perc, Drums, Loop,
    Bass, BassSub, BassSupport,
    Chords, Keys, Pad, Strings, Brass, Guitar, Pluck, Arp, Arpeggio, Lead, Synth,
    Vocal, Chop,
    Atmos, Ambience, Bed, BedCounter, Texture, Granular, Fx,
    Mix,
    /// <summary>Same as <see cref="None"/>: no role known.</summary>
    Unknown = None,
}
