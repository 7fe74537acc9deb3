using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlsaFen.Core.Generators.WandAi;

/// <summary>What the sampling does.</summary>
public sealed record WandSampling(double Temperature = 0.9, double TopP = 0.95, int Seed = 0);

/// <summary>What is fixed or ruled out for one bar.</summary>
public sealed class WandBarSpec
{
    /// <summary>The conditioning vector, one 0-1 value per feature as the vocabulary gives them.</summary>
    public required float[] Cond { get; init; }

    /// <summary>Per step, the tokens this bar may not use, or null.</summary>
    public bool[][] Banned { get; init; } = new bool[16][];

    /// <summary>Per step, a token this bar must use, or null.</summary>
    public int?[] Forced { get; init; } = new int?[16];
}

/// <summary>
/// The generation itself, separate from the class that joins it to the interface so the tests can reach it
/// without one.
/// </summary>
public static class WandGenerator
{
    private const int Attempts = 3;

    /// <summary>
    /// The fewest hits of each part a drum bar must have where the conditioning says the part plays;
    /// a bar with fewer is sampled again.
    /// </summary>
    private static readonly int[] MinHits = [1, 2, 0, 0]; // kick, bass, perc, hats

    public static int[][][] Generate(
        WandModel model, IReadOnlyList<int[]> contextBars, IReadOnlyList<float[]> contextConds,
        IReadOnlyList<WandBarSpec> bars, int samples, WandSampling sampling,
        CancellationToken cancel = default)
    {
        var h = model.Header;
        var groove = h.Kind == "groove";
        // At most Window - 1 context bars are kept, leaving room in the window for the bar being
        // sampled.
        var ctxLen = Math.Min(contextBars.Count, h.Window - 1);
        var ctxTokens = contextBars.Skip(contextBars.Count - ctxLen).ToList();
        var ctxConds = contextConds.Skip(contextConds.Count - ctxLen).ToList();

        var prefix = model.NewState();
        // The context is run once into a shared prefix and each sample copies it, so the context
        // is not recomputed per sample.
        Prefill(model, prefix, ctxTokens, ctxConds);

        var biases = bars.Select(b => Bias(b, h.NOut, groove)).ToArray();
        var result = new int[samples][][];
        Parallel.For(0, samples, new ParallelOptions
        {
            CancellationToken = cancel,
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
        }, i =>
        {
            var state = model.NewState();
            state.CopyFrom(prefix);
            // The seed depends on both the run seed and the sample index, so each sample differs
            // yet a given seed repeats exactly.
            var random = new Random(sampling.Seed * 7919 + i * 104729 + 13);
            var scratch = new Scratch(h.NOut);
            var tokens = new List<int[]>(ctxTokens);
            var conds = new List<float[]>(ctxConds);
            var bars2 = new int[bars.Count][];
            for (var b = 0; b < bars.Count; b++)
            {
                cancel.ThrowIfCancellationRequested();
                var spec = bars[b];
                // A bar needs Steps + 1 positions (the bar token plus its steps); when they would
                // not fit, the state is rebuilt from the last Window/2 bars, at least one.
                if (state.Length + h.Steps + 1 > state.Capacity)
                {
                    // Once the state is full, it restarts from its own last bars.
                    var keep = Math.Max(1, h.Window / 2);
                    state.Length = 0;
                    Prefill(model, state, [.. tokens.Skip(tokens.Count - keep)], [.. conds.Skip(conds.Count - keep)]);
                }

                var start = state.Length;
                var bar = SampleBar(model, state, spec, biases[b], null, sampling, random, scratch);
                if (groove)
                {
                    // A bar that misses a part the conditioning asks for is sampled again with that part
                    // boosted; the retry is kept only where it misses fewer parts.
                    var flags = GrooveVocab.PartsOf(spec.Cond);
                    for (var pass = 1; pass < Attempts; pass++)
                    {
                        var missing = Missing(bar, flags);
                        var count = missing.Count(x => x);
                        if (count == 0)
                        {
                            break;
                        }

                        // The retry rewinds to the start of this bar so it replaces the first try
                        // in the state rather than following it.
                        state.Length = start;
                        var boost = SampleBar(model, state, spec, biases[b], missing, sampling, random, scratch);
                        if (Missing(boost, flags).Count(x => x) < count)
                        {
                            bar = boost;
                        }
                        else
                        {
                            // If the retry is no better, the state holds the retry's tokens, so it
                            // is rewound and the kept bar is fed back in to match.
                            state.Length = start;
                            Feed(model, state, spec, bar);
                        }
                    }
                }

                bars2[b] = bar;
                tokens.Add(bar);
                conds.Add(spec.Cond);
            }

            result[i] = bars2;
        });
        return result;
    }

