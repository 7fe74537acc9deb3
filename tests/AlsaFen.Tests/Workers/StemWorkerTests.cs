/*
 * Checks stem separation run through an ONNX model in a worker process. The test writes a stereo
 * float WAV and imports it. It then shows two refusals for a model path that does not exist: the
 * session's own check, and the error frame from a worker given that path directly. Next it points
 * the session's model variable at a tiny model that ScaleModel builds in memory, where stem s is
 * the mix times s + 1. It reads each stem file back to check that value. P encodes the protocol
 * buffer bytes that ScaleModel assembles.
 */
using AlsaFen.Core;
using AlsaFen.Core.Stems;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.Workers;

public sealed class StemWorkerTests
{
    /// <summary>
    /// The last dimension of the model's declared mix and stems shapes.
    /// </summary>
    const int Segment = 4096;

    [Fact]
    public async Task StemSeparationRunsTheOnnxModelInTheWorker()
    {
        var dir = Directory.CreateTempSubdirectory("alsafen-stems-").FullName;
        // The model path is read from a process-wide environment variable, so its earlier value is
        // saved here and restored in finally.
        var saved = Environment.GetEnvironmentVariable(DawSession.StemModelVariable);
        string? cache = null;
        try
        {
            // Two seconds of a stereo float tone at the model's rate: left sine, right half of it.
            var input = Path.Combine(dir, "mix.wav");
            using (var writer = new FloatWavWriter(input, StemSplitter.SampleRate))
            {
                var left = new float[88200];
                var right = new float[88200];
                for (int i = 0; i < left.Length; i++) { left[i] = MathF.Sin(i * 0.03f) * 0.5f; right[i] = left[i] * 0.5f; }
                writer.Write(left, right);
            }
            using var session = new DawSession(new AudioEngine(), ownsEngine: true);
            session.StemSeparation = new IsolatedStemSeparation(WorkerProcess.Start);
            var (track, clip) = session.ImportAudio(input, 0);

            // Without the model file the session refuses with its own message.
            Environment.SetEnvironmentVariable(DawSession.StemModelVariable, Path.Combine(dir, "missing.onnx"));
            // The session checks the model file before starting any worker.
            Assert.False(session.CanSeparateStems);
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => session.SeparateStemsAsync(track, clip));
            Assert.Equal(session.StemsUnavailableReason, refused.Message);
            // Handed a missing model all the same, the worker's error frame carries the runtime's reason.
            var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => new IsolatedStemSeparation(WorkerProcess.Start)
                .RunAsync(new StemJob(input, Path.Combine(dir, "out"), Path.Combine(dir, "missing.onnx"), 1), null, default));
            // This call bypasses the session's check, so the reason comes from the worker. It
            // names the file it could not load.
            Assert.Contains("missing.onnx", failed.Message);

            // A stand-in model: stems[0, s] = mix * (s + 1), the shapes OnnxStemModel checks.
            var model = Path.Combine(dir, "stand-in.onnx");
            File.WriteAllBytes(model, ScaleModel());
            Environment.SetEnvironmentVariable(DawSession.StemModelVariable, model);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            var result = await session.SeparateStemsAsync(track, clip, cancel: timeout.Token);

