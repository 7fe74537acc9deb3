using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>
/// A named Mix Space moment: each placed track's spot by track id, plus the room device's
/// parameters (by parameter id) when the scene carries them; null means the room is left alone.
/// </summary>
public sealed record MixSpaceScene(string Name, ImmutableDictionary<ulong, MixSpaceScenePlace> Places)
{
    public ImmutableDictionary<string, double>? Room { get; init; }
}
