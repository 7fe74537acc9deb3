/*
 * Keeps the tag filter and the tag chips shown over a sample folder. Every tag change goes through
 * TagStore, TagSamples or ResetSampleTags, which bump _tagRevision and call Refresh, and Refresh
 * in turn calls RefreshTagChips. The chips are recounted only when the folder or the revision
 * differs from _chipSource; otherwise the cached _tagCounts is reused. Active filter tags come
 * first as selected chips, followed by the most used other tags up to MaxTagChips.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.ViewModels;

// Tags: chips over the sample list, and keeping results in step when a tag
// is added or removed.
public sealed partial class BrowserViewModel : ObservableObject
{
    /// <summary>
    /// The active filter tags, normalised and unique ignoring case; SampleItems keeps only files
    /// that carry every one of them.
    /// </summary>
    readonly List<string> _tagFilter = [];
    /// <summary>
    /// Tag counts for the folder and revision stored in _chipSource.
    /// </summary>
    Dictionary<string, int> _tagCounts = new(StringComparer.OrdinalIgnoreCase);
    SampleTagStore _tagStore = SampleTagStore.Default;
    public ObservableCollection<TagChip> TagChips { get; } = new();

    public SampleTagStore TagStore
    {
        get => _tagStore;
        set
        {
            _tagStore = value;
            // The revision bump forces a recount, since the new store may tag files differently.
            _tagRevision++;
            Refresh();
        }
    }
    public IReadOnlyList<string> TagFilter => _tagFilter;
    public bool IsSampleSection => Category == BrowserCategory.Samples;
    public bool HasTagChips => TagChips.Count > 0;

    /// <summary>
    /// Tags are read relative to the section's root only in a Samples section, and with no root
    /// elsewhere.
    /// </summary>
    public IReadOnlyList<string> TagsOf(string path) =>
        TagStore.Tags(path, _section.Category == BrowserCategory.Samples ? _section.Key : null);
    public void ToggleTag(string tag)
    {
        var normal = SampleTags.Normalize(tag);
        // RemoveAll returns 0 when the tag was not active, and only then is it added, so each call
        // flips the tag on or off.
        if (_tagFilter.RemoveAll(t => string.Equals(t, normal, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            _tagFilter.Add(normal);
        }
        Raise(nameof(TagFilter));
        Refresh();
    }
    public void SetTagFilter(IEnumerable<string> tags)
    {
        _tagFilter.Clear();
        // Tags that normalise to nothing are dropped, and tags differing only in case collapse to
        // the first one.
        _tagFilter.AddRange(tags.Select(SampleTags.Normalize).Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        Raise(nameof(TagFilter));
        Refresh();
    }
    public void TagSamples(IEnumerable<string> paths, IEnumerable<string> add, IEnumerable<string> remove)
    {
        TagStore.Apply(paths, add, remove);
        _tagRevision++;
        Refresh();
    }
    public void ResetSampleTags(IEnumerable<string> paths)
    {
        TagStore.Reset(paths);
        _tagRevision++;
        Refresh();
    }

    void RefreshTagChips()
    {
        var chips = new List<TagChip>();
        // Outside a readable sample folder, chips stays empty, and the shown chips are then
        // cleared below.
        if (_section.Category == BrowserCategory.Samples && SampleFolder is { } folder && Directory.Exists(folder))
        {
            // Counts for this folder, recounted only when the folder or the tags change.
            if (_chipSource != (folder, _tagRevision))
            {
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Counts cover at most 1000 audio and MIDI files under the folder, so chips on a
                // huge tree are partial.
                foreach (var path in EnumerateCandidateAudioFiles(folder, 1000, withMidi: true))
                {
                    // Each file adds 1 to each of its tags.
                    foreach (var tag in TagStore.Tags(path, _section.Key)) { counts[tag] = counts.GetValueOrDefault(tag) + 1; }
                }
                _tagCounts = counts; _chipSource = (folder, _tagRevision);
            }
            // Active filter tags always lead, even with a count of 0 when no file in the folder
            // carries them.
            foreach (var tag in _tagFilter)
            {
                chips.Add(new TagChip(tag, _tagCounts.GetValueOrDefault(tag), true));
            }
            // The remaining slots go to the most used tags, ties broken alphabetically; with 2
            // active tags, up to 22 more are shown.
            chips.AddRange(_tagCounts
                .Where(c => !_tagFilter.Contains(c.Key, StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.CurrentCultureIgnoreCase)
                .Take(Math.Max(0, MaxTagChips - chips.Count))
                .Select(c => new TagChip(c.Key, c.Value, false)));
        }
        // When the new chips equal the shown ones, the collection is left alone and no change
        // events fire.
        if (chips.SequenceEqual(TagChips))
        {
            return; // the same chips: leave the list as it is
        }
        TagChips.Clear();
        foreach (var chip in chips) { TagChips.Add(chip); }
        Raise(nameof(HasTagChips));
    }
    /// <summary>
    /// At most four tags lead the detail, as "a, b, c, d · ".
    /// </summary>
    static string TagPrefix(IReadOnlyList<string> tags) =>
        tags.Count == 0 ? "" : string.Join(", ", tags.Take(4)) + " · ";
    static string FileDetail(string path)
    {
        long size = 0;
        try
        {
            // The size stays 0 when reading the file's length throws an IOException.
            size = new FileInfo(path).Length;
        }
        catch (IOException)
        {
        }
        // For example, a 1572864-byte WAV file gives "WAV · 1.5 MB".
        return $"{Path.GetExtension(path).TrimStart('.').ToUpperInvariant()} · {size / 1024d / 1024d:0.0} MB";
    }
    public const int MaxTagChips = 24;
    (string, int)? _chipSource;
    /// <summary>
    /// Bumped on every tag change; together with the folder it forms the _chipSource key that
    /// decides when chips are recounted.
    /// </summary>
    int _tagRevision;
}
