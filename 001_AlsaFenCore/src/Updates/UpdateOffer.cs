namespace AlsaFen.Core.Updates;

/// <summary>
/// An update that is available - what the desktop shows, what the download persists.
/// </summary>
public sealed record UpdateOffer(string Version, long Build, string Url, long Size, string? Signature, string Notes);
