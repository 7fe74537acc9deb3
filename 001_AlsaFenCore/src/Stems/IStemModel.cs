namespace AlsaFen.Core.Stems;

/// <summary>The model-facing seam one separation job runs against: a float stereo mix in, <see cref="StemCount"/>
/// stereo stems out. Production implementations wrap an <see cref="AlsaFen.Engine.IOnnxModel"/>; tests supply a
/// fake. One object is one whole job: <see cref="Segment"/> is fixed at construction.</summary>
public interface IStemModel : IDisposable
{
    /// <summary>The one model segment this instance serves.</summary>
    int Segment { get; }

    /// <summary>The number of separated stems <see cref="Run"/> produces.</summary>
    int StemCount { get; }

    /// <summary>Takes interleaved stereo (<c>mix[2i] = L</c>, <c>mix[2i+1] = R</c>) and writes
    /// <see cref="StemCount"/> stereo stems into <paramref name="stems"/>.</summary>
    void Run(ReadOnlySpan<float> mix, Span<float> stems);
}
