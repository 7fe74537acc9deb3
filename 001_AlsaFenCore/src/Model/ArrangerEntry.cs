namespace AlsaFen.Core.Model;

/// <summary>
/// A scheduled playback block: a section (see <see cref="ArrangementMarker"/> with a `Length`) played `Repeats`
/// times in a row. The set is an ordered list of these.
/// </summary>
public sealed record ArrangerEntry(ulong SectionId, int Repeats = 1);
