namespace AlsaFen.Core;

/// <summary>One file a render writes: the master mix when <paramref name="TrackId"/> is null,
/// otherwise that track's stem.</summary>
public sealed record RenderOutput(ulong? TrackId, string Path);
