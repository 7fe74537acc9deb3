namespace AlsaFen.Core;

/// <summary>
/// Where one track sits in the renderer's sound space.
/// </summary>
public sealed record MixSpaceObject(ulong TrackId, string Name, double Azimuth, double Distance, double Height, double Width, double[] Bands);

/// <summary>
/// A spot no object occupies.
/// </summary>
public sealed record MixSpaceFreeSpot(double Azimuth, double Distance);
