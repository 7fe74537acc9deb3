using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>
/// One parallel chain inside a rack.
/// </summary>
public sealed record RackChainModel(ulong Id, string Name, ImmutableList<ulong> Devices)
{
    /// <summary>
    /// Optional note-trigger MIDI zone for this chain.
    /// </summary>
    public MidiZoneModel? MidiZone { get; init; }
}
