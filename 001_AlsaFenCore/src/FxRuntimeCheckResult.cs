namespace AlsaFen.Core;

/// <summary>Result of FX runtime self-check.</summary>
public sealed record FxRuntimeCheckResult(
    string TypeId,
    bool Ok,
    string Stage,
    string? Error,
    double Seconds,
    int Blocks,
    uint SampleRate,
    DateTimeOffset CheckedAt,
    bool Proxy = false,
    int Latency = 0,
    ulong Underruns = 0,
    ulong Dropped = 0);
