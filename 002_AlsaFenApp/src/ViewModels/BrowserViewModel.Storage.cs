/*
 * Builds the rows for the Favorites section and the Samples section from the settings and the file
 * system. FavoriteItems reads each stored favorite key by its form: a preset key, a file path, a
 * hidden plug-in or a device type id. It looks each one up in the list that DeviceItems builds
 * from built-in devices and visible plug-ins. SampleItems lists the open sample folder as a tree
 * of expanded folders. When a search or a tag filter is set, it instead walks the whole tree
 * through EnumerateCandidateAudioFiles and keeps the matches. That walk is depth-first on a stack
 * and stops after maxCount files, so very large trees are listed only in part.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;

namespace AlsaFen.App.ViewModels;

// Reading favorites and folders from disk and showing them as rows.
public sealed partial class BrowserViewModel : ObservableObject
{
    /// <summary>
    /// Every built-in device, then every visible plug-in, as plain Device rows; FavoriteItems uses
    /// this list to look up the type ids it knows.
    /// </summary>
    IEnumerable<BrowserItem> DeviceItems() =>
        DeviceTypes.BuiltIn.Select(d => new BrowserItem(d.Type, d.Name, "Built-in",
                d.Category == DeviceCategory.Instrument, BrowserItemKind.Device))
            .Concat(_catalog.Plugins.Where(p => IsPluginVisible(p.TypeId)).Select(p => new BrowserItem(
                p.TypeId, p.Name, p.Vendor + " · " + p.Format.ToUpperInvariant(), p.Instrument, BrowserItemKind.Device)));
    IEnumerable<BrowserItem> FavoriteItems(string group)
    {
        // A type id that occurs more than once keeps its first row, and built-ins come first in
        // DeviceItems, so a built-in wins over a plug-in with the same id.
        var known = DeviceItems().GroupBy(i => i.TypeId).ToDictionary(g => g.Key, g => g.First());
        // A group name that matches no group yields no rows rather than throwing.
        var items = Settings.FavoriteGroups.FirstOrDefault(g => g.Name == group)?.Items ?? [];
        foreach (var id in items)
        {
            // Splitting into at most three parts keeps any further colons inside the preset id:
            // "preset:synth:a:b" gives type "synth" and preset "a:b". A "preset:" key with fewer
            // parts falls through to the later branches.
            if (id.StartsWith("preset:", StringComparison.Ordinal)
                && id.Split(':', 3) is { Length: 3 } parsed)
            {
                var typeId = parsed[1];
                var presetId = parsed[2];
                // d stays null for an unknown type, and the row is then not marked as an
                // instrument.
                var owner = known.TryGetValue(typeId, out var d) ? d.Name : DeviceTypes.DefaultName(typeId);
                // Only factory presets are searched for a display name; when none matches, the raw
                // preset id is shown as the name.
                var preset = FactoryPresets.For(typeId).FirstOrDefault(p => p.Id == presetId);
                yield return new BrowserItem(typeId, preset?.Name ?? presetId, owner + " Preset",
                    d?.IsInstrument ?? false, BrowserItemKind.Preset, Preset: presetId);
            }
            else if (id.StartsWith("file:", StringComparison.Ordinal)
                || id.Contains(Path.DirectorySeparatorChar) || id.Contains(Path.AltDirectorySeparatorChar))
            {
                // Keys written by ItemKey carry the "file:" prefix, and bare paths containing a
                // separator are accepted too, matching what IsFavorite and RemoveFavorites check.
                var filePath = id.StartsWith("file:", StringComparison.Ordinal)
                    ? id["file:".Length..] : id;
                if (File.Exists(filePath))
                {
                    var extension = Path.GetExtension(filePath).ToLowerInvariant();
                    // AudioExtensions holds lower-case extensions with their dot, so the extension
                    // is lowered first; any other existing file is shown as a clip.
                    var isAudio = AudioExtensions.Contains(extension);
                    var name = Path.GetFileNameWithoutExtension(filePath);
                    // Dropping the dot gives, for example, ".wav" → "WAV · Audio". This is only
                    // reached for audio, so the extension is never empty here.
                    var detail = isAudio
                        ? extension[1..].ToUpperInvariant() + " · Audio"
                        : "Clip File";
                    yield return new BrowserItem(string.Empty, name, detail, false,
                        isAudio ? BrowserItemKind.Sample : BrowserItemKind.Clip, filePath);
                }
                else
                {
                    // A favorite whose file has gone is still listed, as a missing Sample row, so
                    // it can be seen and removed.
                    yield return new BrowserItem(string.Empty, Path.GetFileName(filePath),
                        "File missing", false, BrowserItemKind.Sample, filePath,
                        Missing: true);
                }
            }
            else if (_catalog.Plugins.Any(p => p.TypeId == id) && !IsPluginVisible(id))
            {
                continue; // a hidden plug-in — no warning, it is NOT a missing device
            }
            else
            {
                // A known id returns the shared row built by DeviceItems; any other id becomes a
                // Missing device row that asks for a rescan.
                yield return known.TryGetValue(id, out var device)
                    ? device
                    : new BrowserItem(id, DeviceTypes.DefaultName(id), "Not installed — rescan plug-ins",
                        false, BrowserItemKind.Device, Missing: true);
            }
        }
    }
    List<BrowserItem> SampleItems()
    {
        var result = new List<BrowserItem>();
        // The section's root folder; tags are read relative to it.
        var place = _section.Key;

        // One level of a folder's listing: folders first, then files. An
        // expanded folder lists its own contents right beneath it.
        void AddFolder(string dir, int depth)
        {
            try
            {
                // Folders whose names start with '.' are skipped. ToList materialises the listing
                // inside the try, so a read error lands in the catch below.
                foreach (var folder in Directory
                    .EnumerateDirectories(dir)
                    .Where(d => !Path.GetFileName(d).StartsWith('.'))
                    .Order(StringComparer.CurrentCultureIgnoreCase)
                    .ToList())
                {
                    var row = new BrowserItem(string.Empty, Path.GetFileName(folder), "Folder",
                        false, BrowserItemKind.Folder, folder, Depth: depth);
                    // Recursion is bounded: a folder at depth 32 or more is shown closed even when
                    // its key is in _expanded.
                    var isOpen = depth < 32 && _expanded.Contains(row.ExpandKey);
                    result.Add(row with { Expanded = isOpen });
                    if (isOpen)
                    {
                        AddFolder(folder, depth + 1);
                    }
                }

                // The folder's own audio and MIDI files.
                foreach (var file in Directory.EnumerateFiles(dir)
                    .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())
                        || DawSession.IsMidiLibraryFile(f))
                    .Order(StringComparer.CurrentCultureIgnoreCase).ToList())
                {
                    // MIDI files carry no tags; only audio files are looked up in TagStore.
                    var tags = DawSession.IsMidiLibraryFile(file)
                        ? (IReadOnlyList<string>)[] : TagStore.Tags(file, place);
                    result.Add(new BrowserItem(string.Empty, Path.GetFileNameWithoutExtension(file),
                        TagPrefix(tags) + FileDetail(file), false,
                        DawSession.IsMidiLibraryFile(file) ? BrowserItemKind.Clip : BrowserItemKind.Sample, file,
                        Depth: depth));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder we cannot read just doesn't list its contents.
            }
        }

        // The list is empty when the section is not a sample place, when no folder is open, or
        // when the open folder no longer exists on disk.
        if (place is null || _sampleFolder is not { } folder || !Directory.Exists(folder))
        {
            return result;
        }
        // Both the root comparison and the relative paths below work on full paths, so a relative
        // or differently written folder still matches.
        var full = Path.GetFullPath(folder);

        // Below the place's own root, a row leads one folder up.
        if (!string.Equals(Canonical(full), Canonical(Path.GetFullPath(place)),
                StringComparison.Ordinal)
            && Directory.GetParent(full) is { } parent)
        {
            // The ".." row shows the parent's name as its detail; opening it moves _sampleFolder
            // up one level.
            result.Add(new BrowserItem(string.Empty, "..", PlaceName(parent.FullName), false,
                BrowserItemKind.Parent, parent.FullName));
        }

        // Searching a place is searching its whole tree.
        var query = _search.Trim();
        // A search or an active tag filter replaces the one-level listing with a flat list of
        // matches from the whole tree under the open folder.
        if (query.Length > 0 || _tagFilter.Count > 0)
        {
            // Every space-separated term must match, and a leading '#' is ignored. For example,
            // "kick #dark" keeps a file whose relative path or tags contain "kick" and whose
            // relative path or tags contain "dark".
            var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            try
            {
                // At most 1000 audio and MIDI files are looked at: scanning a huge
                // tree would otherwise take long.
                foreach (var file in EnumerateCandidateAudioFiles(full, 1000, withMidi: true))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    var relative = Path.GetRelativePath(full, file);
                    var tags = TagStore.Tags(file, place);
                    // Every filter tag must be on the file, compared case-insensitively, and every
                    // term must appear in the relative path or inside one of the file's tags.
                    if (_tagFilter.All(t => tags.Contains(t, StringComparer.OrdinalIgnoreCase))
                        && terms.All(term => relative.Contains(term.TrimStart('#'), StringComparison.OrdinalIgnoreCase)
                            || tags.Any(t => t.Contains(term.TrimStart('#'), StringComparison.OrdinalIgnoreCase))))
                    {
                        // The subfolder under the open folder leads the detail with forward
                        // slashes, for example "drums/kicks · ".
                        var dir = Path.GetDirectoryName(relative);
                        var tagPrefix = string.IsNullOrEmpty(dir) ? "" : dir.Replace(Path.DirectorySeparatorChar, '/') + " · ";
                        result.Add(new BrowserItem(string.Empty, name, TagPrefix(tags) + tagPrefix + FileDetail(file), false,
                            DawSession.IsMidiLibraryFile(file) ? BrowserItemKind.Clip : BrowserItemKind.Sample, file));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder we cannot read just doesn't list its contents.
            }

            return result;
        }

        // With no search, the listing starts at the open folder at depth 0 and descends only into
        // expanded folders.
        AddFolder(full, 0);
        return result;
    }
    /// <summary>Audio files, and MIDI files too when <paramref name="withMidi"/> is set, under the
    /// folder and its visible subfolders, at most <paramref name="maxCount"/> of them.</summary>
    IEnumerable<string> EnumerateCandidateAudioFiles(string scopeFolder, int maxCount = 2000, bool withMidi = false)
    {
        // count tracks the returned files only, and the walk ends when it reaches maxCount; a
        // maxCount of 0 returns nothing.
        var count = 0;
        var pendingFolders = new Stack<string>();
        pendingFolders.Push(scopeFolder);

        while (pendingFolders.Count > 0 && count < maxCount)
        {
            // Subfolders are pushed before the folder's files are returned, so the deepest-pushed
            // folder is read next. Siblings are visited in reverse order of GetDirectories.
            var folder = pendingFolders.Pop();
            var subDirs = Array.Empty<string>();
            // A folder that cannot be read adds no subfolders and no files, and the walk goes on.
            try { subDirs = Directory.GetDirectories(folder); } catch { /* unreadable folder */ }
            foreach (var subDir in subDirs)
            {
                if (!Path.GetFileName(subDir).StartsWith('.'))
                {
                    pendingFolders.Push(subDir);
                }
            }
            var files = Array.Empty<string>();
            try { files = Directory.GetFiles(folder); } catch { /* unreadable folder */ }
            foreach (var f in files)
            {
                // Only the files returned count towards maxCount.
                if (AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())
                    || withMidi && DawSession.IsMidiLibraryFile(f))
                {
                    yield return f;
                    // The check runs after each yield, so a caller gets at most maxCount paths:
                    // with 1000, the 1000th match is returned and the walk stops.
                    if (++count >= maxCount)
                    {
                        yield break;
                    }
                }
            }
        }
    }
}
