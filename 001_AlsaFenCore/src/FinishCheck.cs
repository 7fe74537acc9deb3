using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using AlsaFen.Core.AutoMix;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace AlsaFen.Core;

/// <summary>One catalog entry of the finish checks. Genres is the set of energy profile names
/// (EnergyTargets.ProfileName) the check applies to.</summary>
public sealed record FinishCheck(string Id, FinishStage Stage, string Title, double Weight, bool Blocker,
    IReadOnlySet<string> Genres, string? Open = null)
{
    /// Applies when the genre's energy profile name is in Genres.
    public bool AppliesTo(ArrangeGenre? genre) => Genres.Contains(EnergyTargets.ProfileName(genre));
}
