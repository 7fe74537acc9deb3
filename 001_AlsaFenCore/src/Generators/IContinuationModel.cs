using AlsaFen.Engine;

namespace AlsaFen.Core.Generators;

/// <summary>Continues an analysed motif. A model returns candidate notes; the validator clamps them to the
/// requested area before anything is placed.</summary>
public interface IContinuationModel
{
    /// <summary>
    /// Identifies the model, so candidates can be traced back to the model that produced them.
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Output is only a proposal; the validator clamps it to the request's area before placement.
    /// </summary>
    IReadOnlyList<GeneratedNote> Continue(WandRequest request, MotifAnalysis analysis);
}
