namespace AlsaFen.Core.Persistence;

using System.Collections.Immutable;
using AlsaFen.Core.Model;

/// <summary>A saved channel strip chain: the two utility racks plus the insert devices
/// and, optionally, the instrument.</summary>
public sealed record ChannelPreset(
    ChannelModel Channel, ImmutableList<DeviceModel> Inserts, InstrumentModel? Instrument = null,
    bool IncludeInstrument = false)
{
    /// <summary>Modulations saved with the chain.</summary>
    public ImmutableList<ModulationModel> Modulations { get; init; } =
        ImmutableList.Create<ModulationModel>();

    /// <summary>Nested racks saved with the chain.</summary>
    public ImmutableList<DeviceRackModel> Racks { get; init; } =
        ImmutableList.Create<DeviceRackModel>();
}
