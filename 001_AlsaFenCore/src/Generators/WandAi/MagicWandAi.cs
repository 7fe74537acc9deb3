/*
 * Replaces rule-based wand notes with model output wherever a loaded model fits the part. Continue
 * routes each request to the groove or lead model and takes finished parts from a process-wide
 * cache keyed by every input that shapes the result. It generates the remaining parts either at
 * once or on a background task that only fills the cache for a later call. Generate turns the bars
 * before the span into step tokens, conditions each bar, samples candidates through WandGenerator,
 * decodes them and keeps the one nearest the context's density.
 */
using System.Collections.Concurrent;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators.WandAi;

/// <summary>
/// Joins the wand to the learned models (<see cref="WandAiModels"/>): drum parts are continued by the groove
/// model, pitched lines (melody, arpeggio, bass) by the lead model; chords and single-note gates keep the
/// rule-based notes. Each part's bars before the span are its context, and its span is sampled bar by bar at
/// 16 steps a bar.
/// </summary>
public static class MagicWandAi
{
    private const int StepsPerBar = 16;

    private static readonly HashSet<int> Kicks = [35, 36];
    private static readonly HashSet<int> Hats = [42, 44, 46];

    /// <summary>Finished parts by request, so asking again (or collecting background work) costs nothing.</summary>
    private static readonly ConcurrentDictionary<string, Part> Cache = new(StringComparer.Ordinal);

    private sealed record Part(IReadOnlyList<GeneratedNote>? Notes, string? Engine, string? Why);

    /// <summary>Drops every cached part (the models changed).</summary>
    public static void ClearCache() => Cache.Clear();

    /// <summary>
    /// The AI proposal for each request, aligned with <paramref name="requests"/>; a null slot keeps the rule-based
    /// notes. Without <see cref="WandAiOptions.Wait"/> the parts not yet generated are made in the background
    /// (<see cref="WandAiOutcome.Pending"/>) and used by the next pass.
    /// </summary>
    public static WandAiOutcome Continue(IReadOnlyList<WandRequest> requests, IReadOnlyList<MotifAnalysis> analyses,
        IReadOnlyList<WandCompanion> companions, WandAiOptions options)
    {
        var groove = WandAiModels.Groove;
        var lead = WandAiModels.Lead;
        if (groove is null && lead is null)
            return WandAiOutcome.None(requests.Count, "No AI model is loaded; the algorithm was used.");

        var notes = new IReadOnlyList<GeneratedNote>[requests.Count];
        var engines = new string[requests.Count];
        var missing = new List<(int Index, string Key, WandModel Model)>();
        var reasons = new List<string>();
        for (var i = 0; i < requests.Count; i++)
        {
            // Analyses are matched by index. A request with no analysis, or one that is neither
            // drums nor a pitched line (a chord, for instance), is skipped and keeps its rules.
            var analysis = i < analyses.Count ? analyses[i] : null;
            if (analysis is null) continue;
            var drums = requests[i].Drums || analysis.Kind == MotifKind.Drums;
            var model = drums ? groove
                : analysis.Kind is MotifKind.Melody or MotifKind.Arpeggio or MotifKind.Bass ? lead : null;
            if (model is null) continue;
            var key = Key(requests[i], analysis, model, options);
            // A cached part is used even when it has no notes. A proposal rejected once therefore
            // stays rejected, and its reason is reported again, until the key changes or the cache
            // is cleared.
            if (Cache.TryGetValue(key, out var part)) Use(i, part);
            else missing.Add((i, key, model));
        }

        Task? pending = null;
        if (missing.Count > 0)
        {
            // Work only writes to the cache; Use fills the slots. In the background case this call
            // therefore returns with those slots still null.
            void Work()
            {
                foreach (var (index, key, model) in missing)
                    Cache[key] = Generate(requests[index], analyses[index], model, options);
            }

            if (options.Wait)
            {
                Work();
                foreach (var (index, key, _) in missing) Use(index, Cache[key]);
            }
            else
            {
                pending = Task.Run(Work);
                reasons.Add("The AI is still working; use the wand again to hear its parts.");
            }
        }

        var made = engines.Count(e => e is not null);
        // Only slots given an engine are counted, so parts that fell back to the rules are left
        // out; two parts written plus one pending gives "AI wrote 2 parts." followed by the
        // still-working reason.
        var note = string.Join(" ", new[] { made > 0 ? $"AI wrote {made} part{(made == 1 ? "" : "s")}." : null }
            .Concat(reasons.Distinct()).OfType<string>());
        return new WandAiOutcome(notes, engines, note.Length > 0 ? note : null, pending);

        void Use(int index, Part part)
        {
            notes[index] = part.Notes!;
            engines[index] = part.Engine!;
            if (part.Why is not null) reasons.Add(part.Why);
        }
    }

