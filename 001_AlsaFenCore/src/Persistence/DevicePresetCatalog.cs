using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace AlsaFen.Core.Persistence;

public sealed record DevicePreset(
    string Id,
    string DeviceType,
    string Name,
    string Category,
    ImmutableDictionary<string, double> Params)
{
    public const string FactoryPrefix = "factory:";
    public const string UserPrefix = "user:";
    public const string UserCategory = "User";

    /// <summary>
    /// Ordinal so the check ignores culture rules.
    /// </summary>
    public bool IsUser => Id.StartsWith(UserPrefix, StringComparison.Ordinal);
    public string? Patch { get; init; }
    public ImmutableDictionary<string, double> Beats { get; init; }
        = ImmutableDictionary<string, double>.Empty;
    /// <summary>
    /// A preset follows tempo exactly when it carries at least one beat length.
    /// </summary>
    public bool FollowsTempo => !Beats.IsEmpty;
    public ImmutableDictionary<int, string> PadSamples { get; init; }
        = ImmutableDictionary<int, string>.Empty;
}

/// Which parameters a preset keeps, and its on-disk name.
public static class DevicePresetRules
{
    /// The preset's contract. Settings, pitch and everything nobody dialled stay behind;
    /// so does the track's note — choosing a patch never re-pitches a clip. Beat lengths
    /// travel separately, filtered by their own rule.
    public static bool Keeps(string id, string unit) =>
        unit == "out" || unit == "in" ||
        id.StartsWith("cv_", StringComparison.Ordinal) ||
        id == "root_note" || id == "mic_input" ||
        id == "ref_start" ||
        (id.StartsWith("slice_", StringComparison.Ordinal) && id.Length > 6 &&
         id[6..].All(char.IsAsciiDigit));

    public static string Slug(string name)
    {
        // Every character that is not a letter or digit becomes a dash and runs collapse, e.g. "
        // Warm Pad #2 " gives "warm-pad-2"; an all-symbol name gives an empty string.
        var chars = name.Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
        return string.Join('-', new string(chars).Split('-', StringSplitOptions.RemoveEmptyEntries));
    }
}

/// User presets as files: `Presets/Devices/<type>/<name>.ndpreset`. The name is the
/// identity — saving the same one again is an update, not a duplicate.
public sealed class DevicePresetStore
{
    public static DevicePresetStore Default { get; } =
        new(Path.Combine(AppPaths.DataDirectory, "Presets", "Devices"));

    public const string Extension = ".ndpreset";
    private const string FormatId = "alsafen-device-preset";
    private const string SamplesFolder = "Samples";
    private const int FormatVersion = 1;

    public DevicePresetStore(string directory) => Directory = directory;

    public string Directory { get; }

    private int _version;

    /// Bumps on every save and delete. Pickers folded from the stores into another
    /// document compare it to know their cache is stale yet cheap to keep when it isn't.
    public int Version => Volatile.Read(ref _version);

    /// Every preset for a device: factory bank (in its own order) first, then yours.
    public IReadOnlyList<DevicePreset> All(string type) =>
        [.. FactoryPresets.For(type), .. User(type)];

    public DevicePreset? Find(string type, string id) => All(type).FirstOrDefault(p => p.Id == id);

    public IReadOnlyList<DevicePreset> User(string type)
    {
        var folder = FolderOf(type);
        if (folder is null || !System.IO.Directory.Exists(folder)) return [];
        var presets = new List<DevicePreset>();
        foreach (var path in System.IO.Directory.EnumerateFiles(folder, "*" + Extension)
                                      .Order(StringComparer.CurrentCultureIgnoreCase))
        {
            try
            {
                var dto = JsonSerializer.Deserialize(File.ReadAllText(path),
                    DevicePresetJsonContext.Default.DevicePresetDto);
                // A file is skipped rather than failing the list when it is foreign, has no
                // parameters, belongs to another device type or holds NaN or infinity.
                if (dto is null || dto.Format != FormatId || dto.Params is null
                    || dto.Type != type || !dto.Params.Values.All(double.IsFinite)) continue;
                // The identity comes from the file name, not the stored Name, so a renamed file is
                // a different preset.
                var name = Path.GetFileNameWithoutExtension(path);
                presets.Add(new DevicePreset(
                    DevicePreset.UserPrefix + type + "/" + name, type,
                    string.IsNullOrWhiteSpace(dto.Name) ? name : dto.Name.Trim(),
                    DevicePreset.UserCategory, dto.Params.ToImmutableDictionary())
                { Patch = dto.Patch, PadSamples = PadsOf(dto, folder) });
            }
            catch (Exception ex) when (ex is JsonException or IOException or
                UnauthorizedAccessException) { }
        }
        return presets;
    }

