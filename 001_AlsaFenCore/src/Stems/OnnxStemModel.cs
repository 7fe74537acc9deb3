using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace AlsaFen.Core.Stems;

/// <summary>
/// The separator running on ONNX Runtime (CPU).
/// </summary>
public sealed class OnnxStemModel : IStemModel
{
    readonly InferenceSession _session;
    readonly float[] _input;
    readonly DenseTensor<float> _tensor;

    /// <summary>Frames per chunk.</summary>
    public int Segment { get; }
    /// <summary>The number of stems the model produces.</summary>
    public int StemCount { get; }

    /// <summary>Loads the model and inspects its tensor shapes.</summary>
    public OnnxStemModel(string path, int threads)
    {
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            IntraOpNumThreads = Math.Max(1, threads),
            InterOpNumThreads = 1,
            EnableCpuMemArena = false,
        };
        // Busy-waiting in the thread pool steals cycles from playback on a shared laptop.
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        options.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");

        // With the memory arena turned off and spinning set to zero, idle threads stay parked
        // between chunks instead of holding on to CPU and memory.
        _session = new InferenceSession(path, options);

        if (!_session.InputMetadata.TryGetValue("mix", out var input) ||
            input.Dimensions is not [1, 2, > 0] din)
            throw new InvalidDataException("The stem model has no [1, 2, N] input \"mix\".");
        if (!_session.OutputMetadata.TryGetValue("stems", out var output) ||
            output.Dimensions is not [1, > 0, 2, _] dout || dout[3] != din[2])
            throw new InvalidDataException("The stem model has no [1, S, 2, N] output \"stems\".");

        // The input is fixed at [1, 2, Segment], so every call to Run must pass exactly 2 *
        // Segment samples, with the left channel first and then the right.
        Segment = din[2];
        StemCount = dout[1];
        _input = new float[2 * Segment];
        // The tensor wraps _input without copying, so filling _input in Run is the only step
        // needed to change what the model sees.
        _tensor = new DenseTensor<float>(_input.AsMemory(), [1, 2, Segment]);
    }

    /// <inheritdoc />
    public void Run(ReadOnlySpan<float> mix, Span<float> stems)
    {
        // The mix must hold exactly 2 * Segment samples. A shorter mix leaves old samples from the
        // previous chunk in the tail, and a longer one throws.
        mix.CopyTo(_input);
        using var results = _session.Run([NamedOnnxValue.CreateFromTensor("mix", _tensor)]);
        // The stems span must hold StemCount * 2 * Segment samples, laid out stem by stem, with
        // the left channel then the right inside each stem.
        var stemmed = results.First(r => r.Name == "stems").AsTensor<float>();
        // With the CPU provider the output is a contiguous buffer; the fallback keeps this correct otherwise.
        if (stemmed is DenseTensor<float> dense) dense.Buffer.Span.CopyTo(stems);
        else
        {
            var index = 0;
            foreach (var sample in stemmed) stems[index++] = sample;
        }
    }

    /// <inheritdoc />
    public void Dispose() => _session.Dispose();
}
