using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;

namespace AlsaFen.App.ViewModels;

// Listing plug-ins and built-in devices, finding samples like a given one,
// refreshing the list, and adding what is activated to the project.
public sealed partial class BrowserViewModel : ObservableObject
{
    IEnumerable<BrowserItem> PluginItems()
    {
        var list = _catalog.Plugins.Where(p =>
            IsPluginVisible(p.TypeId)
            && (PluginKind == 0 || p.Instrument == (PluginKind == 1))
            && (PluginFormat == 0 || p.Format.Equals(PluginFormats[PluginFormat], StringComparison.OrdinalIgnoreCase)));
        IOrderedEnumerable<PluginInfo> Order(IEnumerable<PluginInfo> plugins) => PluginOrder switch
        {
            1 => plugins.OrderBy(p => p.Vendor, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
            2 => plugins.OrderByDescending(p => p.Instrument).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
            3 => plugins.OrderBy(p => p.Format, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
            4 => plugins.OrderBy(p => PluginCategories.Rank(CategoryOf(p))).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => plugins.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.Format, StringComparer.OrdinalIgnoreCase),
        };
        var byCategory = PluginsByCategory;
        string Bucket(PluginInfo p) => byCategory ? CategoryOf(p) : VendorKey(p);
        // Each folder row, followed by its plug-ins when it is expanded.
        IEnumerable<BrowserItem> IndentVendors(IEnumerable<IGrouping<string, PluginInfo>> vendors)
        {
            foreach (var group in vendors)
            {
                var count = group.Count();
                // Folder rows carry the group key as their path, which Open stores as the vendor.
                var folder = new BrowserItem("vendor:" + group.Key, group.Key, $"{count} plug-ins", false,
                    BrowserItemKind.VendorFolder, group.Key, false, null, false, false, null, 0, null,
                    count.ToString(CultureInfo.InvariantCulture));
                // Expansion is remembered by key across refreshes.
                var open = _expanded.Contains(folder.ExpandKey);
                yield return folder with { Expanded = open };
                if (open)
                {
                    foreach (var plugin in Order(group))
                    {
                        yield return MakePluginItem(plugin, 1, byCategory);
                    }
                }
            }
        }
        // Pictures mode skips the folder step entirely: every plug-in, by
        // whatever order the user chose, each with its own picture.
        if (PluginPictures)
        {
            // Pictures mode ignores vendor folders and the search box; Refresh filters by the
            // query later.
            return Order(list).Select(p => MakePluginItem(p, 0, showVendor: true));
        }
        // At the top level the manufacturers — or, when toggled, the
        // metadata categories — are folders; double-clicking one opens it.
        if (_pluginVendor is null && string.IsNullOrWhiteSpace(_search))
        {
            var groups = byCategory
                ? list.GroupBy(Bucket, StringComparer.Ordinal)
                    .OrderBy(g => PluginCategories.Rank(g.Key))
                : list.GroupBy(Bucket, StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase);
            return IndentVendors(groups);
        }
        // Inside a manufacturer the list keeps its own column order.
        if (_pluginVendor is not null)
        {
            // Also used by a search at the top level.
            list = list.Where(p => Bucket(p).Equals(_pluginVendor, StringComparison.CurrentCultureIgnoreCase));
        }
        var items = Order(list).Select(p => MakePluginItem(p, 0, showVendor: _pluginVendor is null || byCategory));
        // Inside a folder, a first row leads back up to the top level.
        return _pluginVendor is null ? items
            : items.Prepend(new BrowserItem("vendor:parent", byCategory
                ? "All Categories" : "All Manufacturers",
                "", false, BrowserItemKind.VendorParent));
    }
    internal static BrowserItem MakePluginItem(PluginInfo p, int depth, bool showVendor)
    {
        var category = CategoryOf(p);
        var detail = $"{p.Vendor} · {p.Format.ToUpperInvariant()} · {(p.Instrument ? "Instrument" : "Effect")} · {category}";
        return new BrowserItem(p.TypeId, p.Name, detail, p.Instrument, BrowserItemKind.Device, null, false, null,
            false, false, null, depth, p.Format, showVendor ? p.Vendor : null);
    }
    /// <summary>
    /// Drops trailing separators, so "a/b/" and "a/b" compare equal.
    /// </summary>
    internal static string Canonical(string p) => p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    public BrowserItem? ParentOf(BrowserItem item)
    {
        var start = Items.IndexOf(item);
        // A preset's parent is its device, even while the preset list is
        // collapsed and the device sits at the item's own depth.
        var depth = item.IsPreset ? Math.Max(1, item.Depth) : item.Depth;
        if (start < 0 || depth == 0)
            return null;
        // The parent is the nearest expandable row above that is shallower.
        for (var i = start - 1; i >= 0; i--)
            if (Items[i].CanExpand && Items[i].Depth < depth)
                return Items[i];
        return null;
    }
    public void FindSimilar(BrowserItem? item) => _ = FindSimilarAsync(item);
    public async Task FindSimilarAsync(BrowserItem? item)
    {
        if (item is not { Kind: BrowserItemKind.Sample, Path: { } path } || !File.Exists(path))
        {
            return;
        }
        // A plain search ends any fit mode before it claims the source path.
        ResetFit();
        _similaritySourcePath = path;
        _isSimilaritySearching = true;
        Raise(nameof(IsSimilarityActive));
        Raise(nameof(IsSimilaritySearching));
        Raise(nameof(SimilaritySourceName));
        Raise(nameof(SimilarityHeader));
        Status = $"Finding samples similar to “{Path.GetFileName(path)}”…";

        // Unlike FitCandidatePaths, duplicates are found ignoring case, and the insertion order is
        // kept.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The open folder wins over the section root, and each gives up to 1500 files.
        var focusedFolder = _sampleFolder;
        if (focusedFolder is not null && Directory.Exists(focusedFolder))
        {
            foreach (var candidate in EnumerateCandidateAudioFiles(focusedFolder, 1500))
            {
                candidates.Add(candidate);
            }
        }
        else
        {
            var sectionFolder = _section.Key;
            if (sectionFolder is not null && Directory.Exists(sectionFolder))
            {
                foreach (var candidate in EnumerateCandidateAudioFiles(sectionFolder, 1500))
                {
                    candidates.Add(candidate);
                }
            }
        }

        // With fewer than 20 candidates, up to 500 are added from each place.
        if (candidates.Count < 20)
        {
            foreach (var place in Settings.SamplePlaces)
            {
                if (Directory.Exists(place))
                {
                    foreach (var candidate in EnumerateCandidateAudioFiles(place, 500))
                    {
                        candidates.Add(candidate);
                    }
                }
            }
        }

        // The source file's own folder always adds up to 500.
        var songFolder = Path.GetDirectoryName(path);
        if (songFolder is not null && Directory.Exists(songFolder))
        {
            foreach (var candidate in EnumerateCandidateAudioFiles(songFolder, 500))
            {
                candidates.Add(candidate);
            }
        }

        try
        {
            // At most 100 hits are asked for, with a minimum similarity of 0.25.
            var hits = await _owner.Session.Samples.FindSimilarSamplesAsync(path, candidates, 100, 0.25);
            // Either a different source was asked for meanwhile, or a fit search took over.
            if (_similaritySourcePath != path || _isFit)
            {
                return; // superseded by another request, or by a fit search
            }

            _similarityItems.Clear();
            var folder = _sampleFolder ?? _section.Key;
            foreach (var (candidatePath, similarity) in hits)
            {
                var name = Path.GetFileNameWithoutExtension(candidatePath);
                var size = new FileInfo(candidatePath).Length;
                var ext = Path.GetExtension(candidatePath).TrimStart('.').ToUpperInvariant();
                // Files under the shown folder show their subfolder in the detail. Files outside
                // it show only their name.
                var relative = folder is not null && candidatePath.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                    ? Path.GetRelativePath(folder, candidatePath)
                    : Path.GetFileName(candidatePath);
                var relDir = Path.GetDirectoryName(relative);
                var tagPrefix = string.IsNullOrEmpty(relDir) ? "" : relDir.Replace(Path.DirectorySeparatorChar, '/') + " · ";

                _similarityItems.Add(new BrowserItem(
                    string.Empty,
                    name,
                    $"{tagPrefix}{ext} · {(size / (1024.0 * 1024.0)):0.0} MB",
                    false,
                    BrowserItemKind.Sample,
                    Path: candidatePath,
                    Similarity: similarity));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Ignore errors
        }
        finally
        {
            // A fit search now owns the searching flag and the list.
            if (!_isFit)
            {
                _isSimilaritySearching = false;
                Raise(nameof(IsSimilaritySearching));
                Refresh();
            }
        }
    }

    IEnumerable<BrowserItem> TemplateItems() =>
        _owner.Session.ListTemplates(TemplateKind.Track).Select(t =>
            new BrowserItem(t.Id, t.Name,
                $"{t.Tracks} track{(t.Tracks == 1 ? "" : "s")}{(t.IncludesClips ? " · clips" : "")}",
                false, BrowserItemKind.Template));
    IEnumerable<BrowserItem> BuiltInItems(DeviceCategory category, Func<string, string> detail, string query, bool excludeModulators = false)
    {
        foreach (var device in DeviceTypes.BuiltIn.Where(d =>
                     d.Category == category
                     && (!excludeModulators || !DeviceTypes.IsModulatorOrCv(d.Type))))
        {
            var presets = _owner.Session.PresetsFor(device.Type);
            var instrument = category == DeviceCategory.Instrument;
            var matches = device.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
            // An empty query matches every device name, because every string contains "", and
            // expands no preset list on its own.
            var matching = query.Length == 0
                ? []
                : presets.Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || p.Category.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
            // Devices whose name and presets all miss the query are left out.
            if (!matches && matching.Count == 0)
            {
                continue;
            }
            // Matching presets force the device open during a search. Otherwise the user's
            // expansion decides.
            var expanded = presets.Count > 0 && (matching.Count > 0 || _expanded.Contains(device.Type));
            yield return new BrowserItem(device.Type, device.Name,
                presets.Count > 0 ? $"{detail(device.Type)} · {presets.Count} presets" : detail(device.Type),
                instrument, BrowserItemKind.Device, HasPresets: presets.Count > 0, Expanded: expanded);
            if (!expanded)
            {
                continue;
            }
            // During a search, only the matching presets are listed.
            foreach (var preset in matching.Count > 0 ? matching : presets)
            {
                yield return new BrowserItem(device.Type, preset.Name, $"{preset.Category} · {device.Name}",
                    instrument, BrowserItemKind.Preset, Preset: preset.Id);
            }
        }
    }
    IEnumerable<BrowserItem> ModulatorItems(string query)
    {
        foreach (var device in DeviceTypes.BuiltIn.Where(d => DeviceTypes.IsModulatorOrCv(d.Type)))
        {
            var presets = _owner.Session.PresetsFor(device.Type);
            var instrument = device.Category == DeviceCategory.Instrument;
            var matches = device.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
            var matching = query.Length == 0
                ? []
                : presets.Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || p.Category.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
            if (!matches && matching.Count == 0)
            {
                continue;
            }
            var expanded = presets.Count > 0 && (matching.Count > 0 || _expanded.Contains(device.Type));
            // Types starting with "cv" are labelled as CV devices.
            var detailLabel = device.Type.StartsWith("cv", StringComparison.OrdinalIgnoreCase)
                ? "Control Voltage (CV)"
                : "Modulator";
            yield return new BrowserItem(device.Type, device.Name,
                presets.Count > 0 ? $"{detailLabel} · {presets.Count} presets" : detailLabel,
                instrument, BrowserItemKind.Device, HasPresets: presets.Count > 0, Expanded: expanded);
            if (!expanded)
            {
                continue;
            }
            foreach (var preset in matching.Count > 0 ? matching : presets)
            {
                yield return new BrowserItem(device.Type, preset.Name, $"{preset.Category} · {device.Name}",
                    instrument, BrowserItemKind.Preset, Preset: preset.Id);
            }
        }
    }
    public bool IsExpanded(string type) => _expanded.Contains(type);
    public void ToggleExpanded(BrowserItem item)
    {
        if (!item.CanExpand)
        {
            return;
        }
        // Add fails for a key already present, which makes this a toggle.
        if (!_expanded.Add(item.ExpandKey))
        {
            _expanded.Remove(item.ExpandKey);
        }
        Refresh();
    }
    public void SetExpanded(BrowserItem item, bool expanded)
    {
        if (item.CanExpand)
        {
            SetExpanded(item.ExpandKey, expanded);
        }
    }
    public void SetExpanded(string type, bool expanded)
    {
        if (expanded ? _expanded.Add(type) : _expanded.Remove(type))
        {
            Refresh();
        }
    }
    public void ShowPresets(string type)
    {
        var device = DeviceTypes.FindBuiltIn(type);
        if (device is null)
        {
            return;
        }
        // Set on the field, so the search does not trigger its own Refresh before the category
        // changes.
        _search = "";
        Raise(nameof(Search));
        _expanded.Add(type);
        // Modulator and CV types go to their own tab, whatever their device category.
        Category = DeviceTypes.IsModulatorOrCv(type) ? BrowserCategory.Modulators : device.Category switch
        {
            DeviceCategory.Instrument => BrowserCategory.Instruments,
            DeviceCategory.MidiEffect => BrowserCategory.MidiEffects,
            _ => BrowserCategory.AudioEffects,
        };
        Refresh();
    }
    public void Refresh()
    {
        // Sections are rebuilt first, because settings may have added or removed places or groups.
        RefreshSections();
        var query = _search.Trim();

        // A similarity result. It is just a list of files, so none of the
        // section's own queries apply: results stay where the search put
        // them, and the header names what is being shown in their place.
        if (IsSimilarityActive && !_isSimilaritySearching)
        {
            // The list keeps the search's order; the query only narrows it.
            IEnumerable<BrowserItem> results = _similarityItems;
            if (query.Length > 0)
            {
                results = results.Where(i => i.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || i.Detail.Contains(query, StringComparison.OrdinalIgnoreCase));
            }
            Items.Clear();
            foreach (var item in results) { Items.Add(item); }
            // This return skips the tag chips, so they keep what they last showed.
            Status = _isFit
                ? FitStatus(Items.Count)
                : $"Found {Items.Count} similar to “{SimilaritySourceName}”";
            return;
        }

        IEnumerable<BrowserItem> items = _section.Category switch
        {
            BrowserCategory.Instruments => BuiltInItems(DeviceCategory.Instrument, _ => "Built-in", query),
            BrowserCategory.AudioEffects => BuiltInItems(DeviceCategory.AudioEffect, _ => "Built-in", query),
            BrowserCategory.MidiEffects => BuiltInItems(DeviceCategory.MidiEffect,
                type => DeviceTypes.IsModulator(type) ? "Before instrument · notes + modulation" : "Before instrument · notes", query),
            BrowserCategory.Modulators => ModulatorItems(query),
            BrowserCategory.Favorites => FavoriteItems(_section.Key ?? string.Empty),
            BrowserCategory.Samples => SampleItems(),
            BrowserCategory.Templates => TemplateItems(),
            _ => PluginItems(),
        };

        // Built-in lists and file listings search themselves; the other
        // lists are filtered here by name or detail, keeping the rows that
        // lead a level up.
        if (query.Length > 0 && _section.Category is not (BrowserCategory.Instruments or BrowserCategory.AudioEffects
            or BrowserCategory.MidiEffects or BrowserCategory.Modulators or BrowserCategory.Samples))
        {
            items = items.Where(i => i.Kind is BrowserItemKind.VendorParent or BrowserItemKind.Parent
                || i.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || i.Detail.Contains(query, StringComparison.OrdinalIgnoreCase));
        }
        SyncItems(items);
        RefreshTagChips();
        Status = _section.Category switch
        {
            BrowserCategory.Templates => Items.Count == 0
                ? "No track templates yet: right-click a track → Save as Track Template"
                : $"{Items.Count} track templates",
            BrowserCategory.Favorites => $"{Items.Count} favorites",
            BrowserCategory.Samples => query.Length > 0 || _tagFilter.Count > 0
                ? $"{Items.Count(i => i.Kind is BrowserItemKind.Sample or BrowserItemKind.Clip)} found"
                : $"{Items.Count(i => i.Kind is BrowserItemKind.Sample or BrowserItemKind.Clip)} files",
            _ => _catalog.IsScanning ? $"Scanning… {_scanningName}"
                : !_catalog.CanScan ? "Plug-in scanner not found"
                : _catalog.Failures.Count > 0
                    ? $"{_catalog.Plugins.Count} plug-ins · {_catalog.Failures.Count} failed"
                    : $"{_catalog.Plugins.Count} plug-ins",
        };
    }

    /// <summary>Makes the Items collection show exactly the given
    /// entries, in that order. Entries that stay keep their row identity —
    /// the list virtualises its containers, so a rebuild that recreates
    /// them is heavy and also re-fires each entry's own queries.</summary>
    void SyncItems(IEnumerable<BrowserItem> source)
    {
        var wanted = source.ToList();
        // Relies on the items' equality. Rows that compare equal are kept as the same row.
        var keep = new HashSet<BrowserItem>(wanted);
        // The entries that are in both lists, in the current order. When
        // that order is exactly the wanted one and only find-and-insert
        // would remain, reorder in place instead.
        var staying = Items.Where(keep.Contains).ToList();
        // True when the staying rows form a subsequence of wanted.
        bool InOrder()
        {
            var want = 0;
            foreach (var item in wanted)
            {
                if (want < staying.Count && staying[want].Equals(item)) { want++; }
            }
            return want == staying.Count;
        }
        // With nothing shared or a changed order, rebuilding is simpler than moving rows.
        if (staying.Count == 0 || !InOrder())
        {
            Items.Clear();
            foreach (var item in wanted) { Items.Add(item); }
            return;
        }
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(Items[i]))
            {
                Items.RemoveAt(i);
            }
        }
        for (var i = 0; i < wanted.Count; i++)
        {
            // After the removals Items is a subsequence of wanted, so inserting at each mismatch
            // lines the two up.
            if (i >= Items.Count || !Items[i].Equals(wanted[i]))
            {
                Items.Insert(i, wanted[i]);
            }
        }
        // Nothing should remain here; this trims any leftover rows.
        while (Items.Count > wanted.Count)
        {
            Items.RemoveAt(Items.Count - 1);
        }
    }
    /// <summary>Adds the item to the selected track (double-click).</summary>
    public void Activate(BrowserItem item, ulong? trackId = null, int? index = null,
        bool showDevices = true)
    {
        if (item.Kind is BrowserItemKind.Folder or BrowserItemKind.Parent
            or BrowserItemKind.VendorFolder or BrowserItemKind.VendorParent)
        {
            Open(item);
            return;
        }
        if (item.Kind == BrowserItemKind.Sample && item.Path is { } samplePath)
        {
            ActivateSample(samplePath, trackId);
            return;
        }
        if (item.Kind == BrowserItemKind.Template)
        {
            // Track id 0 is not selected before inserting.
            if (trackId is { } t and not 0)
            {
                _owner.Session.SelectTrack(t);
            }
            _owner.Execute("template.insertTracks", new JsonObject { ["id"] = item.TypeId });
            return;
        }
        if (item.Kind == BrowserItemKind.Clip && item.Path is { } clipPath)
        {
            _owner.ImportFilesAsync([clipPath], _owner.Tracks
                .FirstOrDefault(t => t.Id == (trackId ?? _owner.Session.SelectedTrackId)),
                _owner.Session.StartMarker);
            return;
        }
        if (item.Missing)
        {
            _owner.InfoText = $"{item.Name} is not installed.";
            return;
        }
        // Double-clicking a preset while a device of its kind is being
        // hot-swapped applies it to that device.
        if (item is { Kind: BrowserItemKind.Preset, Preset: { } presetId }
            && trackId is null && index is null
            && _owner.HotSwap is { } hot && hot.HotSwapsPresetsOf(item.TypeId))
        {
            hot.ApplyPreset(presetId);
            return;
        }
        // Adding an instrument or a preset is ONE undo stroke: the device,
        // its preset, its name. Ctrl+Z right after undoes exactly what the
        // user just asked for.
        using var undoGroup = item.IsPreset || item.IsInstrument
            ? _owner.Session.BeginUndoGroup($"Add {DeviceTypes.DefaultName(item.TypeId)}")
            : null;
        // An explicit track (the double-click) wins; everything else acts on
        // the current selection.
        var target = trackId ?? _owner.Session.SelectedTrackId;
        // Target 0 is accepted without looking up a track.
        if (target is null || (target != 0 && _owner.Session.Project.FindTrack(target.Value) is null))
        {
            _owner.InfoText = "Select a track first.";
            return;
        }
        var track = _owner.Session.Project.FindTrack(target!.Value);

        // A drum synth on a Drum Rack track goes onto one of the rack's pads
        // rather than onto the track as a second device.
        if (item.TypeId == "drumsynth" && track is not null && PlaceOnDrumRack(item, track))
        {
            if (_owner.Session.SelectedTrackId != target.Value)
            {
                _owner.Session.SelectTrack(target.Value);
            }
            if (showDevices) { _owner.ShowDevices = true; }
            return;
        }
        ulong? newDeviceId = null;

        if (item.IsInstrument)
        {
            if (track?.Type != TrackType.Midi)
            {
                _owner.InfoText = "Instruments can only be placed on MIDI tracks.";
                return;
            }
            _owner.InfoText = $"Loading {item.Name}…";
            // A track with an instrument rack of parallel chains gets the instrument in a chain,
            // not as the track instrument.
            var parallel = track.Racks.FirstOrDefault(r => r.IsParallel && r.IsInstrument);
            if (parallel is not null)
            {
                // The destination is the selected chain in the rack box when it is on this
                // track; otherwise the rack's first chain.
                var chainId = _owner.Device.TrackId == target.Value
                    ? _owner.Device.ViewForRack(parallel.Id).SelectedChainId : null;
                var added = _owner.Execute("rack.setChainInstrument", IsolateIfNeeded(new JsonObject
                {
                    ["trackId"] = target.Value,
                    ["rackId"] = parallel.Id,
                    ["chainId"] = chainId ?? parallel.Chains[0].Id,
                    ["type"] = item.TypeId,
                    ["name"] = DeviceName(item),
                }, item.TypeId));
                if (added?["deviceId"] is { } deviceIdNode)
                {
                    newDeviceId = deviceIdNode.GetValue<ulong>();
                    _owner.InfoText = "";
                    // The preset is applied in a second step to the device the rack just created.
                    ApplyPresetOf(item, target.Value, newDeviceId.Value);
                }
            }
            else if (_owner.Execute("instrument.set", IsolateIfNeeded(
                    PresetArgs(item, new JsonObject { ["trackId"] = target.Value, ["type"] = item.TypeId }), item.TypeId)) is not null
                || _owner.Session.Project.FindTrack(target.Value)?.Instrument?.Type == item.TypeId)
            {
                _owner.InfoText = "";
                // Id 0 opens the track's instrument editor.
                newDeviceId = 0;
                // A track still under its generated "Track N" name takes the
                // instrument's name, so the project reads as what it is
                // rather than a wall of numbers. A name somebody chose is
                // theirs and is never overwritten.
                var landed = _owner.Session.Project.FindTrack(target.Value);
                if (landed is not null && DawSession.HasDefaultTrackName(landed))
                {
                    _owner.Execute("track.rename", new JsonObject { ["trackId"] = target.Value, ["name"] = item.Name });
                }
            }
        }
        else
        {
            // A MIDI effect lands in the selected track's parallel rack: into its
            // selected chain, after that chain's last device.
            if (index is null && DeviceTypes.FindBuiltIn(item.TypeId) is { Category: DeviceCategory.MidiEffect }
                && track?.Racks.FirstOrDefault(r => r.IsParallel && r.IsInstrument) is { } rack)
            {
                var chainId = _owner.Device.TrackId == target.Value
                    ? _owner.Device.ViewForRack(rack.Id).SelectedChainId : null;
                var midi = _owner.Execute("rack.addChainMidiEffect", new JsonObject
                {
                    ["trackId"] = target.Value,
                    ["rackId"] = rack.Id,
                    ["chainId"] = chainId ?? rack.Chains[0].Id,
                    ["type"] = item.TypeId,
                    ["name"] = DeviceName(item),
                });
                if (midi?["deviceId"] is { } midiId)
                {
                    ApplyPresetOf(item, target.Value, midiId.GetValue<ulong>());
                }
                if (showDevices) { _owner.ShowDevices = true; }
                return;
            }
            var args = PresetArgs(item, new JsonObject { ["trackId"] = target.Value, ["type"] = item.TypeId });
            if (index is { } atIndex)
            {
                args["index"] = atIndex;
            }
            IsolateIfNeeded(args, item.TypeId);
            _owner.InfoText = $"Loading {item.Name}…";
            var result = _owner.Execute("device.add", args);
            if (result is not null)
            {
                _owner.InfoText = "";
                // The result is assumed to carry a deviceId whenever it is not null.
                newDeviceId = result["deviceId"]!.GetValue<ulong>();
            }
        }

        if (_owner.Session.SelectedTrackId != target.Value)
        {
            _owner.Session.SelectTrack(target.Value);
        }
        if (showDevices)
        {
            _owner.ShowDevices = true;
        }
        // The editor comes forward only when the addition actually happened —
        // "track already has an instrument" must not flip the open window back
        // to the device list.
        if (newDeviceId is { } id)
        {
            _owner.ShowAddedDeviceEditor(target.Value, id);
        }
    }
    /// <summary>A double click in the list: an instrument starts a track of
    /// its own; everything else is activated as usual.</summary>
    public void ActivateFromList(BrowserItem item)
    {
        // Presets are REPLACEMENTS when a device of their kind is being
        // hot-swapped: they go on that device, not onto a new track.
        var hotSwap = item.IsPreset && _owner.HotSwap is { } hot && hot.HotSwapsPresetsOf(item.TypeId);

        // A drum synth on the selected Drum Rack track is NOT a device to
        // add — it is what the rack plays.
        var onDrumRack = item.TypeId == "drumsynth" && _owner.Session.SelectedTrackId is { } t
            && _owner.Session.Project.FindTrack(t)?.Instrument?.Type == "drumrack";
        // Only an installed instrument that is not a hot-swap preset or a drum synth on a Drum
        // Rack gets a new track.
        if (item is { IsDevice: true, IsInstrument: true, Missing: false }
            && !hotSwap && !onDrumRack)
        {
            _owner.AddInstrumentOnNewTrack(item);
        }
        else
        {
            Activate(item);
        }
    }