            // The four stems land as tracks, each reading the file the worker wrote.
            cache = Path.GetDirectoryName(result.Stems[0].Path);
            // A first run is not served from cache. The stems' folder is recorded above so that
            // finally can remove it.
            Assert.False(result.Cached);
            Assert.Equal(StemSplitter.Names, result.Stems.Select(s => s.Stem));
            foreach (var (stem, s) in result.Stems.Select((stem, s) => (stem, s)))
            {
                using var wav = new FloatWavReader(stem.Path);
                Assert.Equal(88200, wav.Frames);
                var l = new float[1]; var r = new float[1];
                wav.Read(1000, l, r);
                // At frame 1000, sin(30) × 0.5 ≈ −0.494, so for s = 1 the left sample should read
                // about −0.988. The right channel keeps half the left.
                Assert.Equal(MathF.Sin(1000 * 0.03f) * 0.5f * (s + 1), l[0], 1e-4f);
                Assert.Equal(l[0] * 0.5f, r[0], 1e-4f);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable(DawSession.StemModelVariable, saved);
            Directory.Delete(dir, true);
            // Set only once a stem path came back, so an early failure skips this.
            if (cache is not null) Directory.Delete(cache, true);
        }
    }

    /// <summary>ONNX ModelProto (opset 13): Unsqueeze(mix [1,2,N], axes 1), Concat x4 on axis 1, Mul by [1,2,3,4].</summary>
    internal static byte[] ScaleModel()
    {
        // A tensor type made of an element-type entry and a shape with one nested entry per
        // dimension, for example Shape(1, 2, Segment) for mix.
        byte[] Shape(params long[] dims) => P.Msg(1, P.Int(1, 1), P.Msg(2, dims.Select(d => P.Msg(1, P.Int(1, d))).ToArray()));
        // An initializer: each dimension, a type code, the name, then the raw value bytes.
        byte[] Tensor(string name, int type, long[] dims, byte[] raw) =>
            P.Cat([.. dims.Select(d => P.Int(1, d)), P.Int(2, type), P.Str(8, name), P.Bytes(9, raw)]);
        // A node: each input name, the single output name, the operator name, then each attribute
        // as a nested message.
        byte[] Node(string op, string[] inputs, string output, params byte[][] attributes) =>
            P.Cat([.. inputs.Select(i => P.Str(1, i)), P.Str(2, output), P.Str(4, op), .. attributes.Select(a => P.Bytes(5, a))]);
        // The four factors as raw float bytes. Mul broadcasts them over shape [1,4,1,1], so stem s
        // is scaled by s + 1.
        var scale = new[] { 1f, 2f, 3f, 4f }.SelectMany(BitConverter.GetBytes).ToArray();
        // Shapes flow from mix [1,2,N] through Unsqueeze on axis 1 to [1,1,2,N], then through
        // Concat of four copies on axis 1 to [1,4,2,N], then through Mul to stems. A mix sample of
        // 0.5 becomes 2.0 in the fourth stem.
        var graph = P.Cat(
            P.Bytes(1, Node("Unsqueeze", ["mix", "axes"], "one")),
            P.Bytes(1, Node("Concat", ["one", "one", "one", "one"], "four", P.Cat(P.Str(1, "axis"), P.Int(3, 1), P.Int(20, 2)))),
            P.Bytes(1, Node("Mul", ["four", "scale"], "stems")),
            P.Str(2, "stand-in"),
            P.Bytes(5, Tensor("axes", 7, [1], BitConverter.GetBytes(1L))),
            P.Bytes(5, Tensor("scale", 1, [1, 4, 1, 1], scale)),
            P.Bytes(11, P.Cat(P.Str(1, "mix"), P.Bytes(2, Shape(1, 2, Segment)))),
            P.Bytes(12, P.Cat(P.Str(1, "stems"), P.Bytes(2, Shape(1, 4, 2, Segment)))));
        // Wraps the graph with the model header and an import of the default-domain opset at
        // version 13.
        return P.Cat(P.Int(1, 7), P.Bytes(7, graph), P.Bytes(8, P.Cat(P.Str(1, ""), P.Int(2, 13))));
    }

    /// <summary>Protocol buffer wire format: varint fields (type 0) and length-delimited ones (type 2).</summary>
    static class P
    {
        public static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
        /// <summary>
        /// A base-128 varint holds seven bits per byte, low group first, with the high bit set
        /// while more bytes follow. For example, 300 becomes 0xAC 0x02.
        /// </summary>
        static byte[] Varint(ulong v)
        {
            var bytes = new List<byte>();
            do { bytes.Add((byte)(v & 0x7F | (v > 0x7F ? 0x80u : 0))); v >>= 7; } while (v != 0);
            return [.. bytes];
        }
        /// <summary>
        /// The key is the field number shifted left three bits, with wire type 0 in the low bits. A
        /// negative value casts to a large ulong and takes ten bytes.
        /// </summary>
        public static byte[] Int(int field, long value) => Cat(Varint((ulong)field << 3), Varint((ulong)value));
        /// <summary>
        /// The key carries wire type 2 and is followed by the payload length as a varint, then the
        /// payload itself.
        /// </summary>
        public static byte[] Bytes(int field, byte[] value) => Cat(Varint((ulong)field << 3 | 2), Varint((ulong)value.Length), value);
        public static byte[] Str(int field, string value) => Bytes(field, System.Text.Encoding.UTF8.GetBytes(value));
        /// <summary>
        /// Nests already encoded parts as one length-delimited field.
        /// </summary>
        public static byte[] Msg(int field, params byte[][] parts) => Bytes(field, Cat(parts));
    }
}
