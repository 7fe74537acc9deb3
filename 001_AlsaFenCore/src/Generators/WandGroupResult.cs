using AlsaFen.Core.Generators;

namespace AlsaFen.Core.Generators;

/// <summary>One row of a read across several referenced passages.</summary>
public sealed record WandGroupResult(
    IReadOnlyList<MotifAnalysis> Analyses,
    IReadOnlyList<IReadOnlyList<GeneratedNote>> Notes,
    string HarmonyFrom,
    int KicksAvoided)
{
    /// <summary>
    /// Defaults to an empty list, so a result built without engines never leaves this null.
    /// </summary>
    public IReadOnlyList<string> Engines { get; init; } = Array.Empty<string>();
    public string? AiNote { get; init; }
    /// <summary>
    /// Null means no AI work is still running for this result.
    /// </summary>
    public Task? AiPending { get; init; }
}