    private static void Prefill(WandModel model, WandState state, IReadOnlyList<int[]> bars, IReadOnlyList<float[]> conds)
    {
        var h = model.Header;
        for (var b = 0; b < bars.Count; b++)
        {
            // Each bar starts with the bar token at position 0; its steps follow at positions 1 to
            // Steps, and no logits are needed while prefilling.
            model.Step(state, h.Bar, 0, conds[b], default);
            for (var s = 0; s < h.Steps; s++)
            {
                model.Step(state, bars[b][s], s + 1, conds[b], default);
            }
        }
    }

    private static void Feed(WandModel model, WandState state, WandBarSpec spec, int[] bar)
    {
        model.Step(state, model.Header.Bar, 0, spec.Cond, default);
        for (var s = 0; s < bar.Length; s++)
        {
            model.Step(state, bar[s], s + 1, spec.Cond, default);
        }
    }

    /// <summary>
    /// The per-step bias of one bar: tokens that are banned, or that play a part the conditioning leaves
    /// out, get -inf. The parts are ignored where they would leave nothing, and the bans too where even
    /// they leave nothing.
    /// </summary>
    private static float[][] Bias(WandBarSpec spec, int n, bool groove)
    {
        var flags = groove ? GrooveVocab.PartsOf(spec.Cond) : null;
        var bias = new float[16][];
        for (var s = 0; s < 16; s++)
        {
            var banned = spec.Banned.Length > s ? spec.Banned[s] : null;
            var b = new float[n];
            // Part filtering is dropped for a step if it would rule out every token, and the bans
            // are dropped too if they alone rule out every token, so a step always has a choice.
            var withFlags = Enumerable.Range(0, n).Any(t => Allowed(t, banned, flags));
            var anyAllowed = withFlags || Enumerable.Range(0, n).Any(t => Allowed(t, banned, null));
            for (var t = 0; t < n; t++)
            {
                if (anyAllowed && !Allowed(t, banned, withFlags ? flags : null))
                {
                    b[t] = float.NegativeInfinity;
                }
            }

            bias[s] = b;
        }

        return bias;
    }

    private static bool Allowed(int token, bool[]? banned, bool[]? flags) =>
        (banned is null || !banned[token]) && (flags is null || !Absent(token, flags));

    private static bool Absent(int token, bool[] flags)
    {
        var hits = GrooveVocab.Hits(token);
        return hits.Kick && !flags[0]
            || hits.Bass && !flags[1]
            || hits.Perc && !flags[2]
            || hits.Hats && !flags[3];
    }

    private static bool[] Missing(int[] bar, bool[] flags)
    {
        var hits = new int[4];
        foreach (var token in bar)
        {
            var h = GrooveVocab.Hits(token);
            if (h.Kick) hits[0]++;
            if (h.Bass) hits[1]++;
            if (h.Perc) hits[2]++;
            if (h.Hats) hits[3]++;
        }

        // A part counts as missing only when the conditioning asks for it; with MinHits of 1 and
        // 2, a bar needs one kick and two bass hits, while perc and hats never count as missing.
        return [.. Enumerable.Range(0, 4).Select(i => flags[i] && hits[i] < MinHits[i])];
    }

