using System.Globalization;
using System.Text.Json;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// Rolling on-save <c>project.bak</c> copies, so an unwanted save (or a corrupted manifest) is recoverable.
/// </summary>
public static class ProjectBackups
{
    /// <summary>
    /// Read and written through Volatile so a change from another thread is seen by the next save.
    /// </summary>
    private static int _keep = DefaultKeep;
    /// <summary>
    /// The user's preferred history depth - this many dated files per project, in
    /// addition to the always-kept project.bak. Clamped to <see cref="MinKeep"/>..
    /// <see cref="MaxKeep"/>; changing it never deletes an existing dated file.
    /// </summary>
    public static int Keep
    {
        get => Volatile.Read(ref _keep);
        set => Volatile.Write(ref _keep, Math.Clamp(value, MinKeep, MaxKeep));
    }

    /// <summary>
    /// project.bak's file name; like every backup it holds one JSON document in the same form as project.json.
    /// </summary>
    public const string BakName = "project.bak";
    /// <summary>The backup folder's name.</summary>
    public const string FolderName = "Backup";
    /// <summary>How many dated files a project keeps by default, before project.bak.</summary>
    public const int DefaultKeep = 10;
    /// <summary>The lowest value <see cref="Keep"/> accepts.</summary>
    public const int MinKeep = 1;
    /// <summary>The highest.</summary>
    public const int MaxKeep = 100;

    /// <summary>Dated file names' timestamp, local time at save.</summary>
    private const string TimeFormat = "yyyy-MM-dd HHmmss";

    /// <summary>project.bak's path.</summary>
    public static string BakPath(string bundlePath) => Path.Combine(bundlePath, BakName);

    /// <summary>The Backup folder's path.</summary>
    public static string FolderPath(string bundlePath) => Path.Combine(bundlePath, FolderName);

    /// <summary>One restorable snapshot: a file and the instant it was saved.</summary>
    /// <param name="Path">Full path to the backup file.</param>
    /// <param name="SavedAtUtc">Its modification time in UTC (the file's own last-write time).</param>
    /// <param name="IsBak">True for project.bak, false for a dated file.</param>
    public sealed record Entry(string Path, DateTime SavedAtUtc, bool IsBak)
    {
        /// <summary>For a dropdown: the local date and time, in a stable readable form.</summary>
        public string Label => SavedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            + (IsBak ? " (" + BakName + ")" : "");
    }

    /// <summary>
    /// Called by the save path before the manifest at <paramref name="bundlePath"/> is overwritten: copies the
    /// current manifest to project.bak and to a dated file in the Backup folder, then prunes the oldest dated files.
    /// A missing or unreadable current manifest is skipped.
    /// </summary>
    internal static void BeforeSave(string bundlePath)
    {
        string manifest = ProjectFile.ManifestPath(bundlePath);
        if (!File.Exists(manifest))
        {
            return; // a first save of a brand-new bundle - there is no past version to keep.
        }
        DateTime written = File.GetLastWriteTimeUtc(manifest);
        string bak = BakPath(bundlePath);
        // project.bak carries the manifest's own write time, so an equal time means this version
        // is already backed up and the save does no duplicate work.
        if (File.Exists(bak) && File.GetLastWriteTimeUtc(bak) == written)
        {
            // project.bak already holds this version.
            return;
        }
        LoadedProject previous;
        try
        {
            // The manifest is loaded and re-serialized rather than copied, so a backup is always a
            // document that parsed.
            previous = ProjectFile.LoadManifest(manifest, bundlePath);
        }
        catch (Exception ex) when (ex is ProjectFormatException or IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException)
        {
            return; // an unreadable current version has nothing recoverable to back up - its own problem, not this save's.
        }
        byte[] snapshot = JsonSerializer.SerializeToUtf8Bytes(ProjectFile.ToDto(previous.Project, previous.Transport, bundlePath, states: null), ProjectJsonContext.Default.ProjectDto);
        ProjectFile.WriteAtomic(bak, snapshot);
        // Dated file name and project.bak's write time both use the manifest's write time, which
        // is how List recognises the two as the same state.
        File.SetLastWriteTimeUtc(bak, written); // project.bak tracks the file it preserves.
        string folder = FolderPath(bundlePath);
        Directory.CreateDirectory(folder);
        string dated = Path.Combine(folder, "project " + written.ToLocalTime().ToString(TimeFormat, CultureInfo.InvariantCulture) + ".json");
        // An existing dated file for that second is kept, not overwritten.
        if (!File.Exists(dated))
        {
            ProjectFile.WriteAtomic(dated, snapshot);
            File.SetLastWriteTimeUtc(dated, written);
        }
        // Prune after writing, keeping the newest Keep dated files.
        foreach (Entry extra in Dated(bundlePath).Skip(Keep))
        {
            try
            {
                File.Delete(extra.Path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Lists the restorable versions of a project, newest first: project.bak and the Backup folder's
    /// dated copies. A dated copy saved at the same instant as project.bak is left out, so the same
    /// state is never listed twice.
    /// </summary>
    public static IReadOnlyList<Entry> List(string bundlePath)
    {
        string bundle = ProjectFile.NormalizePath(bundlePath);
        string bak = BakPath(bundle);
        Entry? kept = File.Exists(bak) ? new Entry(bak, File.GetLastWriteTimeUtc(bak), IsBak: true) : null;
        // A dated copy with project.bak's exact time holds the same state and is left out.
        IEnumerable<Entry> dated = Dated(bundle).Where(d => kept is null || d.SavedAtUtc != kept.SavedAtUtc);
        return [.. (kept is null ? dated : dated.Prepend(kept))
            .OrderByDescending(e => e.SavedAtUtc).ThenByDescending(e => e.IsBak)]; // project.bak wins a tie
    }

    /// <summary>
    /// The newest version of a project that still loads cleanly - project.bak first, then each
    /// dated copy newest-first - or null if none does. Lets a caller recover a project whose
    /// current project.json is invalid, from before the corruption happened.
    /// </summary>
    public static Entry? LatestValid(string bundlePath)
    {
        string bundle = ProjectFile.NormalizePath(bundlePath);
        foreach (Entry candidate in List(bundle))
        {
            try
            {
                ProjectFile.LoadManifest(candidate.Path, bundle);
                return candidate;
            }
            catch (Exception ex) when (ex is ProjectFormatException or IOException or UnauthorizedAccessException
                or ArgumentException or InvalidOperationException)
            { } // corrupt or unreadable - fall through to the next, older, version.
        }
        return null;
    }

    private static IEnumerable<Entry> Dated(string bundlePath)
    {
        string folder = FolderPath(bundlePath);
        if (!Directory.Exists(folder))
        {
            return [];
        }
        // Files whose names do not parse with TimeFormat are ignored; parsed ones are still
        // ordered by their file write time, not by the name.
        return Directory.EnumerateFiles(folder, "project *.json")
            .Select(path => (Path: path, Ok: DateTime.TryParseExact(
                System.IO.Path.GetFileNameWithoutExtension(path)["project ".Length..], TimeFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime at), At: at))
            .Where(f => f.Ok)
            .Select(f => new Entry(f.Path, File.GetLastWriteTimeUtc(f.Path), IsBak: false))
            .OrderByDescending(e => e.SavedAtUtc)
            .ToList();
    }
}
