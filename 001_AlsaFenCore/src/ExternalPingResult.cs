namespace AlsaFen.Core;

/// <summary>External (second-device) audio latency measurement result.</summary>
public sealed record ExternalPingResult(int LoopSamples, int DriverSamples, double HardwareMs);
