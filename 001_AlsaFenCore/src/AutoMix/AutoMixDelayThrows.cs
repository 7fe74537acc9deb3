/*
 * Immutable action that pairs a track id with a read-only list of Ends values.
 */
using System.Collections.Generic;

namespace AlsaFen.Core.AutoMix;

public sealed record AutoMixDelayThrows(ulong TrackId, IReadOnlyList<double> Ends) : AutoMixAction(TrackId);
