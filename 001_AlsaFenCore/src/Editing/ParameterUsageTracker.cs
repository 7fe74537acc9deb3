using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaFen.Core.Editing;

/// <summary>
/// Persists per-preset parameter usage statistics (last value + recent history) so the Settings
/// page can render "real values that have been tried" widgets instead of falling back to
/// type defaults. <see cref="Record"/> keeps the history of observed ints, and
/// <see cref="GetUsage"/> exposes the data through a stable DTO that's safe to serialise.
/// </summary>
public sealed class ParameterUsageTracker
{
    private readonly string _filePath;
    private readonly ConcurrentDictionary<string, ParameterUsageEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _saveLock = new();

    public ParameterUsageTracker(string filePath)
    {
        // Throws for null, empty or whitespace paths; the file is loaded synchronously before the
        // constructor returns.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        _filePath = filePath;
        Load();
    }

    public void Record(string presetId, string paramName, int value)
    {
        // Blank ids are ignored silently; nothing is stored or saved.
        if (string.IsNullOrWhiteSpace(presetId) || string.IsNullOrWhiteSpace(paramName)) return;
        var key = MakeKey(presetId, paramName);
        // The update delegate may run more than once when threads race; only the stored result
        // counts.
        _entries.AddOrUpdate(
            key,
            _ => CreateEntry(presetId, paramName, value),
            (_, existing) => existing.With(value));
        ScheduleSave();
    }

    /// <summary>
    /// Look up recorded usage for a single parameter. Returns null when nothing has been recorded
    /// yet — callers (e.g. API endpoints) should fall back to schema defaults rather than zeros.
    /// </summary>
    public ParameterUsageEntryDto? GetUsage(string presetId, string paramName)
    {
        if (string.IsNullOrWhiteSpace(presetId) || string.IsNullOrWhiteSpace(paramName)) return null;
        return _entries.TryGetValue(MakeKey(presetId, paramName), out var entry) ? entry.ToDto() : null;
    }

    /// <summary>
    /// Snapshot the entire tracker for the API surface, ordered by type and then by parameter.
    /// </summary>
    public ParameterUsageFileDto Snapshot()
    {
        // Format and Version identify the file; Load reads the entries without checking either.
        return new ParameterUsageFileDto
        {
            Format = "engine-actions-param-usage",
            Version = 1,
            Entries = _entries.Values.OrderBy(e => e.Type, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Param, StringComparer.OrdinalIgnoreCase)
                .Select(e => e.ToDto()).ToList(),
        };
    }

    // ---------------------------------------------------------------------
    // I/O
    // ---------------------------------------------------------------------

    private void Load()
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            // Creating the directory here means a later save does not fail on a fresh install.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            if (!File.Exists(_filePath)) return;
            using var stream = File.OpenRead(_filePath);
            var dto = JsonSerializer.Deserialize(stream, ParameterUsageJsonContext.Default.ParameterUsageFileDto);
            if (dto?.Entries is null) return;
            foreach (var entry in dto.Entries)
            {
                // Blank ids are skipped, matching Record, which never stores them.
                if (string.IsNullOrWhiteSpace(entry.Type) || string.IsNullOrWhiteSpace(entry.Param)) continue;
                // A later entry with the same key, ignoring case, overwrites an earlier one.
                _entries[MakeKey(entry.Type, entry.Param)] = ParameterUsageEntry.FromDto(entry);
            }
        }
        catch
        {
            // Tolerate malformed/partial files so the engine still boots — usage just starts empty.
        }
    }

    /// <summary>
    /// Each save takes its snapshot under the save lock when it runs, so whichever save writes
    /// last writes the newest state, whatever order the thread pool runs them in.
    /// </summary>
    private void ScheduleSave()
    {
        // Whole file is rewritten on every Record; the lock keeps two writers from interleaving
        // bytes in the same file.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (_saveLock)
            {
                try
                {
                    // Snapshot copies the entries, so Record may go on while it is serialized.
                    var snapshot = Snapshot();
                    var dir = Path.GetDirectoryName(_filePath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // File.Create truncates, so the file always holds just the latest written
                    // snapshot.
                    using var stream = File.Create(_filePath);
                    JsonSerializer.Serialize(stream, snapshot, ParameterUsageJsonContext.Default.ParameterUsageFileDto);
                }
                catch { /* best-effort; never blow up the request that triggered us */ }
            }
        });
    }

    /// <summary>
    /// The dictionary compares ignoring case, so "Reverb::Mix" and "reverb::mix" share one entry.
    /// </summary>
    private static string MakeKey(string presetId, string paramName) => $"{presetId}::{paramName}";

    private static ParameterUsageEntry CreateEntry(string presetId, string paramName, int value) =>
        new ParameterUsageEntry
        {
            Type = presetId,
            Param = paramName,
            Touches = 1,
            Last = value,
            Min = value,
            Max = value,
            LastAt = DateTime.UtcNow,
            Steps =
            [
                value,
            ],
        };
}