    /// <summary>
    /// The context notes are part of the key. Editing the bars before the span, or any field listed
    /// here, gives a fresh generation instead of the cached one.
    /// </summary>
    private static string Key(WandRequest r, MotifAnalysis a, WandModel model, WandAiOptions o) =>
        string.Join('|', model.Path, model.Header.ModelVersion, a.Kind, r.From, r.To, r.Offset, r.Seed, r.Root, r.Scale,
            r.BeatsPerBar, o.Mode, o.Candidates, o.QuantizeToKey,
            string.Join(',', MagicWand.Context(r).Select(n => $"{n.Pitch}@{n.Start}:{n.Duration}:{n.Velocity}")));

    private static Part Generate(WandRequest r, MotifAnalysis a, WandModel model, WandAiOptions options)
    {
        var groove = model.Header.Kind == "groove";
        var bar = Math.Max(1, r.BeatsPerBar);
        var step = bar / StepsPerBar;
        var context = MagicWand.Context(r);
        // The span is rounded up to whole bars, and the epsilon stops an exact multiple from
        // rounding up. From 8 and To 17 with 4-beat bars gives 3 bars; To 16 gives 2.
        var bars = (int)Math.Ceiling((r.To - r.From) / bar - 1e-9);
        if (bars <= 0 || context.Count == 0) return new Part(null, null, null);

        // The context bars are the whole bars before From, oldest first.
        var contextBars = Math.Min((int)Math.Floor((r.From - context[0].Start) / bar + 1e-9) + 1, Math.Max(1, model.Header.Window - 1));
        var energy = Math.Clamp(context.Average(n => n.Velocity) / 127.0, 0, 1);
        var reference = LeadVocab.Reference(r.Root, context.Select(n => n.Pitch));
        var pads = groove ? DrumPitches(context) : default;
        // The flags are kick, an always-false second flag, other percussion, and hats; each is
        // true when such a pitch occurs anywhere in the context.
        var parts = groove
            ? new[] { context.Any(n => Kicks.Contains(n.Pitch)), false, context.Any(n => !Kicks.Contains(n.Pitch) && !Hats.Contains(n.Pitch)), context.Any(n => Hats.Contains(n.Pitch)) }
            : null;
        var mode = r.Scale switch
        {
            MusicalScaleKind.Major => "major",
            MusicalScaleKind.Minor => "minor",
            MusicalScaleKind.Dorian => "dorian",
            MusicalScaleKind.Phrygian => "phrygian",
            MusicalScaleKind.HarmonicMinor => "harmonic minor",
            _ => null,
        };

        float[] Cond(double start, int barsToEnd)
        {
            var (section, next) = Section(r, start);
            // The bar number is counted from the Offset-shifted position; with 4-beat bars, start
            // 20 and Offset 4 give bar 6.
            var inPhrase = (int)Math.Floor((start + r.Offset) / bar + 1e-9);
            var fill = barsToEnd == 0 && bars > 1;
            return groove
                ? GrooveVocab.Cond(section, next, barsToEnd, inPhrase, energy, parts!, fill)
                : LeadVocab.Cond(section, barsToEnd, inPhrase, energy, mode, null, fill, a.Kind != MotifKind.Bass);
        }

        var ctxTokens = new List<int[]>();
        var ctxConds = new List<float[]>();
        // contextBars counts whole bars from the first context note up to From, capped at the
        // model window minus one. A first note at beat 4, From 16 and 4-beat bars give 4. Context
        // bars are added oldest first, and each is conditioned as if four bars were left.
        for (var b = contextBars; b >= 1; b--)
        {
            var start = r.From - b * bar;
            ctxTokens.Add(groove ? GrooveBar(context, start, step) : LeadBar(context, start, step, reference));
            ctxConds.Add(Cond(start, 4));
        }

        // Only lead parts with QuantizeToKey ban tokens: the same out-of-scale set at all 16 steps
        // of every generated bar.
        var banned = !groove && options.QuantizeToKey ? LeadVocab.OutOfScale(MusicalScale.Degrees(r.Scale)) : null;
        var specs = Enumerable.Range(0, bars).Select(b =>
        {
            // barsToEnd counts down to 0 on the last bar, so 3 bars get 2, 1, 0.
            var spec = new WandBarSpec { Cond = Cond(r.From + b * bar, bars - 1 - b) };
            if (banned is not null)
                for (var s = 0; s < StepsPerBar; s++) spec.Banned[s] = banned;
            return spec;
        }).ToList();

        var samples = WandGenerator.Generate(model, ctxTokens, ctxConds, specs, Math.Max(1, options.Candidates),
            new WandSampling(Seed: r.Seed));
        var velocity = (int)Math.Clamp(Math.Round(a.MeanVelocity), 1, 127);
        // Decoding covers whole bars, so notes starting at or past To are dropped; with To 17,
        // only the first beat of the third bar survives.
        var candidates = samples.Select(sample => groove
            ? DecodeGroove(sample, r.From, step, pads, velocity)
            : DecodeLead(sample, r.From, step, reference, velocity)).Select(c => c.Where(n => n.Start < r.To - 1e-9).ToList()).ToList();

        // The candidate closest to the context's note density is kept.
        var density = context.Count / (double)contextBars;
        // With 12 context notes over 4 bars (3 a bar), 2-bar candidates of 5 and 8 notes give 2.5
        // and 4 a bar, so the first one wins. On a tie, the earlier sample wins.
        var best = candidates.OrderBy(c => Math.Abs(c.Count / (double)bars - density)).First();
        // In Auto with a density of 3, a best candidate that is empty or has more than 7 notes a
        // bar is replaced by a part that carries only a reason.
        var engine = groove ? "Groove AI" : "Lead AI";
        // Auto caps the extremes: a part that went silent or more than doubles the density keeps the rules.
        if (options.Mode == WandAiMode.Auto && (best.Count == 0 || best.Count / (double)bars > 2 * density + 1))
            return new Part(null, null, $"The {engine} proposal was out of character for one part; the algorithm was kept there.");
        return new Part(best, engine, null);
    }

