/*
 * Init-only record holding a model's settings as plain properties. Kind must be set at
 * construction; other strings default to empty, numbers to zero, LayerNormEps to 1e-5, and the
 * dictionaries and Raw to new empty instances.
 */
namespace AlsaFen.Core.Generators.WandAi;

using System.Collections.Generic;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Parsed view of a wand-ai model envelope.
/// </summary>
public sealed record WandModelHeader
{
    /// <summary>
    /// The only required member, so an object initializer that omits it fails to compile.
    /// </summary>
    public required string Kind { get; init; }

    public string Name { get; init; } = "";

    public string ModelVersion { get; init; } = "";

    public string TrainedAt { get; init; } = "";

    public int DModel { get; init; }

    public int Layers { get; init; }

    public int Heads { get; init; }

    public int Ff { get; init; }

    public int Window { get; init; }

    public int Steps { get; init; }

    public int MaxLen { get; init; }

    public int VocabIn { get; init; }

    public int NOut { get; init; }

    public int Bar { get; init; }

    public int Pad { get; init; }

    public int CondDim { get; init; }

    public int RelMin { get; init; }

    public int RelMax { get; init; }

    public double LayerNormEps { get; init; } = 1e-5;

    public long Params { get; init; }

    /// <summary>
    /// Each instance gets its own empty dictionary unless one is supplied; record equality compares
    /// this reference, not its entries.
    /// </summary>
    public IReadOnlyDictionary<string, int> Cond { get; init; }
        = new Dictionary<string, int>();

    /// <summary>
    /// The int arrays are held by reference, so callers can still change their elements.
    /// </summary>
    public IReadOnlyDictionary<string, int[]> Velocity { get; init; }
        = new Dictionary<string, int[]>();

    /// <summary>
    /// Raw JSON subtree, preserved so fields not mirrored on the C# side are not lost.
    /// </summary>
    public JsonObject Raw { get; init; } = new JsonObject();
}
