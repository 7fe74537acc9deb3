using Avalonia;
using Avalonia.Media;
using System;
using System.Buffers;
using System.Collections.Generic;

namespace AlsaFen.App.Infrastructure;

/// <summary>
/// A byte-budgeted, least-recently-used cache of per-pixel-column waveform statistics
/// (min/max/rms), with shift reuse: when the view translates by a whole number of pixel
/// columns (same zoom), the columns that moved into view are copied from a cached entry with a
/// nearly identical mapping instead of being recomputed.
///
/// Thread-affinity: this is confined to the UI thread. Backing arrays are pooled:
/// ArrayPool&lt;float&gt;.Shared, returned on eviction, removal or clear.
/// </summary>
public sealed class WaveformColumnCache
{
    /// <summary>Default byte budget for cached arrays + geometry accounting.</summary>
    public const long DefaultBudgetBytes = 64L << 20;

    /// <summary>Candidate window per series (same waveform, channel, zoom and direction): the
    /// matcher scans at most this many — the most recently inserted.</summary>
    private const int SeriesCandidates = 32;

    /// <summary>Fixed per-entry overhead charged against the budget.</summary>
    private const long EntryOverheadBytes = 256;

    /// <summary>Retained-size estimate per column for each attached geometry.</summary>
    private const long GeometryBytesPerColumn = 64;

    /// <summary>When disabled, every request is recomputed and nothing is kept beyond the entry just produced.</summary>
    public bool Enabled { get; set; } = true;
    public long BudgetBytes
    {
        get => _budget;
        set
        {
            // Negative values become 0, which evicts everything except while trimming is blocked.
            // Trimming runs immediately, so lowering the budget frees memory at once.
            _budget = Math.Max(0, value);
            Trim(null);
        }
    }

    /// <summary>Total accounted bytes: cached float arrays plus attached-geometry estimates.</summary>
    public long UsedBytes { get; private set; }

    /// <summary>Cached column runs currently held.</summary>
    public int Count => _entries.Count;

    public long Hits { get; private set; }
    public long Misses { get; private set; }
    public long Shifts { get; private set; }

    /// <summary>Clears the hit/miss/shift diagnostics.</summary>
    public void ResetStatistics()
    {
        Hits = Misses = Shifts = 0;
    }

    private readonly Dictionary<ColumnKey, WaveformColumns> _entries = new();
    private readonly Dictionary<SeriesKey, List<WaveformColumns>> _series = new();
    private readonly LinkedList<WaveformColumns> _lru = new();
    private long _budget = DefaultBudgetBytes;

    /// <summary>Releases every entry back to the pool.</summary>
    public void Clear()
    {
        foreach (var entry in _entries.Values) entry.ReturnBuffers();
        _entries.Clear();
        _series.Clear();
        _lru.Clear();
        UsedBytes = 0;
    }

    /// <summary>Evicts every entry of a waveform that is about to be mutated in place, so a
    /// cached entry cannot be reused against the changed signal.</summary>
    internal void Remove(Waveform waveform)
    {
        var node = _lru.First;
        while (node is not null)
        {
            // The next node is saved first, because Evict unlinks the current one.
            var next = node.Next;
            if (node.Value.Key.Serial == waveform.Serial) Evict(node.Value);
            node = next;
        }
    }

    /// <summary>Gets the columns for the view, reusing a cached entry when possible: exact key
    /// hit; else the best shift match in the same series (copy overlap, recompute the rest);
    /// else a full compute.</summary>
    internal WaveformColumns Get(Waveform waveform, int channel,
        double startSeconds, double secondsPerPixel, bool reverse, int columns, bool curve)
    {
        var key = new ColumnKey(waveform.Serial, channel, startSeconds, secondsPerPixel, columns, reverse, curve);
        if (Enabled && _entries.TryGetValue(key, out var exact))
        {
            Hits++;
            // An exact hit moves the entry to the front, so it becomes the last candidate for
            // eviction.
            if (exact.Node != _lru.First) { _lru.Remove(exact.Node!); _lru.AddFirst(exact.Node!); }
            return exact;
        }

        Misses++;
        var pool = ArrayPool<float>.Shared;
        // Curve entries hold a single buffer and use only MinBuffer. Rented arrays may be longer
        // than the number of columns, so every access is sliced to that count.
        var entry = curve
            ? new WaveformColumns(key, pool.Rent(columns), null, null)
            : new WaveformColumns(key, pool.Rent(columns), pool.Rent(columns), pool.Rent(columns));
        if (curve)
        {
            waveform.ComputeCurve(channel, startSeconds, secondsPerPixel, reverse,
                entry.MinBuffer.AsSpan(0, columns));
        }
        else
        {
            FillColumns(waveform, entry, key);
        }
        Insert(entry, key);
        return entry;
    }

