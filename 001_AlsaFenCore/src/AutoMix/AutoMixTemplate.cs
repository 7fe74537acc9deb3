using System.Collections.Generic;

namespace AlsaFen.Core.AutoMix;

/// <summary>
///     One genre's AutoMix settings: the loudness the mix is brought to, the headroom it keeps, the per-role
///     <see cref="Roles">targets</see>, and the <see cref="Style" />.
/// </summary>
public sealed record AutoMixTemplate(
    string Id,
    string Name,
    double MixLufs,
    double HeadroomDb,
    IReadOnlyDictionary<AutoMixRole, AutoMixRoleTarget> Roles,
    AutoMixStyle Style);
