namespace AlsaFen.Core.Model;

/// <summary>Step direction in a <see cref="StepPattern"/>.</summary>
public enum PatternDirection { Forward, Backward, PingPong, Random }
