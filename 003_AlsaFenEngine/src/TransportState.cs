namespace AlsaFen.Engine;

// Immutable snapshot of transport + clock state.
public readonly record struct TransportState(
    double Beat,
    double Seconds,
    double Tempo,
    int Numerator,
    int Denominator,
    bool Playing,
    bool Recording,
    bool CountingIn,
    double CountInRemaining,
    int CountInBars,
    bool LoopEnabled,
    double LoopStart,
    double LoopEnd,
    bool Metronome,
    double MetronomeGain,
    ulong SampleTime,
    bool LoopSkip = false,
    double ClockBeat = 0,
    ulong TimelineRevision = 0);