    /// <summary>A drum synth activated on a Drum Rack track: it becomes the
    /// sound of the selected pad when that is empty, otherwise of the first
    /// empty pad.</summary>
    bool PlaceOnDrumRack(BrowserItem item, TrackModel track)
    {
        // The rack the user is looking at in the device box when it shows
        // this track; otherwise the track's own Drum Rack instrument.
        var drumRack = _owner.Device.TrackId == track.Id
            ? _owner.Device.Devices.OrderByDescending(d => d.IsSelected)
                .FirstOrDefault(d => d.IsDrumRack)
            : null;
        var preset = item.Kind == BrowserItemKind.Preset ? item.Preset : null;
        if (drumRack is not null)
        {
            // The selected pad when it is empty, otherwise the lowest empty pad. If every pad is
            // full, the selected pad is replaced.
            var from = drumRack.SelectedPad;
            var target = drumRack.Pads.FirstOrDefault(p => p.Index == from) is { HasContent: false }
                ? from
                : drumRack.Pads.OrderBy(p => p.Index).FirstOrDefault(p => !p.HasContent)?.Index ?? from;
            // The device box's rack does the placing, with the preset when the row is one.
            drumRack.SetPadSynth(target, null, preset);
            return true;
        }
        if (track.Instrument is not { Type: "drumrack" } rack)
        {
            return false;
        }
        // Pads 0–15 that have no sample and no synth. When all are taken, pad 0 is used.
        var pad = Enumerable.Range(0, 16).Where(p => rack.PadSample(p) is null
            && DrumSynthLayout.PadModel(rack.Param, p) is null).DefaultIfEmpty(0).First();
        _owner.Execute("drumrack.setPadSynth", preset is null
            ? new JsonObject { ["trackId"] = track.Id, ["pad"] = pad }
            : new JsonObject { ["trackId"] = track.Id, ["pad"] = pad, ["preset"] = preset });
        return true;
    }
    /// <summary>Asks for the device to run isolated when the owner says its
    /// type should by default.</summary>
    JsonObject IsolateIfNeeded(JsonObject args, string type)
    {
        if (_owner.IsolateByDefault(type))
        {
            args["isolated"] = true;
        }
        return args;
    }
    static string DeviceName(BrowserItem item) =>
        item.IsPreset ? DeviceTypes.DefaultName(item.TypeId) : item.Name;

