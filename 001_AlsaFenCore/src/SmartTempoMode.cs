namespace AlsaFen.Core;

/// <summary>Which side gives way when an audio clip's detected tempo differs from the project's.</summary>
public enum SmartTempoMode
{
    /// <summary>The project takes the clip's tempo (and tempo map).</summary>
    AdaptProject,
    /// <summary>The clip is warped to play at the project's tempo.</summary>
    AdaptAudio,
}
