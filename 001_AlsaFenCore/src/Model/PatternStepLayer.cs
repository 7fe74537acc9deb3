namespace AlsaFen.Core.Model;

/// <summary>Which per-step layer to edit in the step grid.</summary>
public enum PatternStepLayer { Velocity, Offset, Length, Repeat, Pitch, Chance }
