/*
 * Keeps usage statistics for each parameter, keyed by device type, preset and parameter id: touch
 * count, min, max and last value, last time, and a set of rounded stepped values. It holds them in
 * memory behind one lock and persists them as a JSON file. Every public accessor first calls
 * EnsureLoaded, which reads the file once. Note updates an entry, marks the store dirty and prunes
 * it to the size cap. Flush and FlushIfDue write every entry to a temporary file and move it over
 * the target. If the first read hit an I/O error, Flush merges the file's contents into memory
 * before overwriting it.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using System.Collections.Immutable;
using System.Text.Json;

namespace AlsaFen.Core.Editing;

/// <summary>Identifies a parameter on a specific device preset.</summary>
public sealed record ParameterUsageKey(string DeviceType, string? Preset, string ParamId);

/// <summary>Aggregated usage data for a single parameter.</summary>
public sealed record ParameterUsageEntry(
    int Touches,
    double Min,
    double Max,
    double Last,
    DateTime LastAt,
    ImmutableHashSet<int> Steps);

/// <summary>
/// Persistent store of parameter-touch telemetry.
/// </summary>
public sealed class ParameterUsageStore {
    /// <summary>
    /// Prune enforces MaxEntries. MaxSteps limits how many distinct step values one entry records.
    /// </summary>
    public const int MaxEntries = 4000;
    public const int MaxSteps = 64;
    public const int Version = 1;

    private const string FormatId = "alsafen-parameter-usage";

    public static ParameterUsageStore Default { get; } =
        new(System.IO.Path.Combine(AppPaths.DataDirectory, "ParameterUsage.json"));

    public static TimeSpan TouchGap { get; } = TimeSpan.FromMilliseconds(400);

    public static TimeSpan FlushInterval { get; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Callers' nowTicks are compared against these and against Stopwatch.GetTimestamp() in Flush,
    /// so they must be Stopwatch timestamps. For example, at a frequency of 10,000,000 the 400 ms
    /// gap is 4,000,000 ticks.
    /// </summary>
    private static readonly long TouchGapTicks = (long)(TouchGap.TotalSeconds * Stopwatch.Frequency);
    private static readonly long FlushIntervalTicks = (long)(FlushInterval.TotalSeconds * Stopwatch.Frequency);

    private readonly Lock _lock = new();
    private readonly Dictionary<ParameterUsageKey, ParameterUsageEntry> _entries = new();
    /// <summary>
    /// This is the timestamp of the latest Note for each key. It is kept only in memory, so the
    /// first Note for a key after loading always counts as a touch.
    /// </summary>
    private readonly Dictionary<ParameterUsageKey, long> _lastNote = new();

    /// <summary>
    /// _loaded is set before the read is attempted, so a failed read is never retried. _loadFailed
    /// makes the next Flush merge with the file instead of overwriting it blindly.
    /// </summary>
    private bool _loaded;
    private bool _dirty;
    private bool _loadFailed;
    private long _lastFlush;

    public ParameterUsageStore(string path) {
        Path = path;
        Enabled = true;
    }

    public string Path { get; }
    public bool Enabled { get; set; }

    public int Count {
        get {
            using (_lock.EnterScope()) {
                EnsureLoaded();
                return _entries.Count;
            }
        }
    }

    public ParameterUsageEntry? Find(string type, string? preset, string paramId) {
        using (_lock.EnterScope()) {
            EnsureLoaded();
            return _entries.GetValueOrDefault(new ParameterUsageKey(type, preset, paramId));
        }
    }

    public IReadOnlyDictionary<string, ParameterUsageEntry> ForDevice(string type, string? preset)
        => ForDevice(type, preset, out _);

    /// <summary>
    /// Falls back to the preset-less entries when the requested preset has none. For example, a
    /// request for preset "A" with no "A" entries returns the entries whose Preset is null and sets
    /// usedPreset to null.
    /// </summary>
    public IReadOnlyDictionary<string, ParameterUsageEntry> ForDevice(
        string type, string? preset, out string? usedPreset) {
        using (_lock.EnterScope()) {
            EnsureLoaded();
            var map = Collect(type, preset);
            usedPreset = preset;
            if (map.Count == 0 && preset != null) {
                map = Collect(type, null);
                usedPreset = null;
            }

            return map;
        }
    }

    /// <summary>
    /// This falls back only when no key of this device type uses the preset at all. If the preset
    /// exists but lacks this parameter, it returns null rather than the preset-less entry.
    /// </summary>
    public ParameterUsageEntry? FindForDevice(string type, string? preset, string paramId) {
        using (_lock.EnterScope()) {
            EnsureLoaded();
            if (preset != null && !_entries.Keys.Any(k => k.DeviceType == type && k.Preset == preset))
                preset = null;

            return _entries.GetValueOrDefault(new ParameterUsageKey(type, preset, paramId));
        }
    }

    private Dictionary<string, ParameterUsageEntry> Collect(string type, string? preset) {
        var map = new Dictionary<string, ParameterUsageEntry>(StringComparer.Ordinal);
        foreach (var (key, value) in _entries) {
            if (key.DeviceType == type && key.Preset == preset)
                map[key.ParamId] = value;
        }
        return map;
    }

    /// <summary>
    /// Does nothing when the store is disabled, the value is NaN or infinite, or the device type or
    /// parameter id is empty.
    /// </summary>
    public void Note(
        ParameterUsageKey key,
        double value,
        long nowTicks,
        bool stepped = false,
        DateTime? at = null) {
        if (!Enabled || !double.IsFinite(value))
            return;
        if (key.DeviceType.Length == 0 || key.ParamId.Length == 0)
            return;

        using (_lock.EnterScope()) {
            EnsureLoaded();
            var stamp = at ?? DateTime.UtcNow;
            var steps = ImmutableHashSet<int>.Empty;
            ParameterUsageEntry next;

            if (_entries.TryGetValue(key, out var existing)) {
                // A note counts as a new touch only if at least TouchGap has passed since the
                // previous note for the key. Because _lastNote moves on every note, a continuous
                // drag counts once. Notes at 0, 0.1 s and 0.5 s give 2 touches, since 0.5 − 0.1 =
                // 0.4 s meets the gap.
                var countsTouch = !_lastNote.TryGetValue(key, out var last)
                    || nowTicks - last >= TouchGapTicks;
                steps = existing.Steps;
                // Once MaxSteps distinct values are stored, new values are dropped. Math.Round
                // uses banker's rounding, so 2.5 becomes 2.
                if (stepped && steps.Count < MaxSteps)
                    steps = steps.Add((int)Math.Round(value));
                next = existing with {
                    Touches = countsTouch ? existing.Touches + 1 : existing.Touches,
                    Min = Math.Min(existing.Min, value),
                    Max = Math.Max(existing.Max, value),
                    Last = value,
                    LastAt = stamp,
                    Steps = steps,
                };
            } else {
                if (stepped)
                    steps = steps.Add((int)Math.Round(value));
                // A new entry starts with one touch, and its min, max and last all equal the
                // value.
                next = new ParameterUsageEntry(1, value, value, value, stamp, steps);
            }

            _entries[key] = next;
            _lastNote[key] = nowTicks;
            _dirty = true;
            Prune();
        }
    }

    /// <summary>
    /// Removes the entries with the oldest LastAt until MaxEntries remain. Ties are broken by type
    /// and then parameter id, with Preset not considered. For example, 4003 entries lose their 3
    /// oldest. Their _lastNote timestamps are removed too.
    /// </summary>
    private void Prune() {
        if (_entries.Count <= MaxEntries)
            return;

        var drop = _entries
            .OrderBy(e => e.Value.LastAt)
            .ThenBy(e => e.Key.DeviceType, StringComparer.Ordinal)
            .ThenBy(e => e.Key.ParamId, StringComparer.Ordinal)
            .Take(_entries.Count - MaxEntries)
            .Select(e => e.Key)
            .ToList();

        foreach (var key in drop) {
            _entries.Remove(key);
            _lastNote.Remove(key);
        }
    }

    /// <summary>
    /// A null type clears all entries, otherwise only that device type. Returns the number of
    /// entries removed.
    /// </summary>
    public int Reset(string? type = null) {
        using (_lock.EnterScope()) {
            EnsureLoaded();
            var keys = type == null
                ? _entries.Keys.ToList()
                : _entries.Keys.Where(k => k.DeviceType == type).ToList();

            foreach (var key in keys) {
                _entries.Remove(key);
                _lastNote.Remove(key);
            }

            // A full reset after a failed load clears _loadFailed and forces a write, even when
            // nothing was removed. The next Flush then overwrites the unreadable file instead of
            // trying to merge with it.
            if (type == null && _loadFailed) {
                _loadFailed = false;
                _dirty = true;
            }

            if (keys.Count > 0)
                _dirty = true;
            return keys.Count;
        }
    }

    /// <summary>
    /// Throttles writes to FlushInterval. _lastFlush is set under the lock, and Flush takes the
    /// lock again and checks _dirty again.
    /// </summary>
    public void FlushIfDue(long nowTicks) {
        using (_lock.EnterScope()) {
            if (!_dirty || nowTicks - _lastFlush < FlushIntervalTicks)
                return;

            _lastFlush = nowTicks;
        }

        Flush();
    }

    /// <summary>
    /// Returns true when nothing is dirty or the write succeeded. On an I/O or access error it
    /// returns false and leaves _dirty set, so a later call retries.
    /// </summary>
    public bool Flush() {
        using var _ = _lock.EnterScope();
        if (!_dirty)
            return true;

        _lastFlush = Stopwatch.GetTimestamp();

        // The file's touches are added to the in-memory counts, ranges are widened and step sets
        // are united, while Last and LastAt keep the in-memory values. If reading still fails,
        // nothing is written, so the file is not overwritten.
        if (_loadFailed) {
            try {
                var mine = ReadFile();
                if (mine != null) {
                    foreach (var (key, theirs) in mine) {
                        _entries[key] = _entries.TryGetValue(key, out var cur)
                            ? cur with {
                                Touches = theirs.Touches + cur.Touches,
                                Min = Math.Min(theirs.Min, cur.Min),
                                Max = Math.Max(theirs.Max, cur.Max),
                                Steps = theirs.Steps.Union(cur.Steps),
                            }
                            : theirs;
                    }
                }
                _loadFailed = false;
                Prune();
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                return false;
            }
        }

        // Sorting by type, preset and parameter with ordinal order keeps the file's order stable
        // between writes. Empty step sets become null and are omitted by the WhenWritingNull
        // option.
        var dto = new ParameterUsageFileDto {
            Format = FormatId,
            Version = Version,
            Entries = _entries.OrderBy(e => e.Key.DeviceType, StringComparer.Ordinal)
                .ThenBy(e => e.Key.Preset, StringComparer.Ordinal)
                .ThenBy(e => e.Key.ParamId, StringComparer.Ordinal)
                .Select(e => new ParameterUsageEntryDto {
                    Type = e.Key.DeviceType,
                    Preset = e.Key.Preset,
                    Param = e.Key.ParamId,
                    Touches = e.Value.Touches,
                    Min = e.Value.Min,
                    Max = e.Value.Max,
                    Last = e.Value.Last,
                    LastAt = e.Value.LastAt,
                    Steps = e.Value.Steps.Count > 0
                        ? e.Value.Steps.Order().ToList()
                        : null,
                })
                .ToList(),
        };

        // The unique temporary name sits beside the target, so the target is replaced only after
        // the full text has been written.
        var tmp = Path + "."
            + Guid.NewGuid().ToString("N") + ".tmp";

        try {
            var dir = System.IO.Path.GetDirectoryName(Path);
            if (dir is { Length: > 0 })
                Directory.CreateDirectory(dir);

            File.WriteAllText(tmp, JsonSerializer.Serialize(dto, ParameterUsageJsonContext.Default.ParameterUsageFileDto));
            File.Move(tmp, Path, overwrite: true);
            _dirty = false;
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        } finally {
            // Deletes the temporary file if the write or move failed. After a successful move it
            // no longer exists.
            try {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }
        }
    }

    /// <summary>
    /// Only I/O and access errors set _loadFailed. Malformed or foreign JSON makes ReadFile return
    /// null, so the store starts empty and the next flush overwrites that file.
    /// </summary>
    private void EnsureLoaded() {
        if (_loaded)
            return;

        _loaded = true;

        try {
            var loaded = ReadFile();
            if (loaded == null)
                return;

            foreach (var (key, value) in loaded) {
                _entries[key] = value;
            }

            Prune();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            _loadFailed = true;
        }
    }

    /// <summary>
    /// Returns null when the file is missing, is not valid JSON, has a different format id or has
    /// no entries. I/O exceptions propagate to the caller.
    /// </summary>
    private Dictionary<ParameterUsageKey, ParameterUsageEntry>? ReadFile() {
        if (!File.Exists(Path))
            return null;

        ParameterUsageFileDto? dto;

        try {
            dto = JsonSerializer.Deserialize<ParameterUsageFileDto>(
                File.ReadAllText(Path),
                ParameterUsageJsonContext.Default.ParameterUsageFileDto);
        } catch (JsonException) {
            return null;
        }

        if (dto == null || dto.Format != FormatId || dto.Entries == null)
            return null;

        var map = new Dictionary<ParameterUsageKey, ParameterUsageEntry>();

        foreach (var item in dto.Entries) {
            // Skips entries that are null or have an empty type or parameter, negative touches, or
            // a non-finite min, max or last.
            if (item == null
                || string.IsNullOrEmpty(item.Type)
                || string.IsNullOrEmpty(item.Param)
                || item.Touches < 0
                || !double.IsFinite(item.Min)
                || !double.IsFinite(item.Max)
                || !double.IsFinite(item.Last)) {
                continue;
            }

            var steps = item.Steps is { Count: > 0 }
                ? item.Steps.Take(MaxSteps).ToImmutableHashSet()
                : ImmutableHashSet<int>.Empty;

            // An empty preset is read as null. Min and max are swapped if they are stored
            // reversed, and only the first MaxSteps step values are kept.
            map[new ParameterUsageKey(
                item.Type,
                string.IsNullOrEmpty(item.Preset) ? null : item.Preset,
                item.Param
            )] = new ParameterUsageEntry(
                item.Touches,
                Math.Min(item.Min, item.Max),
                Math.Max(item.Min, item.Max),
                item.Last,
                item.LastAt,
                steps);
        }

        return map;
    }
}

internal sealed class ParameterUsageFileDto {
    public string Format { get; set; } = "";
    public int Version { get; set; }
    /// <summary>
    /// The null default lets a file without an "entries" property deserialize with null, which
    /// ReadFile rejects.
    /// </summary>
    public List<ParameterUsageEntryDto> Entries { get; set; } = null!;
}

internal sealed class ParameterUsageEntryDto {
    public string Type { get; set; } = "";
    public string? Preset { get; set; }
    public string Param { get; set; } = "";
    public int Touches { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Last { get; set; }
    public DateTime LastAt { get; set; }
    public List<int>? Steps { get; set; }
}

[JsonSerializable(typeof(ParameterUsageFileDto))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
internal sealed partial class ParameterUsageJsonContext : JsonSerializerContext;
