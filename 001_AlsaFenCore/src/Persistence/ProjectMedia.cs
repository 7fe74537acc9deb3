using System.Collections.Immutable;
using System.Security.Cryptography;
using AlsaFen.Core.Model;
using AlsaFen.Core.Modular;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// The audio files a session depends on: clips, instruments, devices and their sources. They must be one folder
/// with the project file, because a path outside the bundle is gone the next time the project is opened elsewhere.
/// </summary>
public static class ProjectMedia
{
    /// <summary>
    /// Ordinal distinct removes only exact repeats; two spellings of one file stay separate entries
    /// and map to the same collected copy.
    /// </summary>
    public static IEnumerable<string> Paths(Project project) => project.Tracks.SelectMany(Paths)
        .Concat(DevicePaths(project.Master.Devices)).Distinct(StringComparer.Ordinal);

    private static IEnumerable<string> Paths(TrackModel track)
    {
        foreach (var clip in track.Clips.Concat(track.SessionClips.Values.Select(s => s.Clip))
            .Concat(track.TakeLanes.SelectMany(l => l.Clips)).Concat(track.Alternatives.SelectMany(a => a.Clips)).OfType<AudioClipModel>())
            yield return clip.FilePath;

        if (track.Instrument is { } samples)
        {
            if (samples.SamplePath is { } sample) yield return sample;
            foreach (var file in samples.PadSamples.Values) yield return file;
        }

        // Only a modular instrument type has its state read as a patch; other state is opaque
        // here.
        if (track.Instrument is { Type: var modular, State: { } modularState })
            foreach (var file in ModularCatalog.IsModular(modular) ? PatchFiles(modularState) : [])
                yield return file;

        foreach (var path in DevicePaths(track.Devices.Concat(track.ClipEffects))) yield return path;

        // A frozen track still depends on its source's files, so unfreezing elsewhere needs them
        // too.
        if (track.Frozen is { Source: var source })
            foreach (var path in Paths(source))
                yield return path;
    }

    private static IEnumerable<string> DevicePaths(IEnumerable<DeviceModel> devices)
    {
        foreach (var device in devices)
        {
            // A modular patch names its own files besides the one the device's path names.
            if (device.State is { } patchState && ModularCatalog.IsModular(device.Type))
                foreach (var patchFile in PatchFiles(patchState)) yield return patchFile;

            if (DeviceMedia.FilePath(device.Type, device.State) is { } file) yield return file;
            if (device.Source is { } source)
            {
                if (source.SamplePath is { } sample) yield return sample;
                foreach (var value in source.PadSamples.Values) yield return value;
            }
        }
    }

    private static IEnumerable<string> PatchFiles(byte[] state)
    {
        try
        {
            return ModularPatch.FromState(state).Files.ToList();
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // The caller has been promised a list of audio files, not an exception.
            return [];
        }
    }

    /// <summary>Re-points the files a modular patch names.</summary>
    /// <remarks>A patch that cannot be read is returned as it is rather than thrown.</remarks>
    private static byte[]? RemapPatch(string type, byte[]? state, Func<string, string> map)
    {
        // Non-modular state is passed through untouched, so DeviceMedia.Remap still sees its
        // original bytes.
        if (state is null || !ModularCatalog.IsModular(type)) return state;

        try
        {
            return ModularPatch.FromState(state).RemapFiles(map).ToState();
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return state; }
    }

    public static Project Remap(Project project, IReadOnlyDictionary<string, string> paths)
    {
        // Paths not in the map are kept as they are, so a partial map re-points only what it
        // names.
        string Map(string path) => paths.TryGetValue(path, out var moved) ? moved : path;
        ClipModel Clip(ClipModel clip) => clip is AudioClipModel audio ? audio with { FilePath = Map(audio.FilePath) } : clip;
        TrackModel Track(TrackModel track) => track with
        {
            Clips = track.Clips.Select(Clip).ToImmutableList(),
            TakeLanes = track.TakeLanes.Select(l => l with { Clips = l.Clips.Select(Clip).ToImmutableList() }).ToImmutableList(),
            Alternatives = track.Alternatives.Select(a => a with { Clips = a.Clips.Select(Clip).ToImmutableList() }).ToImmutableList(),
            SessionClips = track.SessionClips.Select(p => new KeyValuePair<ulong, SessionClipModel>(p.Key, p.Value with { Clip = Clip(p.Value.Clip) })).ToImmutableDictionary(),
            Instrument = track.Instrument is { } b
                ? b with { SamplePath = b.SamplePath is { } s ? Map(s) : null,
                    PadSamples = b.PadSamples.Select(p => new KeyValuePair<int, string>(p.Key, Map(p.Value))).ToImmutableDictionary(),
                    State = RemapPatch(b.Type, b.State, Map) }
                : null,
            Devices = RemapDevices(track.Devices, Map),
            ClipEffects = track.ClipEffects.Count == 0 ? track.ClipEffects
                : RemapDevices(track.ClipEffects, Map),
            Frozen = track.Frozen is { } frozen ? frozen with { Source = Track(frozen.Source) } : null,
        };

        return project with
        {
            Tracks = project.Tracks.Select(Track).ToImmutableList(),
            Master = project.Master with { Devices = RemapDevices(project.Master.Devices, Map) },
        };
    }