    /// <summary>The section at a position from the markers, and the one after it (intro, drop, …; groove otherwise).</summary>
    private static (string Section, string? Next) Section(WandRequest r, double start)
    {
        // Markers are compared with the Offset-shifted position, and a small tolerance lets a
        // marker exactly at the start count.
        var at = start + r.Offset;
        var markers = r.Markers.OrderBy(m => m.Start).ToList();
        var index = markers.FindLastIndex(m => m.Start <= at + 1e-9);
        string Name(ArrangementMarker m) =>
            GrooveVocab.Sections.FirstOrDefault(s => m.Name.Contains(s, StringComparison.OrdinalIgnoreCase)) ?? "groove";
        // Before the first marker, the section is groove and the next is the first marker. After
        // the last marker, next is null. A marker name that matches no known section reads as
        // groove.
        return (index >= 0 ? Name(markers[index]) : "groove", index + 1 < markers.Count ? Name(markers[index + 1]) : null);
    }

    private static (int Kick, int Perc, int Hats) DrumPitches(List<NoteModel> context)
    {
        // Takes the most frequent context pitch of each class, or else 36, 38 or 42; among equal
        // counts, the pitch seen first wins.
        int Common(Func<int, bool> of, int fallback) =>
            context.Where(n => of(n.Pitch)).GroupBy(n => n.Pitch).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault(fallback);
        return (Common(Kicks.Contains, 36), Common(p => !Kicks.Contains(p) && !Hats.Contains(p), 38), Common(Hats.Contains, 42));
    }

