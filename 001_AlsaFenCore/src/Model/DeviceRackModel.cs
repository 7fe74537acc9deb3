using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlsaFen.Core.Model;

/// <summary>
/// A device rack: an ordered collection of devices addressed by id, optionally split into
/// parallel chains and nested inside a parent rack.
/// </summary>
public sealed record DeviceRackModel(ulong Id, string Name, ImmutableList<ulong> Devices, bool Bypass = false)
{
    /// <summary>
    /// True when this rack is declared as an instrument rack.
    /// </summary>
    public bool InstrumentRack { get; init; }

    /// <summary>Fixed macro slot count.</summary>
    public const int MacroCount = 8;

    /// <summary>Maximum macro name width.</summary>
    public const int MacroNameLength = 24;

    /// <summary>
    /// Parent rack id when nested (null for project-level racks).
    /// </summary>
    public ulong? ParentRackId { get; init; }

    /// <summary>
    /// Parallel chains of the rack; when non-empty the rack is parallel.
    /// </summary>
    public ImmutableList<RackChainModel> Chains { get; init; } = [];

    /// <summary>Macro slot names; empty or missing entries fall back to the default name.</summary>
    public ImmutableList<string>? MacroNames { get; init; }

    /// <summary>True when this rack is parallel (Chains non-empty).</summary>
    [JsonIgnore] public bool IsParallel => Chains.Count > 0;

    /// <summary>True when this rack is flagged as an instrument rack or holds device id 0.</summary>
    [JsonIgnore]
    public bool IsInstrument => this.InstrumentRack || this.Devices.Contains(0UL);

    /// <summary>Returns a copy with every id remapped.</summary>
    public DeviceRackModel Remap(System.Func<ulong, ulong> map) =>
        this with
        {
            Id = map(this.Id),
            Devices = this.Devices.Select(map).ToImmutableList(),
            ParentRackId = this.ParentRackId is { } parent ? map(parent) : null,
            Chains = this.Chains.Select(c => c with { Id = map(c.Id), Devices = c.Devices.Select(map).ToImmutableList() }).ToImmutableList(),
        };

    /// <summary>Default panel name for macro slot (0-based).</summary>
    public static string DefaultMacroName(int index) => $"Macro {index + 1}";
    /// <summary>
    /// Macro display name for 0-based <paramref name="index"/>.
    /// </summary>
    public string MacroName(int index) =>
        this.MacroNames is { } names && index >= 0 && index < names.Count && names[index].Length > 0
            ? names[index]
            : DefaultMacroName(index);
}
