namespace AlsaFen.Core;

using System.Collections.Immutable;

/// <summary>
/// A time range carried by a clip-time selection.
/// </summary>
/// <param name="From">Selection start, in seconds.</param>
/// <param name="To">Selection end, in seconds.</param>
/// <param name="TrackIds">The tracks the selection covers.</param>
public sealed record ClipTimeSelection(double From, double To, ImmutableList<ulong> TrackIds);
