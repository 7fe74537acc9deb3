namespace AlsaFen.Core;

/// <summary>
/// How the session's transport and a connected KeyStep keep time together: not at all, the
/// session sending MIDI clock to the keyboard, or the session following the keyboard's clock.
/// </summary>
public enum KeyStepSyncMode
{
    /// <summary>No clock is exchanged.</summary>
    Off,
    /// <summary>The session leads: it sends MIDI clock and transport to the KeyStep.</summary>
    Lead,
    /// <summary>The session follows the KeyStep's clock and transport.</summary>
    Follow,
}
