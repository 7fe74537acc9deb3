using System.Collections.Generic;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>One column of the matrix — a Marker's musical section.</summary>
public sealed record MatrixColumn(
    ulong MarkerId, string Name, SectionKind Kind, double Start, double Length, double Energy, int Layers)
{
    /// <summary>End of the section in beats.</summary>
    public double End => Start + Length;

    /// <summary>
    /// This section's share of the piece's average arrangement fill — filled in by
    /// the projection from the structural critic's energy curve. <c>-1</c> for the
    /// old additive-only caption, which has the section span and no fill reading.
    /// </summary>
    public double Target { get; init; } = -1;

    /// <summary>
    /// Where <see cref="Target"/> came from — a band-derived value is sonically
    /// credible, a span-share fallback is not. Left at its default for the
    /// additive caption.
    /// </summary>
    public EnergyTargetSource TargetSource { get; init; }

    /// <summary>
    /// Integrated LUFS of this section's rendered master — filled in by the
    /// projection from the loudness profile. <c>-1</c> when loudness is unavailable
    /// (the additive caption) or the section is unrendered (LUFS is only defined
    /// over audible sound).
    /// </summary>
    public double Loudness { get; init; } = -1;
}

/// <summary>
/// One row — a lane. Collapsed folders form compound rows
/// (<c>/ Anthems / piano / strings /</c>).
/// </summary>
public sealed record MatrixRow(
    ulong TrackId, string Name, string Color, TrackType Type, int Depth, string Group,
    bool Locked, bool Disabled);

/// <summary>One cell — how much of this track is active in this section.</summary>
/// <param name="Fill">0..1 — the interval's overlap with the section, as a fraction.</param>
/// <param name="Density">
/// Per-layer activity fraction across the section, 0..1 each, outermost
/// (<see cref="MatrixRow.Group"/>) first — so it reads exactly like the track name
/// headers it sits under. One entry for a flat track, N for a nested track. Empty
/// when this reading carries no per-layer detail.
/// </param>
/// <param name="Automation">Automation events falling inside the cell.</param>
/// <param name="Deactivated">Deactivated events falling inside the cell.</param>
/// <param name="Notes">Note count for pitched tracks.</param>
public sealed record MatrixCell(
    double Fill, IReadOnlyList<double> Density,
    bool Automation, bool Deactivated, int Notes)
{
    /// <summary>Whether the track has <em>any</em> content in this section.</summary>
    public bool On => Fill > 1e-9;
}

/// <summary>
/// The arrangement matrix — columns are Markers, rows are lanes.
/// <para>
/// This is a <i>projection of a snapshot</i>. It is not stored and not persisted as a
/// file. It is recomputed when the document changes and handed to a renderer.
/// </para>
/// </summary>
public sealed record ArrangementMatrixData(
    IReadOnlyList<MatrixColumn> Columns,
    IReadOnlyList<MatrixRow> Rows,
    IReadOnlyList<IReadOnlyList<MatrixCell>> Cells)
{
    /// <summary>An empty matrix — a project with no Markers yet.</summary>
    public static readonly ArrangementMatrixData Empty = new([], [], []);

    /// <summary>Cell at <paramref name="row"/> × <paramref name="column"/>.</summary>
    public MatrixCell Cell(int row, int column) => Cells[row][column];

    /// <summary>Index of the row for <paramref name="trackId"/>, or <c>-1</c>.</summary>
    public int RowOf(ulong trackId)
    {
        // Linear scan, first match wins: with duplicate TrackIds only the earliest row is found.
        // On the Empty matrix the loop never runs and -1 comes back.
        for (int r = 0; r < Rows.Count; r++)
            if (Rows[r].TrackId == trackId) return r;
        // A track with no row (for example one folded away or absent from this snapshot) yields
        // -1, same as the column lookup.
        return -1;
    }

    /// <summary>Index of the column for <paramref name="markerId"/>, or <c>-1</c>.</summary>
    public int ColumnOf(ulong markerId)
    {
        // Linear scan, first match wins: if two columns share a MarkerId, later ones are never
        // returned. Cost is O(columns) per call, so resolving a MatrixEdit does one scan here and
        // one in RowOf.
        for (int c = 0; c < Columns.Count; c++)
            if (Columns[c].MarkerId == markerId) return c;
        // -1 is not a valid index, so check for it before passing the result to Cell;
        // Cells[row][column] with -1 throws rather than returning an empty cell.
        return -1;
    }
}

/// <summary>
/// One toggle — turn <paramref name="TrackId"/> on or off for the section at
/// <paramref name="MarkerId"/>.
/// </summary>
public readonly record struct MatrixEdit(ulong TrackId, ulong MarkerId, bool On);
