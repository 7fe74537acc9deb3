namespace AlsaFen.Core.Model;

/// <summary>What covers a gap between two filled sections. Off if a long gap is meant to be a breath.</summary>
public enum SceneTransitionStyle { Off, Fill, Riser, Cut, Swell }
