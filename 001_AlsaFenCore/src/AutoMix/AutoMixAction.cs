namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Set a stem's fader to exactly <paramref name="Db"/>.
/// </summary>
public sealed record AutoMixSetFader(ulong TrackId, double Db) : AutoMixAction(TrackId);

/// <summary>Move a stem's fader by <paramref name="Db"/> (positive or negative).</summary>
public sealed record AutoMixOffsetVolume(ulong TrackId, double Db) : AutoMixAction(TrackId);

/// <summary>
/// Set any subset of a stem's placement parameters; each value is optional
/// so a plan can edit azimuth without re-asserting distance and so on.
/// </summary>
public sealed record AutoMixSetPlace(
    ulong TrackId,
    double? Azimuth = null,
    double? Distance = null,
    double? Height = null,
    double? Width = null,
    double? Room = null) : AutoMixAction(TrackId);
