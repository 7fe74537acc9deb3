namespace AlsaFen.Core.Persistence;

/// <summary>The stored values of <see cref="AppSettings.GhostNotesSource"/>, where the piano roll's
/// ghost notes come from; the editor reads "selected" and "track", and any other value as all MIDI.</summary>
public static class GhostNoteSources
{
    /// <summary>No source chosen yet.</summary>
    public const string Off = "off";
}
