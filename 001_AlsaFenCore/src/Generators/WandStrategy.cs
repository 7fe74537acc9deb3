namespace AlsaFen.Core.Generators;

/// <summary>How the wand's matrix actually decides a moment's note.</summary>
public enum WandStrategy
{
    /// <summary>Tile the selection's own motif, octave-shifted by the amplitude (today's behaviour).</summary>
    Repeat,
    /// <summary>Walk the harmonic envelope, one motif voice at a time, with velocity arcing over the run.</summary>
    ArpCycle,
    /// <summary>Choose the next note from a first-order chain learned from the selection.</summary>
    Markov,
    /// <summary>Hold the previously chosen note, extended, apart from strong change-of-position cues.</summary>
    Chain,
}
