using System.Text.Json;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators.WandAi;

/// <summary>
/// Options for an AI wand pass. Unset fields take the environment defaults.
/// </summary>
public sealed record WandAiOptions
{
    /// <summary>Which generative stack proposes the material — see <see cref="WandAiMode"/>.</summary>
    public WandAiMode Mode { get; init; } = WandAiModels.Mode;

    /// <summary>
    /// On (the default), the pass waits out the engine's cold start; off, only a
    /// running engine is used.
    /// </summary>
    public bool Wait { get; init; } = true;

    /// <summary>Options per part.</summary>
    public int Candidates { get; init; } = 6;

    /// <summary>Whether the proposed content is snapped to the chart's key.</summary>
    public bool QuantizeToKey { get; init; } = WandAiModels.QuantizeToKey;
}

/// <summary>
/// The outcome of an AI wand pass: the proposed notes per part, the engine behind
/// each, a note summarising the pass, and any work still pending in the background.
/// </summary>
public sealed record WandAiOutcome(
    IReadOnlyList<IReadOnlyList<GeneratedNote>> Notes,
    IReadOnlyList<string> Engines,
    string? Note,
    Task? Pending)
{
    /// <summary>
    /// Both arrays have one null slot per part, keeping Notes and Engines aligned with the parts
    /// even when nothing was proposed.
    /// </summary>
    public static WandAiOutcome None(int count, string? note = null) => new(
        new IReadOnlyList<GeneratedNote>[count],
        new string[count], note, null);
}