    /// <summary>Fills a fresh entry's full-length buffers for the key: copies the overlap from a
    /// shift-matched cached entry when there is one, then computes only the uncovered ranges.</summary>
    private void FillColumns(Waveform waveform, WaveformColumns entry, ColumnKey key)
    {
        int columns = key.Columns;
        var min = entry.MinBuffer.AsSpan(0, columns);
        var max = entry.MaxBuffer.AsSpan(0, columns);
        var rms = entry.RmsBuffer.AsSpan(0, columns);
        var source = Enabled ? FindShifted(key) : (null, 0, 0, 0);

        if (source.Entry is null)
        {
            waveform.ComputeColumns(key.Channel, key.StartSeconds, key.SecondsPerPixel,
                key.Reverse, 0, min, max, rms);
            return;
        }

        Shifts++;
        ReadOnlySpan<float> sourceMin = source.Entry!.Min;
        // The source index is the destination index plus the shift, so the copy starts at from +
        // shift in the candidate and writes at from in the new entry.
        sourceMin.Slice(source.From + source.Shift, source.To - source.From)
            .CopyTo(min.Slice(source.From));
        ReadOnlySpan<float> sourceMax = source.Entry.Max;
        sourceMax.Slice(source.From + source.Shift, source.To - source.From)
            .CopyTo(max.Slice(source.From));
        ReadOnlySpan<float> sourceRms = source.Entry.Rms;
        sourceRms.Slice(source.From + source.Shift, source.To - source.From)
            .CopyTo(rms.Slice(source.From));
        // Columns before the overlap are still missing; this only happens when the shift is
        // negative.
        if (source.From > 0)
        {
            waveform.ComputeColumns(key.Channel, key.StartSeconds, key.SecondsPerPixel,
                key.Reverse, 0, min.Slice(0, source.From), max.Slice(0, source.From),
                rms.Slice(0, source.From));
        }
        if (source.To < columns)
        {
            // The fifth argument is the first column index, so the tail computes from the same
            // start and scale as a full compute would.
            waveform.ComputeColumns(key.Channel, key.StartSeconds, key.SecondsPerPixel,
                key.Reverse, source.To, min.Slice(source.To), max.Slice(source.To),
                rms.Slice(source.To));
        }
    }

    /// <summary>Returns the cached entry in the same series whose mapping differs from the key
    /// only by a whole-pixel translation and overlaps it most, with the shift and the overlap
    /// range, or a null entry.</summary>
    private (WaveformColumns? Entry, int Shift, int From, int To) FindShifted(ColumnKey key)
    {
        var series = new SeriesKey(key.Serial, key.Channel, key.SecondsPerPixel, key.Reverse);
        if (!_series.TryGetValue(series, out var candidates))
        {
            return (null, 0, 0, 0);
        }

        WaveformColumns? best = null;
        int bestShift = 0, bestFrom = 0, bestTo = 0;
        foreach (var candidate in candidates)
        {
            if (candidate.Key.Curve) continue;
            // Shift is how many columns the candidate sits ahead of the view; reverse flips the
            // sign. Example: candidate at 10.0 s, key at 10.5 s, 0.01 s per pixel gives a shift of
            // 50, so new column i reads candidate column i + 50.
            double shiftExact = (key.Reverse ? -1.0 : 1.0) * (key.StartSeconds - candidate.StartSeconds)
                                / key.SecondsPerPixel;
            double rounded = Math.Round(shiftExact);
            // A candidate qualifies only if its start differs from the key's by a whole number of
            // columns, within 1e-6 of a column, and the shift stays within 2^20 so the int cast
            // and the index sums that use it cannot overflow.
            if (Math.Abs(shiftExact - rounded) > 1e-6 || Math.Abs(rounded) > 1 << 20) continue;
            int shift = (int)rounded;
            int from = Math.Max(0, -shift);
            // The overlap is the key's columns [from, to) whose shifted index lands inside the
            // candidate. With shift 50, 800 columns in both, to = 750: columns 0..749 are copied
            // and 750..799 are computed. With no overlap, to <= from and the strict comparison
            // below never picks the candidate.
            int to = Math.Min(key.Columns, candidate.Count - shift);
            if (to - from > bestTo - bestFrom)
            {
                best = candidate;
                bestShift = shift;
                bestFrom = from;
                bestTo = to;
            }
        }
        return (best, bestShift, bestFrom, bestTo);
    }

