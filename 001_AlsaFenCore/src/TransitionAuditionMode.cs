namespace AlsaFen.Core;

/// <summary>Which transitions an audition plays: all, the unreviewed ones, the ones marked weak,
/// or those into or out of a drop.</summary>
public enum TransitionAuditionMode { All, Unreviewed, Weak, Drops }