/// <summary>
/// On-disk shape. Kept tiny and forward-compatible: missing/partial entries simply rehydrate
/// with zero values.
/// </summary>
public sealed record ParameterUsageFileDto
{
    public string Format { get; set; } = string.Empty;
    public int Version { get; set; }
    public List<ParameterUsageEntryDto>? Entries { get; set; }
}

/// <summary>
/// Last, Min and Max are doubles although Record only ever passes ints.
/// </summary>
public sealed record ParameterUsageEntry
{
    public required string Type { get; init; }
    public required string Param { get; init; }
    public int Touches { get; init; }
    public double Last { get; init; }
    public double Min { get; init; }
    public double Max { get; init; }
    public DateTime LastAt { get; init; }
    /// <summary>
    /// Holds the values in order with consecutive repeats collapsed: [3, 5] plus 5 stays [3, 5];
    /// plus 3 gives [3, 5, 3].
    /// </summary>
    public List<int> Steps { get; init; } = [];

    /// <summary>
    /// Returns a new record rather than mutating, so the update delegate of AddOrUpdate can be
    /// rerun under contention without double-counting. Touches == 0 covers entries reloaded with
    /// default zeros: loaded Min 0, Max 0, then With(5) gives Min 5 and Max 5, not Min 0.
    /// </summary>
    public ParameterUsageEntry With(int value) => this with
    {
        Touches = Touches + 1,
        Last = value,
        Min = Touches == 0 ? value : Math.Min(Min, value),
        Max = Touches == 0 ? value : Math.Max(Max, value),
        LastAt = DateTime.UtcNow,
        // Ignore consecutive duplicates so we only record movement.
        Steps = Steps.Count == 0 || Steps[^1] != value
            ? [.. Steps, value]
            : Steps,
    };

    /// <summary>
    /// Steps is copied so callers cannot alter the live history.
    /// </summary>
    public ParameterUsageEntryDto ToDto() => new()
    {
        Type = Type,
        Param = Param,
        Touches = Touches,
        Last = Last,
        Min = Min,
        Max = Max,
        LastAt = LastAt,
        Steps = [.. Steps],
    };

    /// <summary>
    /// Null Type, Param or Steps from disk become empty values instead of failing.
    /// </summary>
    public static ParameterUsageEntry FromDto(ParameterUsageEntryDto dto) => new()
    {
        Type = dto.Type ?? string.Empty,
        Param = dto.Param ?? string.Empty,
        Touches = dto.Touches,
        Last = dto.Last,
        Min = dto.Min,
        Max = dto.Max,
        LastAt = dto.LastAt,
        Steps = dto.Steps is null ? [] : [.. dto.Steps],
    };
}

public sealed record ParameterUsageEntryDto
{
    public string Type { get; set; } = string.Empty;
    public string? Preset { get; set; }
    public string Param { get; set; } = string.Empty;
    public int Touches { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Last { get; set; }
    public DateTime LastAt { get; set; }
    /// <summary>
    /// Null is omitted from the JSON because of WhenWritingNull and read back as an empty list by
    /// FromDto.
    /// </summary>
    public List<int>? Steps { get; set; } = [];
}

[JsonSerializable(typeof(ParameterUsageFileDto))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
internal sealed partial class ParameterUsageJsonContext : JsonSerializerContext;