    private void Insert(WaveformColumns entry, ColumnKey key)
    {
        // When disabled, the budget is treated as zero, so everything already held is evicted
        // before the new entry is added.
        if (!Enabled) Trim(null);
        entry.Node = _lru.AddFirst(entry);
        _entries[key] = entry;
        var series = new SeriesKey(key.Serial, key.Channel, key.SecondsPerPixel, key.Reverse);
        if (!_series.TryGetValue(series, out var list)) _series[series] = list = new List<WaveformColumns>(4);
        list.Add(entry);
        // Only the 32 most recently inserted entries of a series are scanned. An entry dropped
        // here stays in the cache and LRU and is still found by an exact key hit, but it is no
        // longer a shift source.
        if (list.Count > SeriesCandidates) list.RemoveAt(0);
        UsedBytes += entry.ArrayBytes + EntryOverheadBytes;
        // The entry just inserted is exempt, so a single entry larger than the budget is still
        // returned intact, and UsedBytes may stay over budget.
        Trim(entry);
    }

    /// <summary>Accounts an entry's geometry after tessellation/reuse changes and re-trims.</summary>
    internal void NoteGeometry(WaveformColumns entry)
    {
        // Geometry is charged per column and per attached geometry. Example: 800 columns with 2
        // geometries charges 800 * 64 * 2 = 102400 bytes. Only the difference from the previous
        // charge is applied.
        long newGeometry = entry.Count * GeometryBytesPerColumn * entry.GeometryCount;
        UsedBytes += newGeometry - entry.GeometryBytes;
        entry.GeometryBytes = newGeometry;
        Trim(entry);
    }

    private void Trim(WaveformColumns? keep)
    {
        long budget = Enabled ? _budget : 0;
        while (UsedBytes > budget)
        {
            var victim = _lru.Last;
            // Trimming stops at the kept entry rather than skipping past it. Entries that are more
            // recent than it survive, even if the cache is still over budget.
            if (victim is null || ReferenceEquals(victim.Value, keep)) break;
            Evict(victim.Value);
        }
    }

    private void Evict(WaveformColumns entry)
    {
        _entries.Remove(entry.Key);
        _lru.Remove(entry.Node!);
        entry.Node = null;
        var series = new SeriesKey(entry.Key.Serial, entry.Key.Channel, entry.Key.SecondsPerPixel, entry.Key.Reverse);
        if (_series.TryGetValue(series, out var list))
        {
            list.Remove(entry);
            if (list.Count == 0) _series.Remove(series);
        }
        // The subtraction must match what Insert and NoteGeometry added, so UsedBytes returns to
        // its prior value.
        UsedBytes -= entry.ArrayBytes + EntryOverheadBytes + entry.GeometryBytes;
        // The buffers go back to the shared pool last. The entry must not be read after eviction,
        // because the arrays may already be rented elsewhere.
        entry.ReturnBuffers();
    }

    /// <summary>Per-column identity: everything the pixel→sample mapping depends on.</summary>
    internal readonly record struct ColumnKey(
        long Serial,
        int Channel,
        double StartSeconds,
        double SecondsPerPixel,
        int Columns,
        bool Reverse,
        bool Curve);

    private readonly record struct SeriesKey(long Serial, int Channel, double SecondsPerPixel, bool Reverse);
}
