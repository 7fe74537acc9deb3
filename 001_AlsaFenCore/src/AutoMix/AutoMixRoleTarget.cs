namespace AlsaFen.Core.AutoMix;

/// <summary>
///     The per-role intent of an <see cref="AutoMixTemplate" />: the fader level, the azimuth, spread, distance,
///     height and width of the stereo image, and the <see cref="AutoMixPlane" /> the role is placed on.
/// </summary>
public sealed record AutoMixRoleTarget(
    double Level,
    double Azimuth,
    double Spread,
    double Distance,
    double Height,
    double Width,
    AutoMixPlane Plane);
