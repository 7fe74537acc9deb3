using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>An alternate take or idea contained inside one Track lane.</summary>
public sealed record TrackAlternative(ulong Id, string Name, ImmutableList<ClipModel> Clips);
