namespace AlsaFen.Core.Model;

/// <summary>Where on a track a stem is tapped.</summary>
public enum StemTap { PostFader, PreFader }
