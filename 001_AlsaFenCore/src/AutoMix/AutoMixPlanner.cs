namespace AlsaFen.Core.AutoMix;

/// <summary>
/// One move on the mix sheet, aimed at a track. Master-bus and section-tone moves use track id 0.
/// </summary>
public abstract record AutoMixAction( ulong TrackId );

/// <summary>
/// Set one parameter of an existing device on a track to <see cref="Value"/>.
/// </summary>
public sealed record AutoMixSetDeviceParam( ulong TrackId, ulong DeviceId, string Param, double Value )
    : AutoMixAction( TrackId );

/// <summary>
/// Set the master bus's tone. <see cref="Params"/> is a flat, device-id-prefixed vocabulary of parameter
/// names mapped to their values.
/// </summary>
public sealed record AutoMixMasterTone( IReadOnlyDictionary<string, double> Params )
    : AutoMixAction( 0 );

/// <summary>
/// One tone act for one <i>section</i> of the song. <see cref="Start"/> and <see cref="End"/> are
/// fractions of the arrangement, the same scale as <see cref="AutoMixSectionVolume"/>.
/// <see cref="Gains"/> maps band indexes to gains in dB.
/// </summary>
public sealed record AutoMixSectionTone(
    double Start,
    double End,
    IReadOnlyDictionary<int, double> Gains ) : AutoMixAction( 0 );

/// <summary>
/// One track's level in one section of the song. <see cref="Start"/> and <see cref="End"/> are fractions
/// of the arrangement (0 = start); <see cref="Db"/> is the level in dB.
/// </summary>
public sealed record AutoMixSectionVolume( ulong TrackId, double Start, double End, double Db )
    : AutoMixAction( TrackId );

/// <summary>
/// Put a catalogue effect on an existing track. <see cref="Params"/> is the same flat, device-id-prefixed
/// vocabulary as <see cref="AutoMixMasterTone.Params"/>. <see cref="Key"/> optionally names the track that
/// keys the effect, with <see cref="KeyGainDb"/> as that key's gain.
/// </summary>
public sealed record AutoMixAddDevice(
    ulong TrackId,
    string Type,
    string Name,
    IReadOnlyDictionary<string, double> Params,
    ulong? Key = default,
    double KeyGainDb = 0 )
    : AutoMixAction( TrackId )
{
    /// <summary>
    /// How deep the effect sits, in dB. <c>null</c> leaves the effect at the engine's own level.
    /// </summary>
    public double? DepthDb { get; init; }

    /// <summary>
    /// Put the device ahead of the track's own devices rather than at the end of its chain.
    /// </summary>
    public bool AtStart { get; init; }
}

/// <summary>
/// A labelled group of actions shown to the operator with its reason, to be approved as one fix.
/// Actions may mix kinds, including several with track id 0 for master-bus and section-tone moves,
/// so the target of an action is known from its record type rather than from its track id alone.
/// The list is read-only through this type, but the record holds the reference it was given, and
/// record equality compares that reference, not the actions in it.
/// </summary>
public sealed record AutoMixFix(
    string Id,
    string Label,
    string Why,
    IReadOnlyList<AutoMixAction> Actions );
