namespace AlsaFen.Core.Model;

/// <summary>
/// One track's spot in a saved Mix Space scene or layout: azimuth in degrees (-90..90), distance
/// (0.5..40), height (-2..4) and width (0..2), the same ranges as <see cref="MixSpaceLayout"/>.
/// </summary>
public sealed record MixSpaceScenePlace(double Azimuth, double Distance, double Height, double Width);
