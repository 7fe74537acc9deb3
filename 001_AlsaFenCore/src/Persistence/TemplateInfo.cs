using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>A template as listed: a factory setup or the user's own.</summary>
public sealed record TemplateInfo(string Id, string Name, TemplateKind Kind, bool IsFactory, string Description, int Tracks, bool IncludesClips)
{
    /// <summary>
    /// Set only for a template stored as a file; null otherwise.
    /// </summary>
    public string? Path { get; init; }
}