    /// Parameters and — for a sampler's voices — the memory content: every pad's sample
    /// is copied in, so the preset plays on another computer and survives moves and
    /// deletions of the originals. Format 1 files without PadSamples still load.
    public DevicePreset Save(string type, string name,
        IReadOnlyDictionary<string, double> parameters, string? patch = null,
        IReadOnlyDictionary<int, string>? padSamples = null)
    {
        name = name.Trim();
        // Rejects anything that could escape the type folder or fail as a file name; "." and ".."
        // are allowed by GetInvalidFileNameChars and so are listed separately.
        if (name.Length == 0 || name is "." or ".." ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.Contains('/') || name.Contains('\\'))
            throw new ArgumentException("Invalid preset name.");
        // JSON has no literal for NaN or infinity, and User drops such files anyway.
        if (parameters.Values.Any(v => !double.IsFinite(v)))
            throw new ArgumentException("Preset values must be numbers.");
        var folder = FolderOf(type) ?? throw new ArgumentException(
            "Presets are available for built-in devices.");
        System.IO.Directory.CreateDirectory(folder);

        var final = Path.Combine(folder, name + Extension);
        var temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var dto = new DevicePresetDto
        {
            Format = FormatId, Version = FormatVersion, Type = type, Name = name,
            Params = new SortedDictionary<string, double>(parameters.ToDictionary(), StringComparer.Ordinal),
            Patch = patch,
            PadSamples = padSamples is { Count: > 0 } pads
                ? new SortedDictionary<int, string>(
                    pads.ToDictionary(p => p.Key, p => StoreSample(folder, p.Value)))
                : null,
        };
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(dto,
                DevicePresetJsonContext.Default.DevicePresetDto));
            // Same-volume rename replaces the target in one step, so a reader sees the old file or
            // the new one, never a half-written preset; the temp name carries a fresh GUID so two
            // concurrent saves never share a temp file.
            File.Move(temp, final, overwrite: true);   // atomic — one save or the other, never both
            Interlocked.Increment(ref _version);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // The stored sample paths come back resolved, so the returned preset matches what User
        // would load.
        return new DevicePreset(DevicePreset.UserPrefix + type + "/" + name, type, name,
            DevicePreset.UserCategory, parameters.ToImmutableDictionary())
        { Patch = patch, PadSamples = PadsOf(dto, folder) };
    }

    /// Copies one pad's sample into the store and names it relative to the preset's
    /// own folder; several pads on the same file (a retuned kit, the seeded drum
    /// presets) share one copy.
    private static string StoreSample(string folder, string path)
    {
        // The path is stored as given; PadsOf later resolves it against the preset folder, which
        // leaves an absolute path unchanged.
        if (!File.Exists(path)) return path;                  // missing file: kept as a reference
        using var stream = File.OpenRead(path);
        // Sixteen hex characters of the content hash name the folder, so identical audio under one
        // file name lands in one copy while different files with the same name stay apart.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream))[..16];
        var relative = $"{SamplesFolder}/{hash}/{Path.GetFileName(path)}";
        var target = Path.Combine(folder, relative);
        if (!File.Exists(target))
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(path, target);
        }
        return relative;
    }

    private static ImmutableDictionary<int, string> PadsOf(DevicePresetDto dto, string folder) =>
        (dto.PadSamples ?? new SortedDictionary<int, string>())
            .Where(p => p.Key is >= 0 and < 16 && !string.IsNullOrEmpty(p.Value))
            .ToImmutableDictionary(p => p.Key, p => Path.GetFullPath(p.Value, folder));

    public void Delete(string type, string id)
    {
        const string prefix = DevicePreset.UserPrefix;
        var expected = prefix + type + "/";
        // The id must name this type's user folder; factory ids and other types are refused.
        if (!id.StartsWith(expected, StringComparison.Ordinal))
            throw new ArgumentException("Only your own presets can be deleted.");
        var name = id[expected.Length..];
        var folder = FolderOf(type);
        var path = folder is null ? null : Path.Combine(folder, name + Extension);
        // Checking the name for invalid characters keeps a crafted id from pointing outside the
        // folder.
        if (path is null || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(path))
            throw new ArgumentException("Preset not found.");
        File.Delete(path);
        Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// Null means no folder: an empty type, or one with a separator or colon, would not map to a
    /// single subfolder.
    /// </summary>
    private string? FolderOf(string type) =>
        type.Length == 0 || type.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
        type.Contains(':') || type.Contains('/')
            ? null : Path.Combine(Directory, type);
}

/// Plain content only: the serializer fills and reads properties, so settable
/// properties (never init) and the JSON context that gives a trimmed build the
/// contract. Dictionaries, not JsonObject: key order stays a schema, not an accident.
internal sealed class DevicePresetDto
{
    public string Format { get; set; } = "";
    public int Version { get; set; }
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public SortedDictionary<string, double>? Params { get; set; }
    public string? Patch { get; set; }
    public SortedDictionary<int, string>? PadSamples { get; set; }
}
