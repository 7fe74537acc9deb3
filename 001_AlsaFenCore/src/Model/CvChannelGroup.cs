namespace AlsaFen.Core.Model;

/// <summary>A contiguous run of a track's channels under one label — a mono feed, an L/R pair, a sidechain pair:
/// where it starts, how many channels it spans, whether it's stereo or a control-voltage run, and its names.</summary>
public sealed record CvChannelGroup(int First, int Count, bool Stereo, bool Cv, IReadOnlyList<string> Names);
