/*
 * Keeps channel presets as JSON files in one directory, one file per preset name, plus a text
 * marker file that names the default preset. Save turns a ChannelPreset into a ChannelPresetDto,
 * copies every referenced sample into a content-hashed Samples folder, and writes the JSON to a
 * temporary file before moving it into place. Load checks the format id and version, then rebuilds
 * the preset: channel racks start from defaults, unsupported inserts are dropped, isolation flags
 * are corrected and racks are normalized against the surviving inserts. Every public method that
 * takes a name sends it through PathOf, which validates the name and builds the file path.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>Channel presets on disk: a saved device + instrument rack.</summary>
public sealed class ChannelPresetStore
{
    public static ChannelPresetStore Default { get; } =
        new(Path.Combine(AppPaths.DataDirectory, "Presets", "Channel"));

    /// <summary>
    /// List uses this extension as its search pattern and PathOf appends it, so files with any
    /// other extension are never seen as presets.
    /// </summary>
    public const string Extension = ".ndchain";

    private const string FormatId = "alsafen-channel-preset";
    /// <summary>
    /// Load rejects files whose Version is higher than this value. Lower versions are read with the
    /// same DTO, and fields they lack take their defaults.
    /// </summary>
    private const int FormatVersion = 13;
    /// <summary>
    /// The marker sits in the same directory as the presets, and because its extension differs,
    /// List does not show it.
    /// </summary>
    private const string DefaultMarker = "default.txt";

    public ChannelPresetStore(string directory) => Directory = directory;

    public string Directory { get; }

    public IReadOnlyList<string> List()
    {
        // A missing directory means there are no presets yet. List does not create it.
        if (!System.IO.Directory.Exists(Directory)) return Array.Empty<string>();
        // The names come back without their extension, sorted case-insensitively in the current
        // culture.
        return System.IO.Directory.EnumerateFiles(Directory, "*" + Extension)
            .Select(Path.GetFileNameWithoutExtension).OfType<string>()
            .Order(StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public bool Exists(string name) => File.Exists(PathOf(name));

    public string? DefaultName
    {
        get
        {
            try
            {
                var marker = Path.Combine(Directory, DefaultMarker);
                // The result is null when the marker is missing or empty, or when it names a
                // preset that no longer exists.
                var name = File.Exists(marker) ? File.ReadAllText(marker).Trim() : "";
                return name.Length > 0 && Exists(name) ? name : null;
            }
            catch (IOException) { return null; }
        }
    }

    public void SetDefault(string? name)
    {
        // A null name clears the default. A non-null name must refer to an existing preset.
        if (name is not null && !Exists(name))
            throw new ArgumentException($"No channel preset named '{name}'.");
        System.IO.Directory.CreateDirectory(Directory);
        var marker = Path.Combine(Directory, DefaultMarker);
        // Clearing twice is harmless, because File.Delete does not throw for a missing file.
        if (name is null) File.Delete(marker); else File.WriteAllText(marker, name);
    }

    public void Save(string name, ChannelPreset preset)
    {
        // The name is validated before the directory is created. Inserts whose InsertSlot falls
        // outside 0 to 255 are saved with no slot, and state bytes are saved as base64.
        var path = PathOf(name);
        System.IO.Directory.CreateDirectory(Directory);
        var dto = new ChannelPresetDto
        {
            Format = FormatId,
            Version = FormatVersion,
            IncludeInstrument = preset.IncludeInstrument,
            Instrument = StoreInstrument(preset.Instrument),
            Modulations = preset.Modulations.ToList(),
            Racks = preset.Racks.ToList(),
            Pre = Params(preset.Channel.Pre.Params),
            Strip = Params(preset.Channel.Strip.Params),
            PreBypass = preset.Channel.Pre.Bypass,
            StripBypass = preset.Channel.Strip.Bypass,
            Inserts = preset.Inserts.Select(d => new ChannelPresetInsertDto
            {
                Id = d.Id,
                Type = d.Type,
                Name = d.Name,
                Bypass = d.Bypass,
                Source = StoreInstrument(d.Source),
                Isolated = d.Isolated,
                InsertSlot = d.InsertSlot is >= 0 and <= 255 ? d.InsertSlot : null,
                Params = Params(d.Params),
                State = d.State is { } s ? Convert.ToBase64String(s) : null
            }).ToList()
        };
        // A failure while serializing or writing leaves any existing preset file untouched,
        // because only the final move replaces it.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(dto, ChannelPresetJsonContext.Default.ChannelPresetDto));
        File.Move(tmp, path, overwrite: true);
    }

    public ChannelPreset Load(string name)
    {
        var path = PathOf(name);
        // A missing preset throws ArgumentException, while an unreadable or foreign file throws
        // ProjectFormatException, so callers can tell the two apart.
        if (!File.Exists(path)) throw new ArgumentException($"No channel preset named '{name}'.");
        ChannelPresetDto? dto;
        try
        {
            dto = JsonSerializer.Deserialize(File.ReadAllText(path), ChannelPresetJsonContext.Default.ChannelPresetDto);
        }
        catch (JsonException ex)
        {
            throw new ProjectFormatException($"Channel preset '{name}' is corrupted: {ex.Message}", ex);
        }
        // Valid JSON from another source is rejected unless its Format matches exactly.
        if (dto is null || dto.Format != FormatId)
            throw new ProjectFormatException($"'{name}' is not a channel preset.");
        if (dto.Version > FormatVersion)
            throw new ProjectFormatException($"Channel preset '{name}' was saved by a newer version.");

        // Only the params and bypass flags come from the file. Every other field of the two racks
        // comes from the current defaults.
        var defaults = ChannelModel.Default;
        var channel = new ChannelModel(
            defaults.Pre with { Params = ReadParams(dto.Pre), Bypass = dto.PreBypass },
            defaults.Strip with { Params = ReadParams(dto.Strip), Bypass = dto.StripBypass });
        // An insert is kept only if it is a built-in audio or MIDI effect, a built-in instrument
        // that carries a Source, or a plugin; anything else is dropped without error. A zero Id
        // becomes its position among the kept inserts plus one, so the third kept insert gets Id
        // 3. Isolation is turned off for plugins only, and invalid base64 state becomes null.
        var inserts = (dto.Inserts ?? []).Where(i => i is not null && (
            DeviceTypes.FindBuiltIn(i.Type) is { Category: DeviceCategory.AudioEffect or DeviceCategory.MidiEffect }
            || (i.Source is not null && DeviceTypes.FindBuiltIn(i.Type)?.Category == DeviceCategory.Instrument)
            || DeviceTypes.IsPlugin(i.Type)))
            .Select((i, n) => new DeviceModel(
                i.Id > 0 ? i.Id : (ulong)(n + 1), i.Type,
                string.IsNullOrWhiteSpace(i.Name) ? DeviceTypes.DefaultName(i.Type) : i.Name)
            { Bypass = i.Bypass, Source = i.Source is { Isolated: true, CanIsolate: false } src
                ? src with { Isolated = false } : i.Source,
              Isolated = i.Isolated && DeviceTypes.IsPlugin(i.Type),
              InsertSlot = i.InsertSlot is >= 0 and <= 255 ? i.InsertSlot : null,
              Params = ReadParams(i.Params), State = TryBase64(i.State) })
            .ToImmutableList();
        // Applies the same isolation correction as the inserts: an instrument that cannot isolate
        // is loaded with Isolated cleared.
        var instrument = dto.Instrument is { Isolated: true, CanIsolate: false } instr
            ? instr with { Isolated = false }
            : dto.Instrument;
        // Unlike an unsupported insert, which is dropped, an instrument of an unknown type makes
        // the whole load fail.
        if (instrument is not null
            && !DeviceTypes.IsPlugin(instrument.Type)
            && DeviceTypes.FindBuiltIn(instrument.Type)?.Category != DeviceCategory.Instrument)
            throw new ProjectFormatException("Invalid preset instrument.");
        // Null racks, and racks whose Devices list is null, are removed before
        // DeviceRacks.Normalize receives them along with the filtered inserts.
        return new ChannelPreset(channel, inserts, instrument, dto.IncludeInstrument)
        {
            Modulations = (dto.Modulations ?? []).ToImmutableList(),
            Racks = DeviceRacks.Normalize((dto.Racks ?? []).Where(r => r is not null && r.Devices is not null)
                .ToImmutableList(), inserts, instrument is not null)
        };
    }

    /// <summary>
    /// Used both for the chain instrument and for each insert Source, so every sample path in a
    /// saved file points into the Samples folder.
    /// </summary>
    private InstrumentModel? StoreInstrument(InstrumentModel? instrument)
    {
        if (instrument is null) return null;
        // Copies the record so that rewriting sample paths to their stored copies does not change
        // the caller's instrument.
        // Every pad sample is copied and hashed on each save; a missing source file throws and
        // aborts the save before the preset file is written.
        var sample = instrument with
        {
            SamplePath = instrument.SamplePath is { } sp ? StoreSample(sp) : null,
            PadSamples = instrument.PadSamples.ToImmutableDictionary(kv => kv.Key, kv => StoreSample(kv.Value)),
        };
        return sample;
    }

    public void Delete(string name)
    {
        if (!Exists(name)) throw new ArgumentException($"No channel preset named '{name}'.");
        // The default status has to be read before deleting, because DefaultName returns null once
        // the preset file is gone.
        var wasDefault = DefaultName == name;
        File.Delete(PathOf(name));
        // Clears the marker so it does not keep naming the deleted preset.
        if (wasDefault) SetDefault(null);
    }

    private string PathOf(string name)
    {
        // Because of the trim, " Bass " and "Bass" refer to the same file.
        name = name.Trim();
        // Path separators are invalid file-name characters, and "." and ".." are refused, so the
        // result always names a file directly inside Directory.
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or "..")
            throw new ArgumentException("Preset name must be a valid file name.");
        return Path.Combine(Directory, name + Extension);
    }

    private static Dictionary<string, double>? Params(
        System.Collections.Immutable.ImmutableDictionary<string, double> values)
        => values.Count == 0 ? null : new Dictionary<string, double>(values);

    /// <summary>
    /// NaN and infinite values are dropped on load.
    /// </summary>
    private static System.Collections.Immutable.ImmutableDictionary<string, double> ReadParams(
        Dictionary<string, double>? values)
        => (values ?? new()).Where(kv => double.IsFinite(kv.Value))
            .ToImmutableDictionary(kv => kv.Key, kv => kv.Value);

    private static byte[]? TryBase64(string? text)
    {
        // A missing or malformed state gives a device with no state instead of a failed load.
        if (string.IsNullOrEmpty(text)) return null;
        try { return Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
    }

    /// <summary>Copies a sample into the preset folder and returns its content-hash
    /// path; one copy per distinct sample content.</summary>
    private string StoreSample(string path)
    {
        // The hash covers the whole file content, but the stored name keeps the source extension,
        // so the same content under two extensions is stored twice.
        using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        var samples = Path.Combine(Directory, "Samples");
        System.IO.Directory.CreateDirectory(samples);
        var stored = Path.Combine(samples, hash + Path.GetExtension(path));
        // A file that already exists under this hash is reused, so identical samples across
        // presets share a single copy.
        if (!File.Exists(stored)) File.Copy(path, stored);
        return stored;
    }
}

/// <summary>Wire format of a channel preset file.</summary>
internal sealed class ChannelPresetDto
{
    /// <summary>
    /// A file with no Format field fails the FormatId check in Load.
    /// </summary>
    public string Format { get; set; } = "";
    /// <summary>
    /// A file with no Version field reads as 0 and is treated as an older version.
    /// </summary>
    public int Version { get; set; }
    public bool IncludeInstrument { get; set; }
    public InstrumentModel? Instrument { get; set; }
    public List<ModulationModel>? Modulations { get; set; }
    public List<DeviceRackModel>? Racks { get; set; }
    public Dictionary<string, double>? Pre { get; set; }
    public Dictionary<string, double>? Strip { get; set; }
    public bool PreBypass { get; set; }
    public bool StripBypass { get; set; }
    public List<ChannelPresetInsertDto>? Inserts { get; set; }
}

/// <summary>One device in a channel preset; settings inline as params/state.</summary>
internal sealed class ChannelPresetInsertDto
{
    /// <summary>
    /// Load uses Type to decide whether the insert is kept.
    /// </summary>
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A value of 0 is replaced on load by the insert's position.
    /// </summary>
    public ulong Id { get; set; }
    public bool Bypass { get; set; }
    public bool Isolated { get; set; }
    public InstrumentModel? Source { get; set; }
    public int? InsertSlot { get; set; }
    public Dictionary<string, double>? Params { get; set; }
    public string? State { get; set; }
}
