namespace AlsaFen.Core;

/// <summary>
/// One entry of the auto-naming plan (<see cref="DawSession.AutoNamePlan"/>): the track, the name
/// it has now, the name and color it would get, and the role reading behind them with its source
/// and evidence.
/// </summary>
public sealed record TrackNameSuggestion(
    ulong TrackId,
    string CurrentName,
    string Name,
    string Color,
    TrackRole Role,
    TrackRoleSource Source,
    string Evidence);
