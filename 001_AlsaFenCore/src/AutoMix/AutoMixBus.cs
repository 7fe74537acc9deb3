/*
 * Immutable action that names a bus, carries its own track id, lists the track ids it groups, and
 * holds a glue threshold.
 */
using System.Collections.Generic;

namespace AlsaFen.Core.AutoMix;

public sealed record AutoMixBus(
    ulong TrackId,
    IReadOnlyList<ulong> Tracks,
    string Name,
    double GlueThresholdDb) : AutoMixAction(TrackId);
