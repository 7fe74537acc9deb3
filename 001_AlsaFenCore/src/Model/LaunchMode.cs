namespace AlsaFen.Core.Model;

/// <summary>How a clip reacts to the launch button, mirroring Ableton's launch modes.</summary>
public enum LaunchMode
{
    /// <summary>Press starts it (with quantization); a second press stops it.</summary>
    Trigger,

    /// <summary>Plays only while held; stops immediately on release.</summary>
    Gate,

    /// <summary>Alternates between playing and stopped on each press.</summary>
    Toggle,

    /// <summary>Plays a set number of times then stops.</summary>
    Repeat,
}
