/*
 * Defines the persisted project graph and the System.Text.Json source-generated context that
 * serializes it. ProjectDto is the root, and racks, devices, slots and automation points hang off
 * it as nested DTOs. The context generates metadata for the types reachable from that root. Output
 * is indented and uses camel-case property names.
 */
using AlsaFen.Core.Automation;
using AlsaFen.Core.I18n;
using AlsaFen.Core.Model;
using System.Text.Json.Serialization;
using AlsaFen.Core.Timing;

namespace AlsaFen.Core.Persistence;

public sealed class ProjectDto
{
    public int                          Sequence         { get; set; }
    public string?                      FilePath         { get; set; }
    public DateTimeOffset?              SavedAt          { get; set; }
    public string?                      AudioDrive       { get; set; }
    /// <summary>
    /// Lists initialized to empty stay empty when the JSON omits them, whereas nullable members
    /// such as Master and GyrphSlots stay null, so readers must handle both cases.
    /// </summary>
    public List<AutomationLaneDto>      AutomationLanes  { get; set; } = [];
    public List<SendDto>                Sends            { get; set; } = [];
    public ulong?                       AudioDeviceId    { get; set; }
    public List<MasterDto>?             Master           { get; set; }
    public List<TrackDto>               Tracks           { get; set; } = [];
    public RackDto?                     Rack             { get; set; }
    public List<MixSpaceSceneDto>       ViewScenes       { get; set; } = [];
    public List<MidiMappingDto>         MidiMappings     { get; set; } = [];
    public string?                      LoadedViewSceneId { get; set; }
    public int                          ActiveBindingView { get; set; }
    public NoteTimingConfigDto?         NoteTiming       { get; set; }
    public ThemeDto?                    Theme            { get; set; }
    public CultureDto?                  Culture          { get; set; }
    public MeterDto?                    BusiestClip      { get; set; }
    public List<GyrphSlotDto>?          GyrphSlots       { get; set; }
    public BrainsDto?                   Brains           { get; set; }
}

public sealed class RackDto
{
    public List<DeviceDto> Devices { get; set; } = [];
}

public sealed class DeviceDto
{
    public ulong   SlotKey       { get; set; }
    public Guid    StableId      { get; set; }
    public Guid?   InstrumentId  { get; set; }
    public string? CustomName    { get; set; }
    /// <summary>
    /// The camel-case policy renames properties only, so these dictionary keys are written and read
    /// exactly as stored.
    /// </summary>
    public Dictionary<string, GyrphSlotDto>? GyrphSlots { get; set; }
}

public sealed class GyrphSlotDto
{
    /// <summary>
    /// System.Text.Json writes byte arrays as Base64 strings and reads them back the same way.
    /// </summary>
    public byte[]? GyrphBytes { get; set; }
    public byte[]? StateBytes { get; set; }
}

public sealed class AutomationPointDto
{
    public uint ParameterKey { get; set; }
    public uint ScopeId { get; set; }
    public int TempoMapId { get; set; }
    public long TimeTicks { get; set; }
    /// <summary>
    /// AllowNamedFloatingPointLiterals makes a NaN or infinite value serialize as a string such as
    /// "NaN" rather than causing serialization to throw.
    /// </summary>
    public float Value { get; set; }
}

[JsonSerializable(typeof(ProjectDto))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
internal sealed partial class ProjectJsonContext : JsonSerializerContext;
