using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace AlsaFen.Core.Model;

/// <summary>A device on a track: an instrument, an effect, or a channel fixture.</summary>
public sealed record DeviceModel(ulong Id, string Type, string Name)
{
  /// <summary>Continuous controls, keyed by param id.</summary>
  public ImmutableDictionary<string, double> Params { get; init; } = ImmutableDictionary<string, double>.Empty;
  /// <summary>
  /// Bypass, sidechain and MIDI source are serialized along with the device, unlike the Engine*
  /// properties.
  /// </summary>
  public bool Bypass { get; init; }
  public SidechainModel? Sidechain { get; init; }
  public ulong? MidiFrom { get; init; }
  /// <summary>Plugin state blob.</summary>
  public byte[]? State { get; init; }
  /// <summary>The plugin runs isolated, when it can.</summary>
  public bool Isolated { get; init; }
  /// <summary>The original instrument this device was grouped from into a device Rack.</summary>
  public InstrumentModel? Source { get; init; }

  /// <summary>The engine device is a Rack built on the track instrument's input, not a standalone processor. Engine-owned topology, not serialized.</summary>
  [JsonIgnore]
  public bool EngineInstrumentRack { get; init; }
  /// <summary>
  /// Serialized, unlike the neighbouring Engine* topology.
  /// </summary>
  public int? InsertSlot { get; init; }
  /// <summary>A device inside a device Rack carries the Rack's id here. 0 on top-level devices. Engine-owned topology, not serialized.</summary>
  [JsonIgnore]
  public ulong EngineRackId { get; init; }
  /// <summary>The Rack chain the device belongs to. Engine-owned topology, like EngineRackId.</summary>
  [JsonIgnore]
  public ulong EngineChainId { get; init; }
  /// <summary>The MIDI range a Rack chain answers to. Engine-owned topology, like EngineRackId.</summary>
  [JsonIgnore]
  public MidiZoneModel? EngineMidiZone { get; init; }
  /// <summary>The clip scene whose clips this instrument renders. 0 elsewhere.</summary>
  public ulong ClipScene { get; init; }

  /// <summary>The param's value; null when the device has none under that id.</summary>
  public double? Param(string id) => Params.TryGetValue(id, out double value) ? value : null;

  /// <summary>
  /// Whether a type is a plugin is decided by DeviceTypes from Type alone.
  /// </summary>
  public bool IsPlugin => DeviceTypes.IsPlugin(Type);
  /// <summary>
  /// A Rack built on the instrument input cannot run isolated, even as a plugin.
  /// </summary>
  public bool CanIsolate => IsPlugin && !EngineInstrumentRack;
  /// <summary>
  /// Isolated is only a request; it has no effect on devices that cannot isolate.
  /// </summary>
  public bool RunsIsolated => Isolated && CanIsolate;
}
