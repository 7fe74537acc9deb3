namespace AlsaFen.Core;

/// <summary>
/// Where a track's role came from. A track carries a deliberate role;
/// the track's name, when no role is set, is only a HEURISTIC — a guess
/// with its evidence, never a stored fact. A deliberate choice is never
/// silently overridden.
/// </summary>
public enum TrackRoleSource
{
    /// <summary>No role, no name, nothing to say.</summary>
    None,
    /// <summary>The stored pick — the one answer a user owns.</summary>
    Stored,
    /// <summary>A whole-token match in the track's editable name.</summary>
    Keyword,
    /// <summary>The track's name is exactly a role's name.</summary>
    Name,
    /// <summary>A word in the file name of one of the track's samples.</summary>
    FileName,
    /// <summary>A word in the name of the track's instrument plug-in, or its drum rack.</summary>
    Instrument,
    /// <summary>The rhythm and range of the track's notes.</summary>
    Notes,
    /// <summary>The sound of the track's samples.</summary>
    Audio,
}

/// <summary>Role plus where the guess came from (so UI can say so, and the
/// resolver can refuse to let a guess outrank a choice).</summary>
public sealed record TrackRoleGuess(TrackRole Role, TrackRoleSource Source,
    /// <summary>0..1.</summary>
    double Confidence,
    /// <summary>The keyword that matched ("kick"), or "" when stored/none
    /// — a bare token, never a path.</summary>
    string Evidence)
{
    /// <summary>
    /// The shared "nothing known" value: no role, no source, zero confidence and no evidence, so
    /// Known is false.
    /// </summary>
    public static readonly TrackRoleGuess Unknown = new(TrackRole.None,
        TrackRoleSource.None, 0, "");

    /// <summary>Has a role to show, stored or guessed.</summary>
    public bool Known => Role != TrackRole.None;
}
