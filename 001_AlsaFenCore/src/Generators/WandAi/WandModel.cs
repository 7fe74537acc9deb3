/*
 * Loads a trained transformer decoder from a binary file (magic bytes, a JSON header and float32
 * tensors), checks every expected tensor's size, and runs it one position at a time. `Load`
 * validates the header and tensor sizes before the private constructor wires the named tensors
 * into per-layer slots. `Step` embeds one input, passes it through the pre-norm attention and
 * feed-forward layers, and optionally projects the result to logits. Per-sequence data lives in a
 * `WandState`: its key/value caches grow by one row per `Step`, so positions must be fed in order
 * from a fresh or copied state. `Forward` is the same loop over a whole prefix.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Generators.WandAi;

/// <summary>
/// Tensor arrays are only written while loading; all mutable per-sequence data (caches, scratch
/// rows, length) lives in `WandState`, so one model can drive several states.
/// </summary>
public sealed class WandModel
{
    /// <summary>File extension of exported wand models.</summary>
    public const string Extension = ".gaswand";

    // File layout: "GASWAND1", little-endian u32 header length, a UTF-8 JSON header, then the tensors (float32 LE)
    // in a data block that starts at the next 64-byte boundary; each tensor's offset counts from that block.
    private static readonly byte[] Magic = "GASWAND1"u8.ToArray();

    // Dimensions read from the header.
    private readonly int _d, _heads, _hd, _ff, _maxLen, _nOut, _condDim;
    /// <summary>
    /// `_scale` is the attention scaling 1/sqrt(head width); with a head width of 32 it is about
    /// 0.177.
    /// </summary>
    private readonly float _eps, _scale;

    // The tensors (row-major [out, in] weights; the fused q/k/v projection is one 3*d x d matrix with q first).
    private readonly float[] _tok, _step, _pos, _condW, _condB;
    private readonly float[] _normW, _normB, _headW, _headB;
    /// <summary>
    /// One entry per `header.Layers`, in the file's layer order; `Step` runs them from index 0
    /// upwards.
    /// </summary>
    private readonly Layer[] _layers;

    public WandModelHeader Header { get; }
    public string Path { get; }

    /// <summary>
    /// Relies on `Load` having checked every tensor's presence and length, so the indexers here
    /// cannot miss. The head width is dModel divided by heads; for example, 256 and 8 give 32.
    /// </summary>
    private WandModel(string path, WandModelHeader header, Dictionary<string, float[]> t)
    {
        Path = path;
        Header = header;
        _d = header.DModel;
        _heads = header.Heads;
        _hd = _d / _heads;
        _ff = header.Ff;
        _maxLen = header.MaxLen;
        _nOut = header.NOut;
        _condDim = header.CondDim;
        _eps = (float)header.LayerNormEps;
        _scale = 1f / MathF.Sqrt(_hd);

        // `_step` has Steps + 1 rows, so step ids 0 to 16 inclusive are all valid rows.
        _tok = t["tok.weight"]; _step = t["step.weight"]; _pos = t["pos.weight"];
        _condW = t["cond.weight"]; _condB = t["cond.bias"];
        _normW = t["norm.weight"]; _normB = t["norm.bias"];
        _headW = t["head.weight"]; _headB = t["head.bias"];
        _layers = new Layer[header.Layers];
        for (var l = 0; l < _layers.Length; l++)
        {
            // Tensor names follow the export's per-layer prefix, for example
            // "body.layers.0.norm1.weight".
            var p = $"body.layers.{l}.";
            _layers[l] = new Layer
            {
                Norm1W = t[p + "norm1.weight"], Norm1B = t[p + "norm1.bias"],
                InW = t[p + "self_attn.in_proj_weight"], InB = t[p + "self_attn.in_proj_bias"],
                OutW = t[p + "self_attn.out_proj.weight"], OutB = t[p + "self_attn.out_proj.bias"],
                Norm2W = t[p + "norm2.weight"], Norm2B = t[p + "norm2.bias"],
                L1W = t[p + "linear1.weight"], L1B = t[p + "linear1.bias"],
                L2W = t[p + "linear2.weight"], L2B = t[p + "linear2.bias"],
            };
        }
    }

    /// <summary>
    /// Reads the whole file into memory, then checks the magic and header length, parses and
    /// validates the JSON, copies each listed tensor out of the data block, and checks every tensor
    /// `Step` needs. Problems with the file's shape surface as `WandModelException`.
    /// </summary>
    public static WandModel Load(string path)
    {
        var file = File.ReadAllBytes(path);
        // 12 bytes is the smallest file that holds the 8-byte magic and the 4-byte header length.
        if (file.Length < 12 || !file.AsSpan(0, 8).SequenceEqual(Magic))
            throw new WandModelException("Not a GAS Wand model file (export it with tools/wand-ai/export_wand_models.py).");
        var hlen = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(8, 4));
        // `file.Length` is at least 12 here, so the unsigned subtraction cannot wrap; a 1000-byte
        // file allows a header of at most 988 bytes.
        if (hlen > (uint)file.Length - 12) throw new WandModelException("The model file is truncated.");

        JsonObject header;
        try
        {
            // The bound checked above keeps `hlen` within the file, so the cast to int cannot go
            // negative.
            header = JsonNode.Parse(Encoding.UTF8.GetString(file, 12, (int)hlen)) as JsonObject
                     ?? throw new WandModelException("The model header is not a JSON object.");
        }
        catch (JsonException ex) { throw new WandModelException("The model header is not valid JSON: " + ex.Message); }

        if ((string?)header["format"] != "gas-wand-model" || (int?)header["formatVersion"] != 1)
            throw new WandModelException("Unsupported model format version.");
        var dims = header["dims"] as JsonObject ?? throw new WandModelException("The model header has no dims.");
        // Missing values throw the named message, but a present value of the wrong JSON type
        // throws from `GetValue` itself, not as a `WandModelException`.
        int Int(JsonNode? n, string what) => n?.GetValue<int>() ?? throw new WandModelException($"The model header has no {what}.");

        // Descriptive strings default to empty, the layer-norm epsilon to 1e-5, and `Params` to 0,
        // while absent `cond` or `velocity` objects become empty dictionaries; `Raw` keeps the
        // whole header.
        var m = new WandModelHeader
        {
            Kind = (string?)header["kind"] ?? "",
            Name = (string?)header["name"] ?? "",
            ModelVersion = (string?)header["modelVersion"] ?? "",
            TrainedAt = (string?)header["trainedAt"] ?? "",
            DModel = Int(dims["dModel"], "dModel"), Layers = Int(dims["layers"], "layers"), Heads = Int(dims["heads"], "heads"), Ff = Int(dims["ff"], "ff"),
            Window = Int(header["window"], "window"),
            Steps = Int(header["steps"], "steps"),
            MaxLen = Int(header["maxLen"], "maxLen"),
            VocabIn = Int(header["vocabIn"], "vocabIn"),
            NOut = Int(header["nOut"], "nOut"),
            Bar = Int(header["bar"], "bar"), Pad = Int(header["pad"], "pad"),
            CondDim = Int(header["condDim"], "condDim"),
            RelMin = Int(header["relMin"], "relMin"), RelMax = Int(header["relMax"], "relMax"),
            LayerNormEps = header["layerNormEps"]?.GetValue<double>() ?? 1e-5,
            Params = header["params"]?.GetValue<long>() ?? 0,
            Cond = (header["cond"] as JsonObject)?.ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<int>()) ?? [],
            Velocity = (header["velocity"] as JsonObject)?.ToDictionary(kv => kv.Key, kv => kv.Value!.AsArray().Select(v => v!.GetValue<int>()).ToArray()) ?? [],
            Raw = header,
        };
        // The head width is `DModel / Heads`, so an uneven split is rejected here rather than
        // producing mismatched slices in `Step`.
        if (m.DModel <= 0 || m.Heads <= 0 || m.DModel % m.Heads != 0 || m.Layers <= 0 || m.MaxLen <= 0 || m.Steps != 16)
            throw new WandModelException("The model dimensions are not valid.");

        // The data block starts at the next 64-byte boundary after the header. With `hlen` 490,
        // the header ends at 502 and gets 10 bytes of padding to 512. With an end of exactly 512,
        // the outer `% 64` makes the padding 0.
        var data = 12 + (int)hlen;
        data += (64 - data % 64) % 64;
        var tensors = new Dictionary<string, float[]>();
        foreach (var spec in header["tensors"] as JsonArray ?? throw new WandModelException("The model header lists no tensors."))
        {
            var name = (string?)spec!["name"] ?? "";
            // The element count is the product of the shape; an empty shape counts as one value.
            var count = spec["shape"]!.AsArray().Select(s => s!.GetValue<long>()).ToArray().Aggregate(1L, (a, b) => a * b);
            // Offsets in the header count from the aligned data block, not from the start of the
            // file.
            var offset = data + spec["offset"]!.GetValue<long>();
            // `offset < data` rejects negative offsets, and the end check keeps every byte inside
            // the file.
            if (count <= 0 || offset < data || offset + count * 4 > file.Length)
                throw new WandModelException($"Tensor {name} lies outside the file.");
            var values = new float[count];
            var bytes = file.AsSpan((int)offset, (int)count * 4);
            // On a little-endian host the bytes are reinterpreted and copied in one step;
            // otherwise each float is read with an explicit byte order.
            if (BitConverter.IsLittleEndian) MemoryMarshal.Cast<byte, float>(bytes).CopyTo(values);
            else for (var i = 0; i < count; i++) values[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes[(i * 4)..]);
            // A repeated tensor name overwrites the earlier entry; extra tensors nobody asks for
            // stay unused.
            tensors[name] = values;
        }
        // Each tensor `Step` reads must have exactly the length its matrix or vector use implies.
        Expect(tensors, "tok.weight", (long)m.VocabIn * m.DModel);
        Expect(tensors, "step.weight", (long)(m.Steps + 1) * m.DModel);
        Expect(tensors, "pos.weight", (long)m.MaxLen * m.DModel);
        Expect(tensors, "cond.weight", (long)m.DModel * m.CondDim);
        Expect(tensors, "cond.bias", m.DModel);
        Expect(tensors, "head.weight", (long)m.NOut * m.DModel);
        Expect(tensors, "head.bias", m.NOut);
        Expect(tensors, "norm.weight", m.DModel);
        Expect(tensors, "norm.bias", m.DModel);
        for (var l = 0; l < m.Layers; l++)
        {
            var p = $"body.layers.{l}.";
            // The fused projection stacks q, k and v, each d × d, giving 3·d·d values.
            Expect(tensors, p + "self_attn.in_proj_weight", 3L * m.DModel * m.DModel);
            Expect(tensors, p + "self_attn.in_proj_bias", 3L * m.DModel);
            Expect(tensors, p + "self_attn.out_proj.weight", (long)m.DModel * m.DModel);
            Expect(tensors, p + "self_attn.out_proj.bias", m.DModel);
            Expect(tensors, p + "linear1.weight", (long)m.Ff * m.DModel);
            Expect(tensors, p + "linear1.bias", m.Ff);
            Expect(tensors, p + "linear2.weight", (long)m.DModel * m.Ff);
            Expect(tensors, p + "linear2.bias", m.DModel);
            foreach (var n in new[] { "norm1.weight", "norm1.bias", "norm2.weight", "norm2.bias" }) Expect(tensors, p + n, m.DModel);
        }
        return new WandModel(path, m, tensors);
    }

    /// <summary>
    /// Fails for a missing name first, then for a wrong length, reporting found and expected
    /// counts.
    /// </summary>
    private static void Expect(Dictionary<string, float[]> t, string name, long count)
    {
        if (!t.TryGetValue(name, out var a)) throw new WandModelException("The model has no tensor " + name + ".");
        if (a.Length != count) throw new WandModelException($"Tensor {name} has {a.Length} values, expected {count}.");
    }

    /// <summary>
    /// A fresh state; it holds a prefix of at most the model's maximum length.
    /// </summary>
    public WandState NewState() => new(_layers.Length, _maxLen, _d, _ff);

    /// <summary>
    /// Feed one decoder input (a token, its 16th-note and its condition vector) and emit the logits
    /// of the next token after it. The decoder is causal, so this is its <see cref="Forward"/> one row at a time
    /// (the position id is <see cref="WandState.Length"/>), with the keys and values of everything already fed
    /// cached. Throws once the state is full.
    /// </summary>
    /// <param name="logits">receives the <see cref="WandModelHeader.NOut"/> logits; empty to advance state only.</param>
    public void Step(WandState s, int token, int step, ReadOnlySpan<float> cond, Span<float> logits)
    {
        // `pos` indexes both the position embedding and the cache rows, both `_maxLen` long.
        if (s.Length >= _maxLen) throw new InvalidOperationException("The model context is full.");
        // The unsigned casts also reject negative ids. The step may equal `Steps` because the step
        // table has Steps + 1 rows.
        if ((uint)token >= (uint)Header.VocabIn || (uint)step > (uint)Header.Steps) throw new ArgumentOutOfRangeException(nameof(token));
        if (cond.Length != _condDim) throw new ArgumentException("Wrong condition size.", nameof(cond));
        var d = _d;
        var pos = s.Length;
        // `x` is the residual stream for this position; `h` is the scratch row each sub-block
        // writes into.
        var x = s.X;
        var h = s.H.AsSpan(0, d);

        // `MatVec` overwrites `x` entirely, so leftovers from the previous call never leak in; the
        // embeddings are then added on top.
        MatVec(_condW, _condB, cond, x);
        var tok = _tok.AsSpan(token * d, d);
        var st = _step.AsSpan(step * d, d);
        var pp = _pos.AsSpan(pos * d, d);
        for (var i = 0; i < d; i++) x[i] += tok[i] + st[i] + pp[i];

        for (var l = 0; l < _layers.Length; l++)
        {
            var ly = _layers[l];
            // Pre-norm: attention reads the normalised stream while the residual `x` stays
            // unnormalised.
            LayerNorm(x, ly.Norm1W, ly.Norm1B, h, _eps);
            MatVec(ly.InW, ly.InB, h, s.Qkv);   // q at 0, k at d, v at 2d
            var k = s.K[l];
            var v = s.V[l];
            // This position's key and value are stored before scoring, so the position attends to
            // itself as well as to every earlier row.
            s.Qkv.AsSpan(d, d).CopyTo(k.AsSpan(pos * d, d));
            s.Qkv.AsSpan(2 * d, d).CopyTo(v.AsSpan(pos * d, d));

            var o = s.O.AsSpan(0, d);
            // Cleared because `Axpy` only accumulates into it.
            o.Clear();
            for (var hh = 0; hh < _heads; hh++)
            {
                // Head `hh` uses columns `hh*_hd` to `hh*_hd+_hd` of q, and the same columns of
                // every cached key and value row.
                var q = s.Qkv.AsSpan(hh * _hd, _hd);
                var scores = s.Scores.AsSpan(0, pos + 1);
                // Subtracting the maximum keeps every exponent at or below 0, so `Exp` cannot
                // overflow. The maximum's own term is 1, so `sum` is at least 1.
                var max = float.NegativeInfinity;
                for (var j = 0; j <= pos; j++)
                {
                    var sc = Dot(q, k.AsSpan(j * d + hh * _hd, _hd)) * _scale;
                    scores[j] = sc;
                    if (sc > max) max = sc;
                }
                var sum = 0f;
                for (var j = 0; j <= pos; j++)
                {
                    var e = MathF.Exp(scores[j] - max);
                    scores[j] = e;
                    sum += e;
                }
                var inv = 1f / sum;
                var oh = o.Slice(hh * _hd, _hd);
                for (var j = 0; j <= pos; j++) Axpy(scores[j] * inv, v.AsSpan(j * d + hh * _hd, _hd), oh);
            }
            MatVec(ly.OutW, ly.OutB, o, h);   // here: the attention residual branch
            // First residual connection: attention output is added back into `x`.
            Add(h, x);
            // Feed-forward block, also pre-norm: normalise, widen to `Ff`, apply GELU, narrow back
            // to d, then add the second residual.
            LayerNorm(x, ly.Norm2W, ly.Norm2B, h, _eps);
            MatVec(ly.L1W, ly.L1B, h, s.F);
            Gelu(s.F);
            MatVec(ly.L2W, ly.L2B, s.F, h);
            Add(h, x);
        }
        // Advanced only after every layer has written its cache row for `pos`.
        s.Length = pos + 1;
        // Skips the final norm and head projection when only the caches need to advance.
        if (logits.IsEmpty) return;
        LayerNorm(x, _normW, _normB, h, _eps);
        // `logits` must hold at least `NOut` values, or the slice throws.
        MatVec(_headW, _headB, h, logits[.._nOut]);
    }

    /// <summary>
    /// Causal next-token logits for a prefix, one (token, 16th-note) per position. Returns one array of
    /// <see cref="WandModelHeader.NOut"/> logits per position.
    /// </summary>
    public float[][] Forward(IReadOnlyList<int> tokens, IReadOnlyList<int> steps, IReadOnlyList<float[]> conds)
    {
        // Uses a fresh state, so the prefix may be at most `MaxLen` long. `tokens`, `steps` and
        // `conds` must be indexable for every position up to `tokens.Count`.
        var s = NewState();
        var outs = new float[tokens.Count][];
        for (var i = 0; i < tokens.Count; i++)
        {
            outs[i] = new float[_nOut];
            Step(s, tokens[i], steps[i], conds[i], outs[i]);
        }
        return outs;
    }

    // --- Primitives, row vectors of the hidden size -----------------------------------------------------------

    private sealed class Layer
    {
        public required float[] Norm1W, Norm1B, InW, InB, OutW, OutB, Norm2W, Norm2B, L1W, L1B, L2W, L2B;
    }

    // Dot products are the main cost of Step (every Linear is a sequence of them), so they run in
    // vectors where the hardware has that.
    internal static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var n = a.Length;
        var i = 0;
        var sum = 0f;
        // The vector path runs only for at least four vectors' worth. With 8 lanes and n = 100: 12
        // whole vectors pass through the unrolled loop, then 4 leftover floats go through the
        // scalar tail.
        if (Vector.IsHardwareAccelerated && n >= Vector<float>.Count * 4)
        {
            // Four independent accumulators, so the adds do not serialise on one dependency chain.
            var pa = MemoryMarshal.Cast<float, Vector<float>>(a);
            // `b` is cut to `a`'s length so both casts yield the same number of vectors.
            var pb = MemoryMarshal.Cast<float, Vector<float>>(b[..n]);
            var v0 = new Vector<float>();
            var v1 = new Vector<float>();
            var v2 = new Vector<float>();
            var v3 = new Vector<float>();
            var j = 0;
            for (; j + 4 <= pa.Length; j += 4)
            {
                v0 += pa[j] * pb[j];
                v1 += pa[j + 1] * pb[j + 1];
                v2 += pa[j + 2] * pb[j + 2];
                v3 += pa[j + 3] * pb[j + 3];
            }
            // Whole vectors left over when their count is not a multiple of four.
            for (; j < pa.Length; j++) v0 += pa[j] * pb[j];
            sum = Vector.Sum(v0 + v1 + (v2 + v3));
            // First element not covered by whole vectors; the scalar loop below finishes from
            // here.
            i = pa.Length * Vector<float>.Count;
        }
        for (; i < n; i++) sum += a[i] * b[i];
        return sum;
    }

    /// <summary><c>y = w · x + b</c>, w row-major [b.Length, x.Length].</summary>
    private static void MatVec(float[] w, float[] b, ReadOnlySpan<float> x, Span<float> y)
    {
        var n = x.Length;
        for (var o = 0; o < y.Length; o++)
            y[o] = Dot(w.AsSpan(o * n, n), x) + b[o];
    }

    // y[i] += a * x[i]: the attention's value mix.
    private static void Axpy(float a, ReadOnlySpan<float> x, Span<float> y)
    {
        var i = 0;
        if (Vector.IsHardwareAccelerated && x.Length >= Vector<float>.Count)
        {
            var px = MemoryMarshal.Cast<float, Vector<float>>(x);
            // `y` is cut to `x`'s length so both casts give matching vector counts; the scalar
            // loop then covers the remainder.
            var py = MemoryMarshal.Cast<float, Vector<float>>(y[..x.Length]);
            var va = new Vector<float>(a);
            for (var j = 0; j < px.Length; j++) py[j] += va * px[j];
            i = px.Length * Vector<float>.Count;
        }
        for (; i < x.Length; i++) y[i] += a * x[i];
    }

    /// <summary>
    /// Adds `a` into `y` element by element over `y`'s length; `Step` uses it for the residual
    /// connections.
    /// </summary>
    private static void Add(ReadOnlySpan<float> a, Span<float> y)
    {
        for (var i = 0; i < y.Length; i++) y[i] += a[i];
    }

    /// <summary>
    /// Uses the population variance (divides by n) with `eps` inside the root. For x = [1, 3], the
    /// mean is 2, the variance is 1, and the outputs are about ±1 before `w` and `b`.
    /// </summary>
    private static void LayerNorm(ReadOnlySpan<float> x, float[] w, float[] b, Span<float> y, float eps)
    {
        var n = x.Length;
        var mean = 0f;
        for (var i = 0; i < n; i++) mean += x[i];
        mean /= n;
        var var = 0f;
        for (var i = 0; i < n; i++) { var dv = x[i] - mean; var += dv * dv; }
        var inv = 1f / MathF.Sqrt(var / n + eps);
        for (var i = 0; i < n; i++) y[i] = (x[i] - mean) * inv * w[i] + b[i];
    }

    /// <summary>torch's exact (erf) GELU.</summary>
    private static void Gelu(Span<float> x)
    {
        // Computes 0.5·x·(1 + erf(x/√2)); the constant is 1/√2. The math runs in double and is
        // rounded back to float.
        for (var i = 0; i < x.Length; i++) x[i] = (float)(0.5 * x[i] * (1 + Erf(x[i] * 0.7071067811865475244)));
    }

    /// <summary>
    /// `c` approximates the complementary error function of |x|, and odd symmetry gives the sign.
    /// At x = 0, t is 1 and the coefficients nearly cancel the -1.26551223, so `c` ≈ 1 and the
    /// result ≈ 0.
    /// </summary>
    internal static double Erf(double x)
    {
        var ax = Math.Abs(x);
        var t = 1 / (1 + 0.5 * ax);
        var c = t * Math.Exp(-ax * ax - 1.26551223 + t * (1.00002368 + t * (0.37409196 + t * (0.09678418 + t * (-0.18628806
                + t * (0.27886807 + t * (-1.13520398 + t * (1.48851587 + t * (-0.82215223 + t * 0.17087277)))))))));
        return x >= 0 ? 1 - c : c - 1;
    }
}

/// <summary>
/// A decoder runtime's state: one keys/values cache per transformer layer (rows [0, <c>Length</c>), <c>d_model</c>
/// floats each), plus the scratch rows <see cref="WandModel.Step"/> works in (allocated once, reused every step).
/// Not thread safe.
/// </summary>
public sealed class WandState
{
    /// <summary>
    /// Row p of layer l's arrays holds the key or value written when position p was fed.
    /// </summary>
    internal readonly float[][] K, V;                 // per layer, [maxLen * d]
    /// <summary>
    /// Scratch rows overwritten within each `Step`; none carry meaning between calls except through
    /// the caches.
    /// </summary>
    internal readonly float[] X, H, Qkv, O, F, Scores;
    private readonly int _d;

    /// <summary>
    /// `Step` reads this as the next position and advances it; setting it lower makes later steps
    /// overwrite cache rows from that point.
    /// </summary>
    public int Length { get; set; }

    /// <summary>
    /// Sizes every buffer once from the model's dimensions; `Step` never allocates.
    /// </summary>
    internal WandState(int layers, int maxLen, int d, int ff)
    {
        _d = d;
        K = new float[layers][];
        V = new float[layers][];
        for (var l = 0; l < layers; l++) { K[l] = new float[maxLen * d]; V[l] = new float[maxLen * d]; }
        X = new float[d]; H = new float[d]; Qkv = new float[3 * d]; O = new float[d]; F = new float[ff];
        Scores = new float[maxLen];
    }

    /// <summary>The longest prefix this state can hold.</summary>
    public int Capacity => Scores.Length;

    /// <summary>
    /// Copies only the filled cache rows and the length. Scratch rows are skipped because `Step`
    /// rebuilds them, and rows past `Length` are never read before being rewritten. `other` must
    /// come from a model with the same layer count and width.
    /// </summary>
    public void CopyFrom(WandState other)
    {
        for (var l = 0; l < K.Length; l++)
        {
            other.K[l].AsSpan(0, other.Length * _d).CopyTo(K[l]);
            other.V[l].AsSpan(0, other.Length * _d).CopyTo(V[l]);
        }
        Length = other.Length;
    }
}
