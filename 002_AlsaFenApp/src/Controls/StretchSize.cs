namespace AlsaFen.App.Controls;

/// <summary>
/// The Transpose/Stretch grain sizes its synced "size" parameter steps through, in beats from a
/// quarter beat to sixteen.
/// </summary>
public enum StretchSize { Quarter, Half, One, Two, Four, Eight, Sixteen }
