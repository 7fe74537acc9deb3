using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>One instrument use of a CV edge: the destination and its role.</summary>
public sealed record CvRouteUse(ulong TrackId, string Track, ulong DeviceId, string Device, string Role);

/// <summary>A CV edge: an addressable signal channel (a modulator output or a macro) and every
/// instrument input it drives. Port i of N total outputs occupies channels i·V…i·V+V−1; a macro
/// occupies its value channels. Channels are instrument-relative vectors</summary>
public sealed record CvRoute(bool Input, int Channel, IReadOnlyList<CvRouteUse> Uses)
{
    /// <summary>Outputs only: one port driving several inputs needs the electrical split.</summary>
    public bool Shared => !Input && Uses.Count > 1;

    /// <summary>True for outputs on channel 2 or below.</summary>
    public bool OverMix => !Input && Channel <= 2;
}
