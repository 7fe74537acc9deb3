using System.Text.Json;

namespace AlsaFen.Core;

/// <summary>
/// The tags a person has added and the tags they have struck off, kept apart from the files and from the
/// directories so that neither a rescan nor being wrong about a folder changes what they have typed in.
/// </summary>
/// <remarks>
/// In memory and on disk. The disk copy is what survives a relaunch. Last write wins and nothing is combined.
/// </remarks>
public sealed class SampleTagStore
{
    /// <summary>
    /// One store is shared by the whole app. The constructor reads the file, so that happens on
    /// first use of Default.
    /// </summary>
    public static SampleTagStore Default { get; } = new(Path.Combine(AppPaths.DataDirectory, "SampleTags.json"));

    private readonly string? _path;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by full path with ordinal comparison. Every caller normalizes paths with
    /// Path.GetFullPath before looking up.
    /// </summary>
    private readonly Dictionary<string, Edit> _edits;

    /// <summary>
    /// The tags a file derives from its name and location, memoised so that a library of a few thousand
    /// samples is derived once and then read rather than worked out again for every one of them.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _auto = new(StringComparer.Ordinal);

    public SampleTagStore(string? path)
    {
        _path = path;
        _edits = Load(path);
    }

    /// <summary>Raised after corrections have been applied or reset.</summary>
    public event EventHandler? Changed;

    private static Dictionary<string, Edit> Load(string? path)
    {
        try
        {
            // A file that holds JSON "null" deserializes to null and falls through to an empty
            // store.
            if (path != null && File.Exists(path)
                && JsonSerializer.Deserialize<Dictionary<string, Edit>>(File.ReadAllText(path)) is { } loaded)
                return new Dictionary<string, Edit>(loaded, StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A store that will not read is one that starts empty; it is rewritten on the next correction.
        }
        return new Dictionary<string, Edit>(StringComparer.Ordinal);
    }

    /// <summary>The tags a file carries: what its name and location say, less what has been struck off, plus what has been added.</summary>
    public IReadOnlyList<string> Tags(string path, string? root = null)
    {
        // The cached auto tags are keyed by path alone. Whichever call computes them first fixes
        // them, including the root that call used.
        var key = Path.GetFullPath(path);
        lock (_lock)
        {
            if (!_auto.TryGetValue(key, out var auto))
                _auto[key] = auto = SampleTags.AutoTags(key, root);
            if (!_edits.TryGetValue(key, out var edit))
                return auto;
            // Struck-off tags are taken out of the derived ones, and added tags already derived
            // are not listed twice. Derived tags come first.
            return auto.Where(t => !edit.Removed.Contains(t, StringComparer.OrdinalIgnoreCase))
                       .Concat(edit.Added.Where(t => !auto.Contains(t, StringComparer.OrdinalIgnoreCase)))
                       .ToList();
        }
    }

    public bool HasEdits(string path)
    {
        lock (_lock)
            return _edits.ContainsKey(Path.GetFullPath(path));
    }

    /// <param name="remove">What a person disagrees with. Anything the folder names or file name already give is recorded as a struck-off tag, and what they never gave is simply not added.</param>
    public void Apply(IEnumerable<string> paths, IEnumerable<string> add, IEnumerable<string> remove)
    {
        // Normalized outside the lock. "Kik" and "kick" collapse to one "Kick".
        var added = add.Select(SampleTags.Normalize).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var removed = remove.Select(SampleTags.Normalize).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        lock (_lock)
        {
            foreach (var path in paths.Select(Path.GetFullPath).Distinct())
            {
                if (!_auto.TryGetValue(path, out var auto))
                    _auto[path] = auto = SampleTags.AutoTags(path);
                var edit = _edits.TryGetValue(path, out var existing) ? existing : new Edit();
                foreach (var tag in added)
                {
                    // Adding a tag undoes an earlier strike-off of it. Adding a derived tag
                    // records nothing more.
                    edit.Removed.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
                    if (!auto.Contains(tag, StringComparer.OrdinalIgnoreCase) && !edit.Added.Contains(tag, StringComparer.OrdinalIgnoreCase))
                        edit.Added.Add(tag);
                }
                foreach (var tag in removed)
                {
                    // Removing undoes an earlier addition. Only derived tags are recorded as
                    // struck off.
                    edit.Added.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
                    if (auto.Contains(tag, StringComparer.OrdinalIgnoreCase) && !edit.Removed.Contains(tag, StringComparer.OrdinalIgnoreCase))
                        edit.Removed.Add(tag);
                }
                // A file with no corrections left is dropped, so HasEdits turns false and the file
                // does not grow.
                if (edit.Added.Count == 0 && edit.Removed.Count == 0)
                    _edits.Remove(path);
                else
                    _edits[path] = edit;
            }
            // Saved once per call, however many paths there were.
            Save();
        }
        // Raised outside the lock, so handlers may call back into the store without holding it. It
        // is raised even when nothing changed.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Takes the corrections off a file, so what it derives from its name and location is what it has again.</summary>
    public void Reset(IEnumerable<string> paths)
    {
        lock (_lock)
        {
            foreach (var path in paths)
                _edits.Remove(Path.GetFullPath(path));
            Save();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // Caller holds the lock. Written in full each time through a temporary file - the file is a handful of edits
    // per person, not a database.
    private void Save()
    {
        if (_path == null)
            return;
        try
        {
            // The directory may not exist on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_edits, new JsonSerializerOptions { WriteIndented = true }));
            // Written to a temporary file first and then moved over the old one, so a failed write
            // leaves the previous store whole.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The edit stands for this process; it will be written again with the next one to follow it.
        }
    }

    private sealed class Edit
    {
        /// <summary>
        /// Public setters are what let System.Text.Json fill these in on load.
        /// </summary>
        public List<string> Added { get; set; } = [];
        public List<string> Removed { get; set; } = [];
    }
}
