/*
 * Holds the browser column's state: the shown section, the folder or vendor open in it, the search
 * text, favorites, sample places, plug-in filters, the sample preview and plug-in picture taking.
 * Each setter changes state, raises its change notifications and then calls Refresh, which
 * rebuilds Items from the current section. Most choices live in _owner.Settings and are written
 * with SaveSettings as they change. Asynchronous work records the request it started for in a
 * field (_previewRequest, _previewing, _pictureRun) and checks that field after each await, so
 * only the latest request applies its result.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;

namespace AlsaFen.App.ViewModels;

/// <summary>
/// The browser column: built-in devices, plug-ins, presets, and the
/// user's own folders of samples, with a filter box on top.
/// </summary>
public sealed partial class BrowserViewModel : ObservableObject
{
    readonly MainViewModel _owner;
    readonly PluginCatalog _catalog;
    /// <summary>
    /// The filter text; never null, because the setter turns null into "".
    /// </summary>
    string _search = "";
    /// <summary>
    /// Changed only through the Section setter, which also resets the open folder, vendor,
    /// similarity result and, outside samples, the tag filter.
    /// </summary>
    BrowserSection _section;
    /// <summary>
    /// The folder open in a Samples section, starting at the section's root and moved by Open; null
    /// in any other section.
    /// </summary>
    string? _sampleFolder;
    /// <summary>
    /// The vendor or category folder open in the plug-in list, matched against Bucket keys; null at
    /// the top level.
    /// </summary>
    string? _pluginVendor;
    /// <summary>
    /// Path of the sample last asked to play; StopPreview clears it, so an older or stopped request
    /// does not start playing.
    /// </summary>
    string? _previewing;
    /// <summary>
    /// Path of the sample last asked to show; only that request may set Preview when its load
    /// completes.
    /// </summary>
    string? _previewRequest;
    /// <summary>
    /// While this is non-empty, Refresh shows _similarityItems instead of the section's own
    /// listing.
    /// </summary>
    string? _similaritySourcePath;
    bool _isSimilaritySearching;
    /// <summary>
    /// The rows of the last similarity or fit search, kept until a new search or until the result
    /// is cleared.
    /// </summary>
    readonly List<BrowserItem> _similarityItems = [];
    /// <summary>
    /// Keys of the expanded devices and folders, compared ordinally, so case matters.
    /// </summary>
    readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    (IReadOnlyList<PluginInfo>? Plugins, string? Format, HashSet<string> Hidden) _formatDuplicates =
        (null, "", new HashSet<string>());

    public BrowserViewModel(MainViewModel owner, PluginCatalog catalog)
    {
        _owner = owner;
        _catalog = catalog;
        _section = new BrowserSection(BrowserCategory.Plugins, "Plug-ins");
        // This runs before Refresh so Sections is filled. If the initial Plug-ins section is not
        // among them, RefreshSections selects the listed Plug-ins section.
        RefreshSections();
        Refresh();
        // Take missing pictures once the first catalog is on screen.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            TakeMissingPictures, Avalonia.Threading.DispatcherPriority.Background);
    }
    internal MainViewModel Owner => _owner;
    public ObservableCollection<BrowserSection> Sections { get; } = new();
    public ObservableCollection<BrowserItem> Items { get; } = new();
    /// <summary>
    /// Lower-case and with the dot; callers lower a file's extension before testing it.
    /// </summary>
    public static readonly string[] AudioExtensions =
        [".wav", ".wave", ".aif", ".aiff", ".flac", ".mp3", ".ogg"];
    public static IReadOnlyList<(BrowserCategory Category, string Label)> Categories { get; } =
    [
        (BrowserCategory.Instruments, "Instruments"),
        (BrowserCategory.AudioEffects, "Audio Effects"),
        (BrowserCategory.MidiEffects, "MIDI Effects"),
        // Modulators and CV devices have a tab of their own.
        (BrowserCategory.Modulators, "Modulators"),
        (BrowserCategory.Plugins, "Plug-ins"),
    ];
    public PluginCatalog Catalog => _catalog;
    AppSettings Settings => _owner.Settings;

    /// <summary>Where the dragged file-list divider last rested, in device
    /// independent pixels, so reopening restores it.</summary>
    public double PlacesWidth
    {
        get
        {
            var width = Settings.BrowserPlacesWidth;
            // A stored width of 0, a negative one or a non-finite one gives the default 132. Any
            // other value is clamped to 90–320, so a stored 500 reads as 320.
            return width > 0 && double.IsFinite(width)
                ? Math.Clamp(width, MinPlacesWidth, MaxPlacesWidth)
                : DefaultPlacesWidth;
        }
        set
        {
            // A non-finite value is replaced by the default before clamping.
            var clamped = Math.Clamp(double.IsFinite(value) ? value : DefaultPlacesWidth, MinPlacesWidth, MaxPlacesWidth);
            // Changes under half a pixel neither save the settings nor notify.
            if (Math.Abs(clamped - PlacesWidth) < 0.5)
            {
                return;
            }
            Settings.BrowserPlacesWidth = clamped;
            _owner.SaveSettings();
            Raise(nameof(PlacesWidth));
        }
    }

    public BrowserSection Section
    {
        get => _section;
        set
        {
            // Null or the same section changes nothing.
            if (value is null || !Set(ref _section, value))
            {
                return;
            }
            // Entering a Samples section opens its root folder; any other section has no open
            // folder.
            _sampleFolder = value.Category == BrowserCategory.Samples ? value.Key : null;
            _pluginVendor = null;
            // Cancels a running fit search and its pad audition before the similarity result is
            // dropped.
            ResetFit();
            _similaritySourcePath = null;
            _similarityItems.Clear();
            Raise(nameof(IsSimilarityActive));
            Raise(nameof(SimilaritySourceName));
            Raise(nameof(SimilarityHeader));
            Raise(nameof(PluginVendorLabel));
            Raise(nameof(Category));
            Raise(nameof(IsPluginSection));
            Raise(nameof(ShowPictures));
            // Entering the Plug-ins section with the picture view on may need pictures taken.
            TakeMissingPictures();

            // Tags do not follow to sections without them: a stale filter
            // would be invisible (the chips belong to the shown folder) and
            // would empty the list with no way to see why.
            if (value.Category != BrowserCategory.Samples && _tagFilter.Count > 0)
            {
                _tagFilter.Clear();
                Raise(nameof(TagFilter));
            }
            Raise(nameof(IsSampleSection));
            Raise(nameof(SampleFolder));
            Refresh();
        }
    }
    public bool IsPluginSection => Category == BrowserCategory.Plugins;

    /// <summary>Plug-ins shown as one list with a picture each.</summary>
    public bool PluginPictures
    {
        get => Settings.BrowserPluginPictures;
        set
        {
            if (Settings.BrowserPluginPictures == value)
            {
                return;
            }
            Settings.BrowserPluginPictures = value;
            _owner.SaveSettings();
            _pluginVendor = null;
            Raise(nameof(PluginPictures));
            Raise(nameof(ShowPictures));
            Raise(nameof(PluginVendorLabel));
            if (!value)
            {
                StopPictures();
            }
            Refresh();
            TakeMissingPictures();
        }
    }
    public bool ShowPictures => PluginPictures && IsPluginSection;
    public BrowserCategory Category
    {
        get => _section.Category;
        set
        {
            // A category with no section is ignored; for Samples this picks the first sample place
            // in the list.
            if (Sections.FirstOrDefault(s => s.Category == value) is { } section)
            {
                Section = section;
            }
        }
    }
    public string? SampleFolder => _sampleFolder;

    /// <summary>Back to the selected section's own root — the way out of
    /// the file browser and out of a search, which can land anywhere.</summary>
    public void ShowSectionRoot()
    {
        var place = _section.Category == BrowserCategory.Samples ? _section.Key : null;
        // Already at the root with no vendor open: nothing to refresh.
        if (place == _sampleFolder && _pluginVendor is null)
        {
            return;
        }
        _sampleFolder = place;
        _pluginVendor = null;
        Raise(nameof(SampleFolder));
        Raise(nameof(PluginVendorLabel));
        Refresh();
    }

    public string Search
    {
        get => _search;
        set
        {
            // Set returns false for an unchanged value, and then nothing refreshes.
            if (Set(ref _search, value ?? ""))
            {
                Raise(nameof(HasSearch));
                Refresh();
            }
        }
    }
    public bool HasSearch => !string.IsNullOrWhiteSpace(_search);
    public void ClearSearch() => Search = "";
    /// <summary>
    /// Whether a result is shown depends only on the source path; IsSimilaritySearching tells
    /// whether it is still being computed.
    /// </summary>
    public bool IsSimilarityActive => !string.IsNullOrEmpty(_similaritySourcePath);
    public bool IsSimilaritySearching => _isSimilaritySearching;
    public string? SimilaritySourcePath => _similaritySourcePath;
    public string? SimilaritySourceName => _similaritySourcePath is { } path
        ? Path.GetFileName(path)
        : null;
    public string SimilarityHeader => IsSimilarityActive
        ? (IsFitActive ? FitHeader() : $"Similar: {SimilaritySourceName}")
        : "";
    public void ClearSimilarity()
    {
        // A fit search is cancelled first, so its completion cannot bring the result back.
        ResetFit();
        _similaritySourcePath = null;
        _similarityItems.Clear();
        Raise(nameof(IsSimilarityActive));
        Raise(nameof(SimilaritySourceName));
        Raise(nameof(SimilarityHeader));
        Refresh();
    }

    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool CanRescan => _catalog.CanScan && !_catalog.IsScanning;
    string _status = "";
    string _scanningName = "";

    internal void OnCatalogChanged(string? scanning = null)
    {
        // A null name keeps the last scanned name shown in the status.
        if (scanning is not null) { _scanningName = scanning; }
        Refresh();
        Raise(nameof(CanRescan));

        // A catalog that has just stopped listing plug-ins — the scanner
        // finished or a partial scan did — has fresh pictures to take.
        if (!_catalog.IsScanning)
        {
            TakeMissingPictures();
        }
    }
    public void Rescan(bool full = true)
    {
        if (!CanRescan)
        {
            return;
        }
        // Ignored while a scan runs or when no scanner exists. Each progress report calls
        // OnCatalogChanged on the context the Progress was created on, refreshing the list and the
        // scanning name.
        _ = _catalog.ScanAsync(full, new Progress<string>(name => OnCatalogChanged(name)));
    }

    void RefreshSections()
    {
        var sections = new List<BrowserSection>();
        // Section order: favorite groups, the five categories, Templates, the sample places, and
        // Clips last.
        sections.AddRange(Settings.FavoriteGroups.Select(
            g => new BrowserSection(BrowserCategory.Favorites, g.Name, g.Name)));
        sections.AddRange(Categories.Select(c => new BrowserSection(c.Category, c.Label)));
        sections.Add(new BrowserSection(BrowserCategory.Templates, "Templates"));
        // The clip library is left out of the places so it appears only once, as the "Clips"
        // section.
        sections.AddRange(Settings.SamplePlaces
            .Where(p => p != DawSession.ClipLibraryFolder)
            .Select(p => new BrowserSection(BrowserCategory.Samples, PlaceName(p), p)));
        sections.Add(new BrowserSection(BrowserCategory.Samples, "Clips",
            DawSession.ClipLibraryFolder));

        // Replacing the collection rebuilds the UI's section list, which
        // rebakes its per-section button icons on the spot — so only do it
        // when something actually changed.
        if (sections.SequenceEqual(Sections))
        {
            return;
        }
        Sections.Clear();
        foreach (var section in sections) { Sections.Add(section); }

        // When the shown section has gone, for example after a favorites group was deleted or a
        // place removed, the list falls back to Plug-ins, or else to the first section.
        if (!Sections.Contains(_section))
        {
            Section = Sections.FirstOrDefault(s => s.Category == BrowserCategory.Plugins)
                ?? Sections[0];
        }
    }
    static string PlaceName(string path)
    {
        // Trailing separators are trimmed so "/a/b/" gives "b"; a root such as "/" gives an empty
        // name, and the whole path is shown instead.
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return name.Length > 0 ? name : path;
    }
    public IReadOnlyList<string> FavoriteGroups => Settings.FavoriteGroups.Select(g => g.Name).ToList();
    /// <summary>
    /// A sample at "/x/k.wav" gives "file:/x/k.wav" and a preset gives "preset:synth:p1"; anything
    /// else uses its TypeId, which may be empty.
    /// </summary>
    public static string ItemKey(BrowserItem item) =>
        item.Kind switch
        {
            BrowserItemKind.Sample or BrowserItemKind.Clip when !string.IsNullOrEmpty(item.Path) => $"file:{item.Path}",
            BrowserItemKind.Preset => $"preset:{item.TypeId}:{item.Preset}",
            _ => item.TypeId,
        };
    public bool IsFavorite(BrowserItem item, string? group = null)
    {
        var key = ItemKey(item);
        // Besides the current key, a bare type id or a bare path stored in the group also counts
        // as a favorite.
        return Settings.FavoriteGroups.Any(g => (group is null || g.Name == group)
            && (g.Items.Contains(key)
                || !string.IsNullOrEmpty(item.TypeId) && g.Items.Contains(item.TypeId)
                || !string.IsNullOrEmpty(item.Path) && g.Items.Contains(item.Path)));
    }
    public void AddFavorite(BrowserItem item, string group) => AddFavorites([item], group);
    public void AddFavorites(IEnumerable<BrowserItem> items, string group)
    {
        // An unknown group throws here, while RemoveFavorites returns quietly instead.
        var target = Settings.FavoriteGroups.FirstOrDefault(g => g.Name == group)
            ?? throw new ArgumentException($"No favorites group '{group}'.");
        var added = 0;
        foreach (var item in items)
        {
            var key = ItemKey(item);
            // Empty keys and keys already in the group are skipped; settings are saved only when
            // something was added.
            if (!string.IsNullOrEmpty(key) && !target.Items.Contains(key))
            {
                target.Items.Add(key);
                added++;
            }
        }
        if (added > 0)
        {
            SaveAndRefresh();
            _owner.InfoText = added == 1 ? $"Added to “{group}”." : $"{added} items added to “{group}”.";
        }
    }
    public void RemoveFavorite(BrowserItem item, string group) => RemoveFavorites([item], group);
    public void RemoveFavorites(IEnumerable<BrowserItem> items, string group)
    {
        var target = Settings.FavoriteGroups.FirstOrDefault(g => g.Name == group);
        if (target is null)
        {
            return;
        }
        var removed = 0;
        foreach (var item in items)
        {
            var key = ItemKey(item);
            // The first form found is removed and the rest are not tried, so each item removes at
            // most one entry per call.
            if (target.Items.Remove(key)
                || !string.IsNullOrEmpty(item.TypeId) && target.Items.Remove(item.TypeId)
                || !string.IsNullOrEmpty(item.Path) && target.Items.Remove(item.Path))
            {
                removed++;
            }
        }
        if (removed > 0)
        {
            SaveAndRefresh();
        }
    }
    public void ToggleFavorite(BrowserItem item, string group)
    {
        if (IsFavorite(item, group))
        {
            RemoveFavorite(item, group);
        }
        else
        {
            AddFavorite(item, group);
        }
    }
    public void CreateGroup(string name)
    {
        name = name.Trim();
        // Names are trimmed and compared exactly, so case matters; an empty or taken name throws.
        if (name.Length == 0 || Settings.FavoriteGroups.Any(g => g.Name == name))
        {
            throw new ArgumentException("Group names must be unique and not empty.");
        }
        Settings.FavoriteGroups.Add(new FavoriteGroup { Name = name });
        SaveAndRefresh();
    }
    public void RenameGroup(string name, string newName)
    {
        newName = newName.Trim();
        var group = Settings.FavoriteGroups.FirstOrDefault(g => g.Name == name)
            ?? throw new ArgumentException($"No favorites group '{name}'.");
        // Renaming a group to its own name is allowed.
        if (newName.Length == 0 || (newName != name && Settings.FavoriteGroups.Any(g => g.Name == newName)))
        {
            throw new ArgumentException("Group names must be unique and not empty.");
        }
        // Taken before the rename, because SaveAndRefresh drops the section with the old name and
        // falls back to Plug-ins.
        var shown = _section.Category == BrowserCategory.Favorites && _section.Key == name;
        group.Name = newName;
        SaveAndRefresh();
        if (shown)
        {
            // Returns to the group under its new name, now present in the rebuilt Sections.
            Section = Sections.First(s => s.Category == BrowserCategory.Favorites && s.Key == newName);
        }
    }
    public void DeleteGroup(string name)
    {
        // When the deleted group is the shown section, RefreshSections switches to another
        // section.
        Settings.FavoriteGroups.RemoveAll(g => g.Name == name);
        SaveAndRefresh();
    }
    public void AddSamplePlace(string folder)
    {
        // Places are stored as full paths, and a missing folder throws. A folder that is already a
        // place is not added twice but is still selected.
        var full = Path.GetFullPath(folder);
        if (!Directory.Exists(full))
        {
            throw new ArgumentException($"Folder not found: {folder}");
        }
        if (!Settings.SamplePlaces.Contains(full))
        {
            Settings.SamplePlaces.Add(full);
        }
        SaveAndRefresh();
        Section = Sections.First(s => s.Category == BrowserCategory.Samples && s.Key == full);
    }
    public void RemoveSamplePlace(string folder)
    {
        // Removes only an entry equal to the given string, so it must match the stored full path.
        Settings.SamplePlaces.Remove(folder);
        SaveAndRefresh();
    }
    /// <summary>
    /// Opens a plug-in vendor or category folder, or a file folder.
    /// </summary>
    public void Open(BrowserItem item)
    {
        if (item.Kind is BrowserItemKind.VendorFolder or BrowserItemKind.VendorParent)
        {
            // A vendor folder row carries its group key in Path; the parent row goes back to the
            // top level.
            _pluginVendor = item.Kind == BrowserItemKind.VendorFolder ? item.Path : null;
            Raise(nameof(PluginVendorLabel));
            Refresh();
        }
        else if (item.Kind is BrowserItemKind.Folder or BrowserItemKind.Parent && item.Path is not null)
        {
            // Opening a file folder leaves any similarity or fit result, so the folder's own
            // listing shows.
            ResetFit();
            _similaritySourcePath = null;
            _similarityItems.Clear();
            Raise(nameof(IsSimilarityActive));
            Raise(nameof(SimilaritySourceName));
            Raise(nameof(SimilarityHeader));
            _sampleFolder = item.Path;
            Raise(nameof(SampleFolder));
            Refresh();
        }
    }

    /// <summary>Volume of the in-browser preview (0–1).</summary>
    public double PreviewVolume
    {
        get => Settings.PreviewVolume;
        // Clamped to 0–1 and saved on every set, even when unchanged.
        set { Settings.PreviewVolume = Math.Clamp(value, 0, 1); Raise(nameof(PreviewVolume)); _owner.SaveSettings(); }
    }

    /// <summary>Whether selecting a sample starts its preview.</summary>
    public bool AutoPreview
    {
        get => Settings.AutoPreview;
        set { Settings.AutoPreview = value; Raise(nameof(AutoPreview)); _owner.SaveSettings(); }
    }

    /// <summary>Whether the preview restarts when it reaches its end.</summary>
    public bool PreviewLoop
    {
        get => Settings.PreviewLoop;
        set
        {
            if (Settings.PreviewLoop != value)
            {
                Settings.PreviewLoop = value;
                _owner.Session.Engine.SetPreviewLoop(value);
                Raise(nameof(PreviewLoop));
                _owner.SaveSettings();
            }
        }
    }

    public async Task SelectAsync(BrowserItem? item)
    {
        // Selecting a preset while a device of its kind is being hot-swapped
        // applies it to that device.
        if (item?.Kind == BrowserItemKind.Preset && item.Preset is { } presetId
            && _owner.HotSwap is { } hotSwap && hotSwap.HotSwapsPresetsOf(item.TypeId))
        {
            hotSwap.ApplyPreset(presetId);
            return;
        }
        if (item is not { Kind: BrowserItemKind.Sample, Path: { } path })
        {
            return;
        }
        // A sample selected while a device is being hot-swapped loads into
        // it, once the file has been read.
        if (_owner.HotSwap is { } target)
        {
            StopPreview();
            // A non-empty result names the files that could not be loaded.
            var bad = await _owner.Session.Samples.PreloadAsync([path]);
            if (bad.Count > 0)
            {
                _owner.InfoText = $"“{Path.GetFileName(path)}” cannot be played.";
                return;
            }
            // The hot swap may have ended or changed during the load; only the same target
            // receives the sample.
            if (ReferenceEquals(_owner.HotSwap, target))
            {
                target.HotSwapLoad(path);
            }
            return;
        }
        // ShowPreviewAsync records this path as the latest request; a later selection overwrites
        // it while this one is loading.
        await ShowPreviewAsync(path);
        // A newer selection took over while this one was reading.
        if (_previewRequest != path)
        {
            return;
        }
        if (AutoPreview)
        {
            await PreviewAsync(item);
        }
    }
    public SamplePreview? Preview { get; private set; }
    public AudioEngine Engine => _owner.Session.Engine;
    async Task ShowPreviewAsync(string path)
    {
        // Set before the await, so a later call replaces it and this call's result is then
        // discarded.
        _previewRequest = path;
        var loaded = await _owner.Session.Samples.PreloadAsync([path]);
        // Only the latest request may show its preview.
        if (_previewRequest != path)
        {
            return;
        }
        // Preview is set only when the load reported no failures and the cache holds the sample;
        // otherwise it becomes null and the shown preview is cleared.
        Preview = loaded.Count == 0 && _owner.Session.Samples.TryGet(path, out var cached)
            ? new SamplePreview(path, cached.Item1, cached.Item2)
            : null;
        Raise(nameof(Preview));
    }
    public sealed record SamplePreview(string Path, ulong SampleId, SampleInfo Info);

    /// <summary>Starts (or restarts) the preview playing <paramref name="fraction"/>
    /// of the way through the previewed sample.</summary>
    public void PreviewFrom(double fraction)
    {
        if (Preview is not { } preview)
        {
            return;
        }
        _previewing = preview.Path;
        var engine = _owner.Session.Engine;
        engine.SetPreviewLoop(Settings.PreviewLoop);
        // The fraction is clamped to 0–1 and scaled by the duration: 0.5 of a 4-second sample
        // starts playing at 2 seconds.
        engine.StartPreview(preview.SampleId, (float)Settings.PreviewVolume, Math.Clamp(fraction, 0, 1) * preview.Info.Duration);
        Raise(nameof(IsPreviewPlaying));
    }

    /// <summary>The preview head's fraction through the shown sample (0–1),
    /// or -1 when that sample is not the one playing.</summary>
    public double PreviewPosition => Preview is { } p && _previewing == p.Path
        ? _owner.Session.Engine.PreviewPosition : -1;

    /// <summary>The files section, without discarding the sample cache or
    /// the folder already browsed inside it.</summary>
    public void ShowSamples()
    {
        if (Category != BrowserCategory.Samples)
        {
            // Without any Samples section, the current section stays.
            Section = Sections.FirstOrDefault(s => s.Category == BrowserCategory.Samples) ?? Section;
        }
    }

    /// <summary>Plays the file's head so the user can audition in the browser.</summary>
    public async Task PreviewAsync(BrowserItem? item)
    {
        var engine = _owner.Session.Engine;
        if (item is not { Kind: BrowserItemKind.Sample, Path: { } path })
        {
            // Selecting anything but a sample stops the preview.
            StopPreview();
            return;
        }
        _previewing = path;
        var loaded = await _owner.Session.Samples.PreloadAsync([path]);
        // StopPreview also clears _previewing, so a stop during the load cancels this start as
        // well.
        if (_previewing != path)
        {
            return; // a newer request won while this one was reading
        }
        // The shown preview follows the played file when they differ.
        if (Preview?.Path != path)
        {
            await ShowPreviewAsync(path);
        }
        if (loaded.Count == 0 && _owner.Session.Samples.TryGet(path, out var id))
        {
            engine.SetPreviewLoop(Settings.PreviewLoop);
            engine.StartPreview(id.Item1, (float)Settings.PreviewVolume);
            Raise(nameof(IsPreviewPlaying));
            var info = id.Item2;
            // For example, 44100 Hz reads "44.1 kHz" and 48000 Hz reads "48 kHz".
            _owner.InfoText = $"Preview: {Path.GetFileName(path)} · {info.Duration:0.00} s · {info.SampleRate / 1000.0:0.#} kHz";
        }
        else
        {
            // A file that cannot be read only says so in the info line.
            _owner.InfoText = $"“{Path.GetFileName(path)}” cannot be played.";
        }
    }
    public bool IsPreviewPlaying => _owner.Session.Engine.IsPreviewPlaying;
    public void StopPreview()
    {
        _previewing = null;
        _owner.Session.Engine.StopPreview();
        Raise(nameof(IsPreviewPlaying));
    }
    void SaveAndRefresh()
    {
        // Settings are saved first, then the group list, the sections and the items are rebuilt
        // from them.
        _owner.SaveSettings();
        Raise(nameof(FavoriteGroups));
        RefreshSections();
        Refresh();
    }

    /// <summary>Whether a plug-in is listed: not a duplicate in a less
    /// preferred format, and among the selected ones when only those show.</summary>
    public bool IsPluginVisible(string typeId) =>
        !HiddenFormatDuplicates().Contains(typeId)
        && (!Settings.ShowSelectedPluginsOnly
            || Settings.SelectedPluginTypes.Contains(typeId, StringComparer.Ordinal));
    HashSet<string> HiddenFormatDuplicates()
    {
        var plugins = _catalog.Plugins;
        var format = Settings.PreferredPluginFormat;
        // The hidden set is recomputed only when the catalog hands out a different list instance
        // or the preferred format changes; otherwise the cached set is returned.
        if (!ReferenceEquals(_formatDuplicates.Plugins, plugins) || _formatDuplicates.Format != format)
        {
            _formatDuplicates = (plugins, format, PluginFormatPreference.HiddenDuplicates(plugins, format));
        }
        return _formatDuplicates.Hidden;
    }
    public void SetPreferredPluginFormat(string format)
    {
        Settings.PreferredPluginFormat = format;
        SaveAndRefresh();
    }
    public void SetSelectedPluginsOnly(bool enabled)
    {
        Settings.ShowSelectedPluginsOnly = enabled;
        SaveAndRefresh();
    }
    public void SetPluginSelected(string typeId, bool selected) => SetPluginsSelected([typeId], selected);
    public void SetPluginsSelected(IEnumerable<string> typeIds, bool selected)
    {
        var ids = typeIds.ToHashSet(StringComparer.Ordinal);
        if (selected)
        {
            // Adds the ids, keeping the existing order and dropping duplicates.
            Settings.SelectedPluginTypes = Settings.SelectedPluginTypes.Concat(ids)
                .Distinct(StringComparer.Ordinal).ToList();
        }
        else
        {
            // Removes every occurrence of each given id.
            Settings.SelectedPluginTypes.RemoveAll(ids.Contains);
        }
        SaveAndRefresh();
    }
    public static string CategoryOf(PluginInfo plugin) =>
        CategoryCache.GetOrAdd(plugin.TypeId + "\n" + string.Join('|', plugin.Features ?? []),
            _ => PluginCategories.Of(plugin));
    public static IReadOnlyList<string> PluginKinds { get; } = ["All types", "Instruments", "Effects"];
    public static IReadOnlyList<string> PluginFormats { get; } = ["All formats", "VST3", "CLAP", "AU"];
    public static IReadOnlyList<string> PluginOrders { get; } = ["Name", "Vendor", "Type", "Format", "Category"];
    /// <summary>Whether missing plug-in pictures are taken on their own;
    /// settable so the tests can turn it off.</summary>
    public static bool TakePicturesAutomatically { get; set; } = true;

    /// <summary>Takes a picture of every visible plug-in that has none yet,
    /// off Linux, while the picture view is shown.</summary>
    public void TakeMissingPictures()
    {
        // Nothing starts without the picture view, while a run is going, when automatic taking is
        // off, or on Linux.
        if (!ShowPictures || _pictureRun is not null || !TakePicturesAutomatically || OperatingSystem.IsLinux())
        {
            // Two runs at once would race on the same pictures, so the
            // second defers.
            return;
        }
        // The session's isolated plug-in host does the taking.
        var host = _owner.Session.FxWorkerHost;
        if (host is null)
        {
            return;
        }
        // Only visible plug-ins without a picture are taken; when there are none, no run starts.
        var missing = PluginPictureTaker.Missing(_catalog.Plugins.Where(p => IsPluginVisible(p.TypeId)));
        if (missing.Count == 0)
        {
            return;
        }
        // The run is stored before starting, so progress and cleanup can tell whether it is still
        // the current run.
        var run = _pictureRun = new System.Threading.CancellationTokenSource();
        _ = TakeAsync();
        async Task TakeAsync()
        {
            try
            {
                await PluginPictureTaker.RunAsync(host, missing,
                    (i, n, name) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // Progress reaches the UI thread, and only the current run shows it: i=2
                        // of n=10 shows "3 of 10", and i equal to n clears the text.
                        if (ReferenceEquals(_pictureRun, run))
                        {
                            PictureProgress = i < n ? $"Taking pictures of plug-ins: {i + 1} of {n} — {name}" : "";
                        }
                    }), run.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            finally
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // A run that StopPictures already detached does not clear a newer run's state;
                    // its token source is disposed either way.
                    if (ReferenceEquals(_pictureRun, run))
                    {
                        _pictureRun = null;
                        PictureProgress = "";
                    }
                    run.Dispose();
                });
            }
        }
    }
    public void StopPictures()
    {
        if (_pictureRun is { } run)
        {
            // Cleared before Cancel, so the cancelled run's callbacks no longer count as current
            // and a new run may start.
            _pictureRun = null;
            PictureProgress = "";
            run.Cancel();
        }
    }
    System.Threading.CancellationTokenSource? _pictureRun;
    public string PictureProgress
    {
        get => _pictureProgress;
        private set { if (Set(ref _pictureProgress, value)) { Raise(nameof(HasPictureProgress)); } }
    }
    string _pictureProgress = "";
    public bool HasPictureProgress => _pictureProgress.Length > 0;
    public bool IsTakingPictures => _pictureRun is not null;
    /// <summary>The open vendor or category folder, or the name of the top
    /// level when none is open.</summary>
    public string? PluginVendorLabel => _pluginVendor ?? (PluginsByCategory ? "Categories" : "Manufacturers");

    /// <summary>Plug-ins grouped at the top level by metadata category
    /// instead of manufacturer.</summary>
    public bool PluginsByCategory
    {
        get => Settings.BrowserPluginsByCategory;
        set
        {
            if (Settings.BrowserPluginsByCategory == value)
            {
                return;
            }
            Settings.BrowserPluginsByCategory = value;
            _owner.SaveSettings();
            // Switching the grouping closes the open folder, whose key belongs to the other
            // grouping.
            _pluginVendor = null;
            Raise(nameof(PluginsByCategory));
            Raise(nameof(PluginVendorLabel));
            Refresh();
        }
    }

    /// <summary>The manufacturer a plug-in belongs to, for the folder tree.</summary>
    internal static string VendorKey(PluginInfo p) =>
        string.IsNullOrWhiteSpace(p.Vendor) ? "Unknown vendor" : p.Vendor.Trim();
    public int PluginKind
    {
        get => _pluginKind;
        // An index into PluginKinds, clamped to 0–2: 0 shows all, 1 instruments only, 2 effects
        // only.
        set { if (Set(ref _pluginKind, Math.Clamp(value, 0, 2))) { Refresh(); } }
    }
    public int PluginFormat
    {
        get => _pluginFormat;
        // An index into PluginFormats, clamped to 0–3; 0 means any format.
        set { if (Set(ref _pluginFormat, Math.Clamp(value, 0, 3))) { Refresh(); } }
    }
    public int PluginOrder
    {
        get => _pluginOrder;
        // An index into PluginOrders, clamped to 0–4; PluginItems switches on the same numbers.
        set { if (Set(ref _pluginOrder, Math.Clamp(value, 0, 4))) { Refresh(); } }
    }
    static readonly ConcurrentDictionary<string, string> CategoryCache = new(StringComparer.Ordinal);

    // The side folder tree.
    public const double DefaultPlacesWidth = 132, MinPlacesWidth = 90, MaxPlacesWidth = 320;

    /// <summary>
    /// Backing fields for the three plug-in filter indexes, each starting at 0.
    /// </summary>
    int _pluginKind, _pluginFormat, _pluginOrder;
}