    /// <summary>A preset choice travels with the device when it is added.</summary>
    static JsonObject PresetArgs(BrowserItem item, JsonObject args)
    {
        if (item is { Kind: BrowserItemKind.Preset, Preset: { } presetId })
        {
            args["preset"] = presetId;
        }
        return args;
    }

    /// <summary>Applies the preset a row carries to a device that has just
    /// been added in its default state.</summary>
    void ApplyPresetOf(BrowserItem item, ulong trackId, ulong deviceId)
    {
        if (item is { Kind: BrowserItemKind.Preset, Preset: { } presetId })
        {
            _owner.Execute("device.applyPreset", new JsonObject
            {
                ["trackId"] = trackId, ["deviceId"] = deviceId, ["preset"] = presetId,
            });
        }
    }
    void ActivateSample(string path, ulong? trackId)
    {
        // An explicit track wins over the selection. With neither, the file is imported below.
        var track = (trackId ?? _owner.Session.SelectedTrackId) is { } selected
            ? _owner.Session.Project.FindTrack(selected)
            : null;
        // On a track with a layered rack the sample goes to the selected
        // Sampler or Drum Rack in the device box; otherwise into the track's
        // Drum Rack pad or instrument.
        if (track?.Racks.Any(r => r.IsParallel && r.IsInstrument) == true)
        {
            // Only a Sampler or Drum Rack in a device box showing this track can take the file.
            // Otherwise the user is asked to pick one.
            var drumBox = _owner.Device.TrackId == track.Id
                ? _owner.Device.Devices
                    .OrderByDescending(d => d.IsSelected)
                    .FirstOrDefault(d => d.IsSampler || d.IsDrumRack)
                : null;
            if (drumBox is not null)
            {
                if (drumBox.IsDrumRack)
                {
                    drumBox.LoadPad(drumBox.SelectedPad, path);
                }
                else
                {
                    drumBox.LoadSample(path);
                }
            }
            else
            {
                _owner.InfoText = "Select a branch Sampler or Drum Rack to load this sample.";
            }
            return;
        }
        if (track is { Type: TrackType.Midi, Instrument.Type: "drumrack" } rackTrack)
        {
            // The selected pad of this track's rack in the device box, or pad 0.
            var selectedPad = _owner.Device.Devices
                .FirstOrDefault(d => d.IsDrumRack && d.TrackId == rackTrack.Id)
                ?.SelectedPad ?? 0;
            var rack = rackTrack.Instrument!;
            // Which pad a new sample lands on: the selected one when it is
            // free, otherwise the first free one — loading onto a taken pad
            // must not replace the sample the user meant to keep.
            var targetPad = rack.PadSample(selectedPad) is null
                ? selectedPad
                : Enumerable.Range(0, 16).Where(p => rack.PadSample(p) is null)
                    .DefaultIfEmpty(selectedPad).First();
            _owner.Execute("drumrack.loadPad", new JsonObject
            {
                ["trackId"] = rackTrack.Id,
                ["pad"] = targetPad,
                ["path"] = path,
            });
            // Not awaited. The track may be renamed after its sample.
            _ = _owner.AutoNameAfterSampleAsync(rackTrack.Id, path);
        }
        else if (track is { Type: TrackType.Midi } instrumentTrack)
        {
            _owner.Execute("instrument.loadSample", new JsonObject
            {
                ["trackId"] = instrumentTrack.Id,
                ["path"] = path,
            });
            _ = _owner.AutoNameAfterSampleAsync(instrumentTrack.Id, path);
        }
        else
        {
            // Anything else imports the file, onto the track when it is an
            // audio track.
            _owner.ImportFilesAsync([path], track?.Type == TrackType.Audio
                ? _owner.Tracks.FirstOrDefault(v => v.Id == track.Id) : null,
                _owner.Session.StartMarker);
        }
    }
}
