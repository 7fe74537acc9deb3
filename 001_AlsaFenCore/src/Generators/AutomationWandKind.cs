namespace AlsaFen.Core.Generators;

/// <summary>The shape the Automation wand produces.</summary>
public enum AutomationWandKind { Hold, Repeat, Trend, Gesture, Bridge }
