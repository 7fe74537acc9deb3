/*
 * Stores drawn waveform strokes and merges each new stroke into the existing list. Apply validates
 * the stroke and folds every same-channel edit it overlaps or abuts into one edit, with the stroke
 * written last. It returns the list sorted by channel, then frame. SourceKey appends a content
 * hash to the path; the hash is cached per list instance.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace AlsaFen.Core.Model;

/// <summary>
/// A drawn sample stroke: one channel, a start frame inside the clip's visible
/// window and the values replacing [Frame, End).
/// </summary>
public sealed record SampleEdit(int Channel, long Frame, ImmutableArray<float> Values)
{
    public long End => Frame + Values.Length;
    public bool Equals(SampleEdit? other) =>
        other is not null && Channel == other.Channel && Frame == other.Frame
                          && Values.AsSpan().SequenceEqual(other.Values.AsSpan());
    /// <summary>
    /// Hashes only the length, not the values, which stays consistent with the element-wise Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Channel, Frame, Values.Length);
}

/// <summary>Merges a stroke with the existing ones: overlapping or touching strokes of the
/// same channel collapse into one continuous edit, later values winning where they cross.</summary>
public static class SampleEditing
{
    public const long MaxFrames = 4_000_000;

    public static ImmutableList<SampleEdit> Apply(
        ImmutableList<SampleEdit> edits, SampleEdit stroke)
    {
        if (stroke.Channel < 0 || stroke.Frame < 0 || stroke.Values.IsDefaultOrEmpty)
            throw new ArgumentException("A waveform stroke needs a channel, a frame >= 0 and values.");
        foreach (var v in stroke.Values)
            if (!float.IsFinite(v) || Math.Abs(v) > 4f)
                throw new ArgumentException("Drawn sample values must be finite, within ±4.");
        // Inclusive bounds also catch edits that only abut the stroke. For example, an edit at
        // [10,20) and a stroke at [20,25) merge into one edit at frame 10 with 15 values.
        var touching = edits.Where(e => e.Channel == stroke.Channel
                                     && e.Frame <= stroke.End && e.End >= stroke.Frame).ToList();
        var start = touching.Select(e => e.Frame).Append(stroke.Frame).Min();
        var merged = new float[touching.Select(e => e.End).Append(stroke.End).Max() - start];
        // Every touching edit overlaps or abuts the stroke, so the union has no gap. Older edits
        // are copied first and the stroke last, so the stroke's values win.
        foreach (var old in touching) old.Values.AsSpan().CopyTo(merged.AsSpan((int)(old.Frame - start)));
        stroke.Values.AsSpan().CopyTo(merged.AsSpan((int)(stroke.Frame - start)));
        var result = edits.RemoveAll(touching.Contains)
            .Add(new SampleEdit(stroke.Channel, start, ImmutableCollectionsMarshal.AsImmutableArray(merged.ToArray())))
            .Sort((a, b) => a.Channel == b.Channel ? a.Frame.CompareTo(b.Frame) : a.Channel.CompareTo(b.Channel));
        // The limit counts all channels together and is checked after merging, so a stroke that
        // pushes the total past it is rejected.
        if (result.Sum(static e => (long)e.Values.Length) > MaxFrames)
            throw new ArgumentException("Too many drawn samples in one clip.");
        return result;
    }

    /// <summary>
    /// Caches the computed key per list instance, so repeated lookups for the same list skip
    /// rehashing.
    /// </summary>
    static readonly ConditionalWeakTable<ImmutableList<SampleEdit>, string> Keys = new();

    /// <summary>Source cache key for a path plus edits (edit contents, frames and order).</summary>
    public static string SourceKey(string path, ImmutableList<SampleEdit> edits)
        => edits.Count == 0 ? path : path + "#edits:" + Keys.GetValue(edits, Hash);

    static string Hash(ImmutableList<SampleEdit> edits)
    {
        var hc = new HashCode();
        foreach (var e in edits)
        {
            hc.Add(e.Channel);
            hc.Add(e.Frame);
            hc.Add(e.Values.Length);
            foreach (var v in e.Values) hc.Add(BitConverter.SingleToInt32Bits(v));
        }
        long content = 17;
        foreach (var e in edits)
            foreach (var v in e.Values)
                content = content * 31 + BitConverter.SingleToInt32Bits(v) + e.Frame;
        return $"{edits.Count}-{hc.ToHashCode():x8}-{content:x16}";
    }
}