    /// <summary>A clip pointed at the media of its collected copy (see <see cref="Collect"/>): an audio
    /// clip takes the copy's file, anything else is returned as it is.</summary>
    public static ClipModel WithOwnedMedia(ClipModel clip, ClipModel collected) =>
        clip is AudioClipModel audio && collected is AudioClipModel copy ? audio with { FilePath = copy.FilePath } : clip;

    private static ImmutableList<DeviceModel> RemapDevices(ImmutableList<DeviceModel> devices, Func<string, string> map) => devices.Select(d =>
    {
        var source = d.Source is { } b
            ? b with { SamplePath = b.SamplePath is { } s ? map(s) : null,
                PadSamples = b.PadSamples.Select(k => new KeyValuePair<int, string>(k.Key, map(k.Value))).ToImmutableDictionary() }
            : null;
        // The patch is remapped before DeviceMedia.Remap, so both layers of state are re-pointed.
        return d with { Source = source, State = DeviceMedia.Remap(d.Type, RemapPatch(d.Type, d.State, map), map) };
    }).ToImmutableList();

    /// <summary>Make the project travel: copy every file the session uses (instruments and devices included)
    /// into Samples\Collected and swap the paths to it.</summary>
    /// <remarks>The collected name carries the file's own SHA-256, so a changed file is collected under a new name
    /// instead of overwriting the earlier copy.</remarks>
    public static Project Collect(Project project, string bundle)
    {
        var folder = Path.Combine(Path.GetFullPath(bundle), "Samples", "Collected");
        var files = Paths(project).ToArray();
        // Every path is checked before anything is copied, so a missing file leaves no partial
        // collection behind.
        foreach (var file in files) if (!File.Exists(file)) throw new FileNotFoundException("Project audio file is missing: " + file, file);

        var moved = new Dictionary<string, string>(StringComparer.Ordinal);
        // The trailing separator keeps a sibling folder that shares the bundle's name as a prefix
        // from counting as inside it. Comparison is ordinal, so a case difference in the path
        // means the file is copied.
        var inside = Path.GetFullPath(bundle).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var file in files)
        {
            var full = Path.GetFullPath(file);
            // Files already under the bundle are mapped to their full path, so the project stops
            // depending on the working directory for them.
            if (full.StartsWith(inside, StringComparison.Ordinal)) { moved[file] = full; continue; }   // already travels

            Directory.CreateDirectory(folder);
            // The file named by what it is: a second collect of the same audio must find the first one's copy.
            // Holding the handle across hash and copy keeps the bytes hashed and the bytes copied the same.
            using var source = File.OpenRead(full);
            var hash = Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant();
            var stem = Path.GetFileNameWithoutExtension(full);
            // A file already collected carries its hash in the stem; dropping it keeps a second
            // collect from stacking hashes, so name-abc stays name-abc rather than becoming
            // name-abc-abc.
            if (stem.EndsWith("-" + hash, StringComparison.Ordinal)) stem = stem[..^(hash.Length + 1)];
            // The stem is cut to 80 characters so a long source name plus 64 hex digits and the
            // extension stays within path limits; the hash alone keeps names distinct.
            var target = Path.Combine(folder, stem[..Math.Min(stem.Length, 80)] + "-" + hash + Path.GetExtension(full));
            if (!File.Exists(target))
            {
                // Named after the snapshot's bytes and published whole: a pass killed while copying must not
                // leave a file under the final name to be trusted as this audio forever after.
                var staging = target + $".{Guid.NewGuid():N}.tmp";
                try
                {
                    // Hashing read the stream to its end, so the copy must rewind or it would
                    // write an empty file.
                    source.Position = 0;
                    using (var copy = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        source.CopyTo(copy);
                        copy.Flush(flushToDisk: true);
                    }
                    // Move fails if another pass published the same target after the existence
                    // check; the bytes under that name are the same audio by hash.
                    File.Move(staging, target);
                }
                finally { if (File.Exists(staging)) File.Delete(staging); }
            }
            // Keys are the paths as the project holds them, because Remap looks them up by exact
            // ordinal match.
            moved[file] = target;
        }
        return Remap(project, moved);
    }
}