    /// <summary>
    /// A note belongs to a grid point when it starts within half a step on either side. For step
    /// 0.25 at beat 1, that is from 0.875 up to, but not including, 1.125.
    /// </summary>
    private static IEnumerable<NoteModel> At(List<NoteModel> notes, double start, double step) =>
        notes.Where(n => n.Start >= start - step / 2 && n.Start < start + step / 2);

    private static int[] GrooveBar(List<NoteModel> notes, double start, double step) =>
        [.. Enumerable.Range(0, StepsPerBar).Select(s =>
        {
            var hits = At(notes, start + s * step, step).Select(n => n.Pitch).ToList();
            return GrooveVocab.Encode(hits.Any(Kicks.Contains), false,
                hits.Any(p => !Kicks.Contains(p) && !Hats.Contains(p)), hits.Any(Hats.Contains), 0);
        })];

    private static int[] LeadBar(List<NoteModel> notes, double start, double step, int reference) =>
        [.. Enumerable.Range(0, StepsPerBar).Select(s =>
        {
            var t = start + s * step;
            var onset = At(notes, t, step).OrderByDescending(n => n.Pitch).FirstOrDefault();
            if (onset is not null) return LeadVocab.NoteToken(onset.Pitch, reference);
            // With no onset, a note that began before this step's window and still sounds past the
            // step point gives a tie; otherwise the step is a rest. When several onsets share a
            // step, the highest pitch is used.
            return notes.Any(n => n.Start < t - step / 2 && n.Start + n.Duration > t + 1e-9) ? LeadVocab.Tie : LeadVocab.Rest;
        })];

    private static List<GeneratedNote> DecodeGroove(int[][] bars, double from, double step, (int Kick, int Perc, int Hats) pads, int velocity)
    {
        var notes = new List<GeneratedNote>();
        for (var b = 0; b < bars.Length; b++)
            for (var s = 0; s < bars[b].Length; s++)
            {
                if (bars[b][s] >= GrooveVocab.NStep) continue;
                var hits = GrooveVocab.Hits(bars[b][s]);
                var start = from + (b * StepsPerBar + s) * step;
                if (hits.Kick) notes.Add(new GeneratedNote(start, step, pads.Kick, velocity));
                if (hits.Perc) notes.Add(new GeneratedNote(start, step, pads.Perc, velocity));
                // Each hit lasts one step. Hats play at four fifths of the velocity and never
                // below 1, so 100 becomes 80.
                if (hits.Hats) notes.Add(new GeneratedNote(start, step, pads.Hats, Math.Max(1, velocity * 4 / 5)));
            }

        return notes;
    }

    private static List<GeneratedNote> DecodeLead(int[][] bars, double from, double step, int reference, int velocity)
    {
        var notes = new List<GeneratedNote>();
        int? carried = null;
        for (var b = 0; b < bars.Length; b++)
        {
            var steps = LeadVocab.DecodeBar(bars[b], reference, carried);
            for (var s = 0; s < steps.Length; s++)
            {
                var (kind, pitch) = steps[s];
                var start = from + (b * StepsPerBar + s) * step;
                // Kind 1 with a pitch starts a one-step note, its pitch clamped to 0–127. Kind 2
                // stretches the last note to the end of this step, so a note at beat 0 tied on the
                // next 0.25 step lasts 0.5.
                if (kind == 1 && pitch is { } p)
                    notes.Add(new GeneratedNote(start, step, Math.Clamp(p, 0, 127), velocity));
                else if (kind == 2 && notes.Count > 0)
                    notes[^1] = notes[^1] with { Duration = start + step - notes[^1].Start };
            }

            // A bar that ends on a non-zero kind hands its last pitch to the next bar's decoding;
            // otherwise nothing is carried.
            carried = steps.Length > 0 && steps[^1].Kind != 0 ? steps[^1].Pitch : null;
        }

        return notes;
    }
}
