namespace AlsaFen.Core.Persistence;

/// <summary>
/// A project, clip package, preset or MIDI file that cannot be read as one: not the format, saved by
/// a newer version, or damaged. The message is meant for the user.
/// </summary>
public sealed class ProjectFormatException : Exception
{
    public ProjectFormatException(string message) : base(message) { }

    public ProjectFormatException(string message, Exception? inner) : base(message, inner) { }
}
