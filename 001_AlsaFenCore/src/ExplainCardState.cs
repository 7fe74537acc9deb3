namespace AlsaFen.Core;

/// <summary>An Explain card's state: the device changes the sound, makes no measurable change,
/// is off, or was not measured.</summary>
public enum ExplainCardState { Changes, NoChange, Off, Skipped }
