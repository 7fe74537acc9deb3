namespace AlsaFen.Engine;

/// <summary>Playback state of one DJ deck.</summary>
public readonly record struct DjDeckState(
    double Beat,
    double Length,
    double Tempo,
    double LoopStart,
    double LoopEnd,
    float Peak,
    bool Loaded,
    bool Playing,
    bool Loop,
    bool Cue);
