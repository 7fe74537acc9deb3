using AlsaFen.Core.Plugins;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>
    /// The FX runtime check's controlled proxy: the worker's audio taken the way the engine's FX
    /// proxy takes it, in fixed quanta of <see cref="AudioEngine.FxProxyQuantum"/> frames behind a
    /// pipeline of <see cref="AudioEngine.FxProxyPipeline"/> frames, so a block the worker fails to
    /// deliver in time shows as an underrun and one the pipeline cannot hold as dropped audio.
    /// </summary>
    private sealed class FxProxyDiagnostic : IDisposable
    {
        private const int Quantum = AudioEngine.FxProxyQuantum;
        private const int Pipeline = AudioEngine.FxProxyPipeline;

        /// <summary>Interleaved stereo waiting for a whole quantum.</summary>
        private readonly List<float> _pending = [];
        /// <summary>Interleaved stereo the worker rendered, played out in order; primed with the pipeline's silence.</summary>
        private readonly Queue<float> _rendered = new(Enumerable.Repeat(0f, Pipeline * 2));
        private ulong _underruns, _dropped, _delivered;
        private bool _failed, _disposed;

        public FxProxyDiagnostic(string typeId, uint rate, IsolatedFxSession fx)
        {
            ArgumentException.ThrowIfNullOrEmpty(typeId);
            if (rate == 0) throw new ArgumentException("The proxy needs a sample rate.", nameof(rate));
            if (fx.BlockSize < Quantum)
                throw new InvalidOperationException($"The worker's block size {fx.BlockSize} is smaller than the proxy quantum {Quantum}.");
            TypeId = typeId;
            SampleRate = rate;
            Latency = fx.Latency + Pipeline;
        }

        public string TypeId { get; }
        public uint SampleRate { get; }

        /// <summary>The delay through the proxy in frames: the worker's own latency plus the pipeline.</summary>
        public int Latency { get; }

        /// <summary>The proxy's counters so far, as the engine reports its own proxies.</summary>
        public FxProxyStatus Status => new(_underruns, _dropped, _failed, _delivered);

        /// <summary>
        /// Passes one block of interleaved stereo through the proxy: each whole quantum it
        /// completes goes to the worker, and the block's length is played out of the pipeline.
        /// Returns the audio played out.
        /// </summary>
        public async Task<float[]> RenderAsync(IsolatedFxSession fx, float[] input, CancellationToken cancel)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (input.Length % 2 != 0) throw new ArgumentException("The proxy takes interleaved stereo.", nameof(input));
            _pending.AddRange(input);
            while (_pending.Count >= Quantum * 2)
            {
                var block = _pending.GetRange(0, Quantum * 2).ToArray();
                _pending.RemoveRange(0, Quantum * 2);
                float[] output;
                try { output = await fx.RenderAsync(block, cancel); }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _failed = true;
                    throw;
                }
                foreach (var sample in output) _rendered.Enqueue(sample);
                _delivered++;
                // Audio beyond the pipeline and one quantum in flight has nowhere to wait.
                while (_rendered.Count > (Pipeline + Quantum) * 2)
                {
                    _rendered.Dequeue();
                    _rendered.Dequeue();
                    _dropped++;
                }
            }
            var played = new float[input.Length];
            for (int i = 0; i < played.Length; i += 2)
            {
                if (_rendered.Count < 2)
                {
                    // The pipeline ran dry: the frame plays silent.
                    _underruns++;
                    continue;
                }
                played[i] = _rendered.Dequeue();
                played[i + 1] = _rendered.Dequeue();
            }
            return played;
        }

        public void Dispose()
        {
            _disposed = true;
            _pending.Clear();
            _rendered.Clear();
        }
    }
}
