namespace AlsaFen.Core.Model;

/// <summary>Where on a track a stem is tapped (ADR 0079 §9).</summary>
public enum StemTap { PostFader, PreFader }