    /// <summary>
    /// One bar, step by step, returning its tokens. The logits are computed in one buffer, so the loop is
    /// allocation free.
    /// </summary>
    private static int[] SampleBar(
        WandModel model, WandState state, WandBarSpec spec, float[][] bias, bool[]? boost, WandSampling sampling,
        Random random, Scratch scratch)
    {
        var h = model.Header;
        var tokens = new int[h.Steps];
        var logits = scratch.Logits;
        model.Step(state, h.Bar, 0, spec.Cond, logits);
        for (var s = 0; s < h.Steps; s++)
        {
            int chosen;
            // A forced token is used as is, skipping bias, bans and boost.
            if (spec.Forced.Length > s && spec.Forced[s] is { } forced)
            {
                chosen = forced;
            }
            else
            {
                var b = bias[s];
                for (var t = 0; t < logits.Length; t++)
                {
                    var value = b[t];
                    // Tokens already at -inf stay ruled out; the boost never revives a banned
                    // token.
                    if (boost is not null && !float.IsNegativeInfinity(value))
                    {
                        // A missing part is boosted on top of the bias rather than forced; where it
                        // goes is left to the model.
                        var hits = GrooveVocab.Hits(t);
                        for (var part = 0; part < 4; part++)
                        {
                            if (boost[part] && hits.Has((GroovePart)part))
                            {
                                value += Boost;
                            }
                        }
                    }

                    logits[t] += value;
                }

                chosen = Sample(logits, sampling, random, scratch);
            }

            tokens[s] = chosen;
            // Logits are not requested after the last step because the next bar starts by stepping
            // its own bar token.
            model.Step(state, chosen, s + 1, spec.Cond, s + 1 < h.Steps ? logits : default);
        }

        return tokens;
    }

    /// <summary>
    /// What is added to the logits of tokens that play a part the bar is missing. This is added, not forced.
    /// </summary>
    private const float Boost = 2.5f;

    /// <summary>
    /// Temperature and top P, and the most likely token at temperature 0. The same Random gives the
    /// same choice.
    /// </summary>
    internal static int Sample(float[] logits, WandSampling sampling, Random random, Scratch? scratch = null)
    {
        var n = logits.Length;
        int Best()
        {
            var best = 0;
            for (var t = 1; t < n; t++)
            {
                if (logits[t] > logits[best])
                {
                    best = t;
                }
            }

            return best;
        }

        // Temperature 0 or below, or every token at -inf, gives the most likely token (index 0
        // when all are -inf) instead of dividing by zero.
        if (sampling.Temperature <= 0 || float.IsNegativeInfinity(logits[Best()]))
        {
            return Best();
        }

        var probs = scratch?.Probs ?? new float[n];
        var order = scratch?.Order ?? new int[n];
        var max = logits[Best()];
        var inv = 1 / sampling.Temperature;
        double sum = 0;
        for (var t = 0; t < n; t++)
        {
            // Subtracting the maximum keeps Exp from overflowing; for example logits 3 and 1 at
            // temperature 0.5 give 1 and e^-4, about 0.018.
            var e = float.IsNegativeInfinity(logits[t]) ? 0 : Math.Exp((logits[t] - max) * inv);
            probs[t] = (float)e;
            sum += e;
        }

        for (var t = 0; t < n; t++)
        {
            probs[t] = (float)(probs[t] / sum);
            order[t] = t;
        }

        double kept = 1;
        if (sampling.TopP < 1)
        {
            // Ties in probability are ordered by token index so the same Random always picks the
            // same token.
            Array.Sort(order, (a, b) => probs[b].CompareTo(probs[a]) is var c && c != 0 ? c : a.CompareTo(b));
            var cumulative = 0d;
            kept = 0;
            for (var i = 0; i < n; i++)
            {
                var p = probs[order[i]];
                // The token that carries the total past TopP is still kept; with probabilities
                // 0.6, 0.3, 0.1 and TopP 0.8, the first two stay and kept is 0.9.
                if (cumulative < sampling.TopP)
                {
                    kept += p;
                }
                else
                {
                    probs[order[i]] = 0;
                }

                cumulative += p;
            }
        }

        // The draw is scaled to the kept mass so the zeroed tokens need no renormalising.
        var draw = random.NextDouble() * kept;
        for (var i = 0; i < n; i++)
        {
            draw -= probs[i];
            if (draw < 0 && probs[i] > 0)
            {
                return i;
            }
        }

        // Reached only if rounding leaves the draw at or above zero after every token.
        return Best();
    }

    internal sealed class Scratch
    {
        public readonly float[] Logits;
        public readonly float[] Probs;
        public readonly int[] Order;

        public Scratch(int n)
        {
            Logits = new float[n];
            Probs = new float[n];
            Order = new int[n];
        }
    }
}
