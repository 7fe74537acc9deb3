using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>
/// Deterministic music-theoretical continuation (<c>spec/spellcasting/
/// theory.md</c>): strategy selection (repeat/cycle/chain → register-aware
/// transposition (derivation.md §8) → chord-tone mapping with the non-chord
/// tone preserved (§3), chordless bass inference (§5), accompaniment held
/// line (§4) → unit-level variation (§6) → resolution and cadence (§7) →
/// timing humanization (§9)). Deterministic, no model files, no temporal
/// state — the generation/history.md reference producer. Separated from
/// transport/registry per contracts/boundaries.md §5.
/// </summary>
public sealed class RuleContinuation : IContinuationModel
{
    public string Name => "Rules";

    /// <summary>derivation.md §10.1: base candidates per stroke.</summary>
    public const int Candidates = 4;
    /// <summary>derivation.md §10.1: seed stride between candidate states.</summary>
    private const int CandidateStride = 100003;

    /// <summary>
    /// derivation.md §10.1 — candidate selection. Every candidate derives
    /// from the <i>untapped</i> context through its own dice states, the
    /// pervasive axis-scaled probabilities each fire independently per
    /// candidate, and none consumes a new draw — so the candidate count and
    /// macro effects per stroke are INVARIANT by construction (§10.6). The
    /// selected candidate is the one closest in style to its context
    /// (Welford profiles, <c>profile.md</c> §1) net of penalty and repetition
    /// (§10.2); the seed owns exactly which candidate (§10.4).
    /// </summary>
    public IReadOnlyList<GeneratedNote> Continue(WandRequest r, MotifAnalysis a)
    {
        var context = MagicWand.Context(r);
        if (context.Count == 0) return Array.Empty<GeneratedNote>();
        // A non-positive strength skips the multi-candidate search and returns one candidate at
        // the request's own seed. Ranking and rotation never apply, so the strength-0 identity
        // path stays a single deterministic realization.
        if (r.Strength <= 0.0) return Candidate(r, a, context);   // exactly identity, _shared §4

        int seed = Math.Max(1, r.Seed);
        // Seeds are clamped to at least 1 first, so seed 0 and negative seeds behave like seed 1
        // (rung 0, rotation 0).
        int rungIndex = (seed - 1) / Candidates;                       // INVARIANT part
        int rotation = (seed - 1) % Candidates;                        // the ONLY variation state
        double bar = Math.Max(1, r.BeatsPerBar);
        var target = WandRanking.Profile(
            context.Select(n => (n.Start, n.Pitch, n.Velocity)),
            Math.Max(context[0].Start, r.From - 8.0 * bar),
            r.From, r.BeatsPerBar, a.Kind == MotifKind.Drums);

        var scored = new List<(IReadOnlyList<GeneratedNote> Notes, double Score, int Slot)>();
        for (int slot = 0; slot < Candidates; slot++)
        {
            // Slot seeds are 1 + rung·4 + slot·100003. For seed 6: rung 1, rotation 1, slot seeds
            // 5, 100008, 200011 and 300014. Seeds 5 to 8 share one rung and so build the same four
            // candidates; only the rotation decides which ranked one is returned.
            var notes = Candidate(r with { Seed = 1 + rungIndex * Candidates + slot * CandidateStride },
                a, context);
            var profile = WandRanking.Profile(
                notes.Select(n => (n.Start, n.Pitch, n.Velocity)),
                r.From, r.To, r.BeatsPerBar, a.Kind == MotifKind.Drums);
            scored.Add((notes, WandRanking.Score(target, profile,
                WandRanking.HarmonyPenalty(notes, r, a),
                WandRanking.Novelty(notes, context, r.From, r.To, r.BeatsPerBar),
                r.Strength), slot));
        }
        // Highest score comes first, and equal scores fall back to slot order, so the ranking
        // never depends on the sort's stability.
        scored.Sort((x, y) => y.Score != x.Score
            ? y.Score.CompareTo(x.Score) : x.Slot.CompareTo(y.Slot));

        // derivation.md §10.2 — repetition handling over DISTINCT surviving
        // notes: equal notes collapse and the harder stroke stands.
        var selected = new List<IReadOnlyList<GeneratedNote>>();
        // Candidates equal note for note are kept once, at their best-ranked position. Identical
        // candidates therefore never occupy two rotation places.
        foreach (var (notes, _, _) in scored)
            if (!selected.Any(d => d.Count == notes.Count
                && d.Zip(notes).All(p => p.First == p.Second)))
                selected.Add(notes);
        // After duplicates collapse there may be fewer survivors than rotations; the rotation
        // clamps to the last survivor. The first candidate is always added, so the list is never
        // empty here.
        return selected[Math.Min(rotation, selected.Count - 1)];    // §10.5/§10.1
    }

    /// <summary>One candidate realization — the historical rule body of the
    /// stroke. All main-state draws (§10.3) come from the candidate seed;
    /// every pervasive probability is axis-scaled independently per candidate
    /// (derivation.md §10.1) and consumes NO draw.</summary>
    internal IReadOnlyList<GeneratedNote> Candidate(
        WandRequest r, MotifAnalysis a, List<NoteModel> context)
    {
        // The dice seed is an affine function of the candidate seed. Every draw below comes from
        // this one stream, so reordering any dice call changes all later results for the same
        // seed.
        var dice = new Dice(r.Seed * 7919 + 17);
        double strength = Math.Clamp(r.Strength, 0.0, 1.0);
        var key = new ScaleKey(a.Root, a.Scale);
        // Notes at or after the stroke end are the right-hand neighbours. They drive LeadIn, the
        // chain's right cell, and whether Cadence runs at all.
        var after = r.Notes.Where(n => n.Start >= r.To - 1e-6)
            .OrderBy(n => n.Start).ThenBy(n => n.Pitch).ToList();

        List<Draft> drafts = a.Strategy switch
        {
            WandStrategy.Markov => Markov(r, a, context, key, dice, strength),
            WandStrategy.ArpCycle => ArpCycle(r, a, context),
            WandStrategy.Chain => Chain(r, a, context, after, dice, strength),
            _ => CopyPeriods(r, a, context),
        };

        // Markov lines already snap to chords and resolve on their own, so chord following and
        // unit variation apply only to the copy-based strategies.
        if (a.Strategy != WandStrategy.Markov)
        {
            // Gate and drum material is unpitched in this sense and is never transposed to chords.
            if (a.Kind is not MotifKind.Gate and not MotifKind.Drums)
                FollowChords(r, a, context, drafts, key);
            Vary(r, a, drafts, key, dice, strength, chained: a.Strategy == WandStrategy.Chain);
        }
        LeadIn(r, a, drafts, after, key);
        // The cadence applies only when nothing follows the stroke. Otherwise LeadIn has already
        // aimed the last note at the next existing note.
        if (after.Count == 0) Cadence(r, a, drafts, key);
        Humanize(r, a, drafts, dice, strength);
        return Finish(r, a, drafts);
    }

    /// <summary>
    /// 3c parity (cadence.md §3.3): a motif INSIDE an existing phrase gets
    /// its final strong beat pulled to a stable degree, once per stroke —
    /// never displaced, a stable chord tone is kept verbatim.
    /// </summary>
    private static void Cadence(
        WandRequest r, MotifAnalysis a, List<Draft> drafts, ScaleKey key)
    {
        if (a.Kind is not MotifKind.Melody and not MotifKind.Chords) return;
        // Ties on start take the highest pitch, so in a chord the top voice is resolved.
        var last = drafts.Where(d => d.Start < r.To - 1e-6)
            .OrderByDescending(d => d.Start).ThenByDescending(d => d.Pitch).FirstOrDefault();
        if (last is null) return;
        last.Pitch = StablePitch(last.Pitch, last.Start, key, r);
    }

    /// <summary>
    /// Chain continuation (chaining.md §4) — evidence-seeded template
    /// Markov + fill: harmony.md §11.2 fills one unit at a time from a
    /// second-order template chain (zero transitions fall back to the
    /// honest cycle reading, never preferring a nonexistent pattern). The
    /// deferred right-neighbour draft is a statistical mode over the
    /// existing notes between the grid-truncated free cell and its end
    /// (chaining.md §4.2), weight-added to the chosen template. The
    /// final unit of a two-stroke plan forces the strongest completion
    /// template per the plan (chaining.md §4.4). Degenerate periods
    /// (fewer than two templates, non-positive unit) produce no units.
    /// </summary>
    private static List<Draft> Chain(
        WandRequest r, MotifAnalysis a, List<NoteModel> context,
        List<NoteModel> after, Dice dice, double strength)
    {
        var sequence = a.UnitTemplates.ToList();
        int n = sequence.Count, m = a.TemplateSources.Count;
        var drafts = new List<Draft>();
        double unit = a.Unit;
        if (n == 0 || m == 0 || unit <= 0) return drafts;

        // Minimal period (§11.2, the one defined minimal-period
        // normalization) for chain fitting.
        int p = n;
        // This finds the smallest shift q that reproduces the whole template sequence;
        // [A,B,A,B,A,B] gives p = 2. With no shorter period, p stays n.
        for (int q = 1; q <= n / 2; q++)
            if (Enumerable.Range(q, n - q).All(i => sequence[i] == sequence[i - q])) { p = q; break; }

        // Second-order chain from the normalized units of the material.
        var chain = new Dictionary<int, Dictionary<int, int>>();
        for (int i = 1; i < n; i++)
        {
            if (!chain.TryGetValue(sequence[i - 1], out var next))
                chain[sequence[i - 1]] = next = new Dictionary<int, int>();
            next[sequence[i]] = next.GetValueOrDefault(sequence[i]) + 1;
        }
        // Cold-start `cycle` transitions per material phase.
        var coldByPhase = sequence.Select((t, i) => (Phase: i % 4, Template: t))
            .GroupBy(x => x.Phase).ToDictionary(g => g.Key, g => g.Select(x => x.Template).ToList());

        // Statistical mode of the existing notes in the right cell.
        double rightUnitStart = Math.Floor((r.To - a.Origin) / unit + 1e-6) * unit + a.Origin;
        int rightTemplate = -1;
        if (after.Count > 0 && after[0].Start < rightUnitStart + unit - 1e-6)
        {
            var rightCell = after.Where(
                x => x.Start >= rightUnitStart - 1e-6 && x.Start < rightUnitStart + unit - 1e-6).ToList();
            if (rightCell.Count > 0
                && rightCell.Max(x => x.Start) - rightCell.Min(x => x.Start) >= unit * 0.5 - 1e-6)
                rightTemplate = MotifAnalyzer.ClosestTemplate(context, rightCell, a, rightUnitStart);
        }

        int firstUnit = (int)Math.Floor((r.From - a.Origin) / unit + 1e-6);
        // The stroke covers units from floor(From) to ceil(To) − 1. With unit 4 and To 10, the
        // last unit is 2; with To 8 it is 1, because the epsilon keeps an exact boundary out.
        int lastUnit = (int)Math.Ceiling((r.To - a.Origin) / unit - 1e-6) - 1;
        int prev = sequence[^1];
        for (int u = firstUnit; u <= lastUnit; u++)
        {
            int t;
            if (!dice.Chance(strength * 0.3))
                t = sequence[(((u - p) % p) + p) % p + (n - p)];
            else if (chain.TryGetValue(prev, out var options) && options.Count > 0)
            {
                var weights = options.ToDictionary(kv => kv.Key, kv => (double)kv.Value);
                // Templates seen at the same phase of four get a flat 0.5 added to the observed
                // transition counts, so an unseen phase template can still be picked.
                if (coldByPhase.TryGetValue(u % 4, out var coldTemplates))
                    foreach (int c in coldTemplates) weights[c] = weights.GetValueOrDefault(c) + 0.5;
                t = Pick(weights, dice);
            }
            else
                t = coldByPhase.TryGetValue(u % 4, out var cold) && cold.Count > 0
                    ? cold[dice.Range(0, cold.Count - 1)] : prev;
            // A two-stroke plan forces its fill template on every fourth unit, overriding whatever
            // the chain picked.
            if (a.FillTemplate >= 0 && u % 4 == 3 && strength > 0.0)
                t = a.FillTemplate;                       // two-stroke completion unit (§4.4)
            // chaining.md §4.3 — on the pass' LAST unit, the template that
            // most often leads into the right-neighbour mode above
            if (u == lastUnit && rightTemplate >= 0)
            {
                // On the last unit, the predecessor with the most transitions into the
                // right-neighbour template wins, overriding even the fill. Ties keep dictionary
                // enumeration order.
                var after2 = chain.Where(kv => kv.Value.ContainsKey(rightTemplate))
                    .OrderByDescending(kv => kv.Value[rightTemplate]).Select(kv => (int?)kv.Key).FirstOrDefault();
                if (after2.HasValue) t = after2.Value;
            }
            // Template ids are clamped into the source list, so an id past the end reuses the last
            // source.
            double source = a.TemplateSources[Math.Clamp(t, 0, m - 1)];
            double dest = a.Origin + u * unit;
            foreach (var note in context.Where(
                x => x.Start >= source - 1e-6 && x.Start < source + unit - 1e-6))
            {
                double start = dest + (note.Start - source);
                // Copied notes falling outside the stroke are dropped, so the first and last units
                // may be partial.
                if (start < r.From - 1e-6 || start >= r.To - 1e-6) continue;
                drafts.Add(new Draft { Start = start, Duration = note.Duration,
                                       Pitch = note.Pitch, Velocity = note.Velocity,
                                       Source = note.Start });
            }
            // prev tracks the template actually used after all overrides, not the one first drawn.
            prev = t;
        }
        return drafts;
    }

    /// <summary>Weighted pick in ascending-key order (deterministic dry draw).</summary>
    private static int Pick(Dictionary<int, double> weights, Dice dice)
    {
        // The pick walks the keys in ascending order, so equal dice give equal picks whatever the
        // dictionary's insertion order. The final return is reached only if rounding leaves pick
        // at or above zero after the last weight.
        double pick = dice.Next() * weights.Values.Sum();
        foreach (var (key, weight) in weights.OrderBy(kv => kv.Key))
            if ((pick -= weight) < 0) return key;
        return weights.Keys.First();
    }

    /// <summary>
    /// Leading note of the first upper adjacent phrase (chaining.md §3.3):
    /// when the next existing note starts within one unit past the stroke,
    /// the stroke's last note is moved to a step beside that note — the
    /// line flows INTO the note, without changing the rigid cell. Only
    /// melody, chord and arpeggio drafts are realigned.
    /// </summary>
    private static void LeadIn(WandRequest r, MotifAnalysis a,
        List<Draft> drafts, List<NoteModel> after, ScaleKey key)
    {
        if (after.Count == 0 || drafts.Count == 0
            || a.Kind is not (MotifKind.Melody or MotifKind.Chords or MotifKind.Arpeggio))
            return;
        var start = after[0];
        // The next note must start within one unit past the stroke end, with the unit counted as
        // at least one beat.
        if (start.Start > r.To + (double)Math.Max(1, a.Unit) + 1e-6) return;
        var last = drafts.Where(d => d.Start < r.To - 1e-6)
            .OrderByDescending(d => d.Start).ThenBy(d => d.Pitch).FirstOrDefault();
        // Lines already within a whole step of the next note are left as they are.
        if (last is null || Math.Abs(last.Pitch - start.Pitch) <= 2) return;
        // The last note moves one scale step from the target, on the side it comes from. If the
        // scale step is wider than two semitones, it is pinned to exactly two semitones away.
        last.Pitch = key.Shift(start.Pitch, start.Pitch > last.Pitch ? -1 : 1);
        if (Math.Abs(last.Pitch - start.Pitch) > 2)
            last.Pitch = start.Pitch + (start.Pitch > last.Pitch ? -2 : 2);
    }

    /// <summary>period.md §5 — unit: whole stroke period, or every
    /// recorded knot at once when chaining.md §4.5 applies.</summary>
    private static List<Draft> CopyPeriods(WandRequest r, MotifAnalysis a, List<NoteModel> context)
    {
        double period = a.Period;
        var unit = context.Where(n => n.Start >= a.SourceStart - 1e-6
                                      && n.Start < a.SourceStart + period - 1e-6).ToList();
        var drafts = new List<Draft>();
        if (unit.Count == 0) return drafts;
        // Period copies are anchored at From, not at the source position. Copy p shifts the source
        // cell by From + p·period − SourceStart.
        for (int p = 0; r.From + p * period < r.To - 1e-6; p++)
        {
            double shift = r.From + p * period - a.SourceStart;
            foreach (var n in unit)
            {
                double start = n.Start + shift;
                if (start < r.From - 1e-6 || start >= r.To - 1e-6) continue;
                drafts.Add(new Draft { Start = start, Duration = n.Duration,
                                       Pitch = n.Pitch, Velocity = n.Velocity,
                                       Source = n.Start });
            }
            // This caps the loop at about 65k periods for tiny periods over long ranges.
            if (p > 65536) break;          // defensive bound for huge ranges
        }
        return drafts;
    }

    /// <summary>
    /// derivation.md §9: "<c>arp</c> → last <c>ArpCycle</c> notes", every
    /// newly added note takes the next pitch of that cyclic sequence, in time
    /// order, looping. Only timing helpers of the copy method are reused
    /// here, never its pitch transposition.
    /// </summary>
    private static List<Draft> ArpCycle(WandRequest r, MotifAnalysis a, List<NoteModel> context)
    {
        // derivation.md §5 — one note per group is the sequence source
        var distinct = MotifAnalyzer.Groups(context).Select(g => g.MaxBy(n => n.Pitch)!).ToList();
        int cycle = Math.Max(1, a.ArpCycle);
        // Only the last ArpCycle grouped notes are cycled, and always at least one. With 7 groups
        // and a cycle of 3, groups 4 to 6 are used.
        var sequence = distinct.Skip(Math.Max(0, distinct.Count - cycle)).ToList();
        var drafts = CopyPeriods(r, a, distinct);
        // Pitches are reassigned in time order, so the copy's own pitch order is discarded.
        drafts = drafts.OrderBy(d => d.Start).ToList();
        for (int i = 0; i < drafts.Count; i++)
        {
            // If CopyPeriods produced drafts, distinct is non-empty and so is sequence, which
            // makes the modulo defined.
            var source = sequence[i % sequence.Count];
            drafts[i].Pitch = source.Pitch;
            drafts[i].Source = source.Start;
        }
        return drafts;
    }

    /// <summary>Effective chord at an absolute beat within the stroke range
    /// (half-open <c>[from, to)</c>); <c>null</c> when none covers it.</summary>
    private static ChordModel? ChordAt(WandRequest r, double t)
    {
        foreach (var (f, to, chord) in r.Chords)
            if (f <= t + 1e-6 && t < to - 1e-6) return chord;
        return null;
    }

    /// <summary>Absolute pitch classes of a chord's degrees above its root.</summary>
    internal static int[] Tones(ChordModel chord) =>
        ChordSymbol.Intervals(chord.Quality).Select(i => MagicWand.Mod12(chord.Root + i)).ToArray();

    /// <summary>
    /// "Harmony is inferred from the motif's structure, recorded once per
    /// stroke" (spec/chords.md §4.4) — the chordless accompaniment skeletons
    /// (derivation.md §4): root alone, or root+fifth with the third preferred.
    /// Deterministic tie-break: lexicographically smallest chord root, then
    /// the quality ladder major(4,7) → minor(3,7) → perfect(0,7) →
    /// flat fifth(6) → sus4(5,7) → sus2(2,7); a dyad tries major → minor →
    /// perfect → sus4 → sus2.
    /// </summary>
    internal static int[]? Implied(IEnumerable<int> pitches, ScaleKey key)
    {
        var drafts = pitches.ToList();
        if (drafts.Count == 0) return null;
        var pcs = drafts.Select(MagicWand.Mod12).ToHashSet();
        int lowestPc = MagicWand.Mod12(drafts.Min());
        int[]? best = null;
        double bestScore = double.MinValue;
        foreach (int root in pcs.OrderBy(p => p))
        {
            // The major third is preferred over the minor, the perfect fifth over the flat fifth,
            // and the minor seventh over the major.
            int third = pcs.Contains((root + 4) % 12) ? 4 : pcs.Contains((root + 3) % 12) ? 3 : 0;
            int fifth = pcs.Contains((root + 7) % 12) ? 7 : pcs.Contains((root + 6) % 12) ? 6 : 0;
            int seventh = pcs.Contains((root + 10) % 12) ? 10
                        : pcs.Contains((root + 11) % 12) ? 11 : 0;
            // The weights rank the third above the fifth above a bass-root match above the
            // seventh. A root-only set scores 0.75 at most, from the lowest pitch alone.
            double score = (third > 0 ? 2.0 : 0) + (fifth > 0 ? 1.5 : 0) + (seventh > 0 ? 0.25 : 0)
                         + (root == lowestPc ? 0.75 : 0);
            // Roots are visited in ascending pitch class, and only strictly better scores replace
            // the current best, so the smallest root wins ties.
            if (score <= bestScore) continue;
            // A missing third is supplied as major when the key holds the root's major third or
            // the key is major, otherwise as minor. A missing fifth becomes a perfect fifth.
            if (third == 0) third = key.Contains(root + 4) || key.Kind == MusicalScaleKind.Major ? 4 : 3;
            fifth = fifth > 0 ? fifth : 7;
            var tones = new List<int> { root, (root + third) % 12, (root + fifth) % 12 };
            if (seventh > 0) tones.Add((root + seventh) % 12);
            best = tones.ToArray();
            bestScore = score;
        }
        return best;
    }

    /// <summary>
    /// Chord-tone preservation (chords.md §3): a transposed note whose
    /// pitch class is a chord tone never gets that pitch filled in — mapped
    /// to the corresponding degree of the target chord by diatonic degree
    /// arithmetic ± an octave (minimal absolute movement); a non-chord tone
    /// shifts parallel under the net motion. The source degree is its own
    /// chord's (on downbeats) or the scale's (between them).
    /// </summary>
    private static int MapToChord(int pitch, int[] from, int[] to, ScaleKey key, bool parallel)
    {
        // With identical chords the pitch is returned untouched, which keeps repeated harmony
        // bit-exact.
        if (from[0] == to[0] && from.SequenceEqual(to)) return pitch;
        int net = Signed(to[0] - from[0]);
        int shifted = parallel ? pitch + net : pitch;
        int pc = MagicWand.Mod12(pitch);
        int index = Array.IndexOf(from, pc);
        // A chord tone maps to the same degree of the target chord, reached by the shortest move.
        // From C [0,4,7] to F [5,9,0], E4 (64) shifts by net +5 to 69, degree 1 → 9, and stays at
        // 69. A target with fewer degrees reuses its last one.
        if (index >= 0) return shifted + Signed(to[Math.Min(index, to.Length - 1)] - MagicWand.Mod12(shifted));
        int anchor = 60 + from[0];                      // source chord's root near C4
        // A non-chord tone moves by the scale-step distance between the two chord roots, measured
        // near middle C. It stays diatonic rather than moving by raw semitones.
        return key.Shift(pitch, key.Index(anchor + net) - key.Index(anchor));
    }

    /// <summary>Smallest signed semitone interval of a difference.</summary>
    private static int Signed(int semitones)
    {
        int m = MagicWand.Mod12(semitones);
        // The result is in −5..6; for example 7 → −5 and 6 → +6. A tritone always resolves upward.
        return m <= 6 ? m : m - 12;
    }

    /// <summary>
    /// Harmony (chords.md §3.2, §4.2): each draft transposed by its own unit
    /// phase — a source note under a DOWNBEAT of the effective EAR grid to
    /// that cell's effective chord (negative beats clamped to beat 0), a
    /// note between them to the scale. Between-chord notes realign to the
    /// downbeat chord, holding their release point. Chordless strokes:
    /// melody/chords STICKY to the previous period's downbeat chord,
    /// arp/bass straight to the dominant inference (derivation.md §3).
    /// </summary>
    private static void FollowChords(
        WandRequest r, MotifAnalysis a, List<NoteModel> context, List<Draft> drafts, ScaleKey key)
    {
        if (r.Chords.Count == 0) return;            // chordless: keys + absolute motion
        var source = context.Where(n => n.Start >= a.SourceStart - 1e-6
                                        && n.Start < a.SourceStart + a.Period - 1e-6)
                            .Select(n => n.Pitch).ToList();

        // The material's note groups, by onset.
        var periodGroups = context.GroupBy(n => Math.Round(n.Start * 64))
            .ToDictionary(g => g.Key, g => g.Select(n => n.Pitch).ToList());

        foreach (var d in drafts)
        {
            var chord = ChordAt(r, d.Start);
            if (chord is null) continue;            // a gap between chords: keys only
            // Each draft's source harmony comes from the chord sounding at its source onset, not
            // at its new position.
            int[]? from = ChordAt(r, d.Source) is { } held ? Tones(held) : null;
            if (from is null)
            {
                if (a.Kind == MotifKind.Melody) continue;   // sticky with no chord: keys only
                from = a.Kind switch
                {
                    // the material's notes sounding at the source onset
                    // before material inference
                    MotifKind.Chords
                        => Implied(periodGroups.GetValueOrDefault(Math.Round(d.Source * 64)) ?? [d.Pitch], key),
                    MotifKind.Bass   // simultaneous-note chords: the lowest note alone
                        => Implied(source.Take(1), key),
                    _ => Implied(source, key),
                };
                if (from is null) continue;         // nothing to infer: plain keys
            }
            d.Pitch = MapToChord(d.Pitch, from, Tones(chord), key,
                                 parallel: a.Kind != MotifKind.Chords);
        }
    }

    /// <summary>units.md §4.2 / variation.md §3: the SDM minimum contract.
    /// Skipped entirely when strength is 0 — the strength-0 identity
    /// contract must hold bit for bit.</summary>
    private static void Vary(
        WandRequest r, MotifAnalysis a, List<Draft> drafts, ScaleKey key,
        Dice dice, double strength, bool chained = false)
    {
        if (strength <= 0.0 || drafts.Count == 0) return;
        double bar = Math.Max(1, r.BeatsPerBar);
        // chaining.md §4.4/§5: knot-level variation; the quieter ratio
        // habitus keeps the halved probability tables from reading as drift
        double unit = a.Period >= bar ? a.Period : a.Period * Math.Max(1, Math.Round(bar / a.Period));
        // Chained strokes vary per template unit at half strength.
        if (chained) { unit = a.Unit; strength *= 0.5; }

        var units = drafts.GroupBy(d => (int)Math.Floor((d.Start - a.Origin) / unit + 1e-6))
            .OrderBy(g => g.Key).ToList();
        bool track = r.Chords.Count > 0;
        foreach (var u in units)
        {
            int phase = u.Key % 4;
            // Units at phase 3 of four always vary at full strength, phase 1 at 60%, and phases 0
            // and 2 at 12%, all scaled by strength.
            double pChange = (phase == 1 ? 0.6 : phase == 3 ? 1.0 : 0.12) * strength;
            // A fill unit in a chain is left unvaried so the forced completion template survives.
            if (chained && a.FillTemplate >= 0 && phase == 3) pChange = 0.0;
            var notes = u.OrderBy(d => d.Start).ThenBy(d => d.Pitch).ToList();
            double unitStart = a.Origin + u.Key * unit;

            if (dice.Chance(pChange))
            {
                // two ending-unit rules per PLAN, not per period (chaining.md §4.4),
                // ratio habitants take the DEFERRED ending rule and skip theirs
                bool first = phase == 3 && (!chained || a.FillTemplate < 0);
                switch (a.Kind)
                {
                    case MotifKind.Gate: GateVariation(drafts, notes, a, dice, first); break;
                    case MotifKind.Drums: DrumVariation(drafts, notes, a, unitStart + unit, dice, first); break;
                    case MotifKind.Arpeggio: ArpVariation(notes, a, key, dice, track); break;
                    case MotifKind.Chords: ChordVariation(notes, a, dice, r.From); break;
                    case MotifKind.Bass: BassVariation(drafts, notes, a, key, dice, first, r.From); break;
                    default: MelodyVariation(notes, a, key, dice, first, track, r); break;
                }
            }

            // ±1 jitter on the first unit of four, ±3 elsewhere, plus 30% of
            // the motif's own spread
            double spread = (phase == 0 ? 1.0 : 3.0) * strength
                          + Math.Min(a.VelocitySpread, 8.0) * 0.3 * strength;
            // Velocity is only nudged here; Finish clamps it to 1..127.
            foreach (var d in notes) d.Velocity += (int)Math.Round((dice.Next() * 2 - 1) * spread);
        }
    }

    /// <summary>sequence.md §3.4: timing equality is exact ON surface —
    /// the mapped surface cell is on the EFFECTIVE EAR grid (§3.3).</summary>
    private static bool OnBeat(double t, double origin) =>
            Math.Abs(t - origin - Math.Round(t - origin)) < 1e-6;

    /// <summary>
    /// surface.md §3.2: action BEFORE the fill, then, after a second knot
    /// with ≥2 notes and those 2 at least 2g apart, the fill — one knot's
    /// last note fires but its fill has nothing past the boundary, leaving
    /// exactly "last two notes 2g apart" and nothing more (unit.md §7.3.4).
    /// </summary>
    private static void GateVariation(
        List<Draft> all, List<Draft> notes,
        MotifAnalysis a, Dice dice, bool ending)
    {
        if (notes.Count < 2) return;
        if (ending || dice.Chance(0.5))                // ENDING: MUST (§4.3)
        {
            // Only the back half of the unit is searched, last note first, and at most one fill is
            // added.
            for (int i = notes.Count - 1; i >= notes.Count / 2; i--)   // fillable, last first
            {
                // The last note's gap runs to one period later.
                double next = i + 1 < notes.Count ? notes[i + 1].Start : notes[i].Start + a.Period;
                if (next - notes[i].Start >= 2 * a.Grid - 1e-9)
                {
                    var fill = notes[i].Copy();
                    fill.Start = notes[i].Start + a.Grid;
                    fill.Duration = Math.Min(notes[i].Duration, a.Grid);
                    fill.Velocity = (int)(notes[i].Velocity * 0.7);
                    all.Add(fill);
                    return;
                }
            }
        }
        // surface.md §3.2 deletion: off-beat notes only — the mapped surface
        // cell is on the EFFECTIVE EAR grid (§3.3)
        var offBeat = notes.Where(d => !OnBeat(d.Start, a.Origin)).ToList();
        // A deletion needs at least two off-beat notes, so the last off-beat note is never
        // removed.
        if (offBeat.Count > 1) all.Remove(offBeat[dice.Range(0, offBeat.Count - 1)]);
    }

    /// <summary>
    /// surface.md §3.4: hard ↔ soft. A validated kick fallback may already
    /// fill the entire knot-3 end window (unit.md §4.3.3), so the added
    /// tail is dropped when ITS window is populated — never a pitch-only
    /// duplicate with fallback velocity.
    /// </summary>
    private static void DrumVariation(
        List<Draft> all, List<Draft> notes, MotifAnalysis a, double unitEnd, Dice dice, bool ending)
    {
        if (notes.Count == 0) return;
        if (ending)                                    // §3.2.3: fixed-pitch fill or tail
        {
            // fixed parts FIRST (§3.2.3): snare-range (37–40) parts keep their
            // pitch, else any non-kick part, else the motif's first pitch
            int fillPitch =
                notes.Where(d => d.Pitch is >= 37 and <= 40).GroupBy(d => d.Pitch)
                    .OrderByDescending(g => g.Count()).FirstOrDefault()?.Key
                ?? notes.Where(d => d.Pitch is not (35 or 36)).GroupBy(d => d.Pitch)
                        .OrderByDescending(g => g.Count()).FirstOrDefault()?.Key
                ?? notes[0].Pitch;
            // The tail occupies the final beat of the unit. Existing non-kick notes of this unit
            // in that window are removed before it is written.
            double from = unitEnd - 1.0;
            // velocity.md §7.3: the ABSOLUTE tail overwrites its whole window
            all.RemoveAll(d => d.Start >= from - 1e-9 && d.Start < unitEnd - 1e-9
                               && d.Pitch is not (35 or 36) && notes.Contains(d));
            double step = Math.Min(0.25, a.Grid);       // unit/16, floored at grid
            // With a 0.25 step the tail is four hits, with velocities 70, 85, 100 and 115.
            for (int i = 0; i < (int)Math.Round(1.0 / step); i++)
                all.Add(new Draft { Start = from + i * step, Duration = step * 0.5, Pitch = fillPitch,
                    Velocity = (int)(70 + 45.0 * i / Math.Max(1, (int)Math.Round(1.0 / step) - 1)), Source = from });
            return;
        }
        // weak ↔ strong (velocity.md §3.2)
        var weak = notes.Where(d => d.Velocity < a.MeanVelocity * 0.8).ToList();
        if (weak.Count > 0 && dice.Chance(0.5))
        {
            all.Remove(weak[dice.Range(0, weak.Count - 1)]);   // velocity.md §3.3.1 (§7.3 sync)
        }
        else
        {
            var hats = notes.Where(d => d.Pitch is 42 or 44).ToList();
            if (hats.Count > 0)
            {
                var extra = dice.Range(0, hats.Count - 1);
                var copy = hats[extra].Copy();
                // A half-grid offset is used only when it is at least an eighth of a beat;
                // otherwise the copy lands a whole grid later.
                copy.Start += a.Grid * 0.5 >= 0.125 ? a.Grid * 0.5 : a.Grid;
                copy.Velocity = (int)(copy.Velocity * 0.65);
                copy.Duration = Math.Min(copy.Duration, a.Grid * 0.5);
                // The copy is skipped when the same pitch already starts there, so repeated
                // strokes do not stack hats.
                if (!all.Any(d => d.Pitch == copy.Pitch && Math.Abs(d.Start - copy.Start) < 1e-6)) all.Add(copy);
            }
        }
    }

    /// <summary>Arpeggio control family (spec/generation/units.md
    /// §4.2 closure): reverse | arpeggio-shape | jump | cycle-shift |
    /// transpose. Transpose reads the EFFECTIVE KEY (derivation.md §10.5)
    /// and is only offered when the stroke has no chords.</summary>
    private static void ArpVariation(
        List<Draft> notes, MotifAnalysis a, ScaleKey key, Dice dice, bool hasChords)
    {
        if (notes.Count < 2) return;
        var seq = notes.Select(d => d.Pitch).ToList();
        // With chords the draw covers families 0–3, so transpose, the default branch, is reached
        // only in chordless strokes.
        int family = dice.Range(0, hasChords ? 3 : 4);
        switch (family)
        {
            case 0: seq.Reverse(); break;                              // reverse
            case 1:                                                    // arpeggio-shape
                int lo = seq.Min(), hi = seq.Max();
                // reflected ACROSS the range so every note changes when lo ≠ hi
                var pcs = seq.Select(MagicWand.Mod12).ToHashSet();
                // Each pitch reflects across the range midpoint and snaps to a pitch class already
                // present. With lo 60 and hi 67, 64 reflects to 63 and then snaps.
                seq = seq.Select(p => Nearest(lo + hi - p, pcs)).ToList();  // chord tones only
                break;
            case 2:                                                    // jump
                int mid = seq.Count / 2;                               // ±12 global on the second half
                // The octave jump applies only if the top note stays within an octave above the
                // motif's high pitch and within MIDI 127.
                if (seq.Max() + 12 <= Math.Min(127, a.HighPitch + 12))
                    for (int i = mid; i < seq.Count; i++) seq[i] += 12;
                break;
            case 3:                                                    // cycle-shift
                var shifted = new List<int>(seq.Skip(1)) { seq[0] };   // roll one step
                seq = shifted;
                break;
            default:                                                   // transpose (SDM)
                int c = dice.Chance(0.5) ? 1 : -1;                     // uniform 2^(±1/12)
                seq = seq.Select(p => key.Shift(p, c)).ToList();
                break;
        }
        for (int i = 0; i < notes.Count; i++) notes[i].Pitch = seq[i];
    }

    /// <summary>Nearest member of a pitch-class set (ties downward).</summary>
    private static int Nearest(int pitch, HashSet<int> pcs)
    {
        // The search widens one semitone at a time, trying below before above, so ties go
        // downward. An empty set returns the pitch unchanged.
        for (int d = 0; d <= 6; d++)
        {
            if (pcs.Contains(MagicWand.Mod12(pitch - d))) return pitch - d;
            if (pcs.Contains(MagicWand.Mod12(pitch + d))) return pitch + d;
        }
        return pitch;
    }

    /// <summary>derivation.md §10.3: register-first softening — the last
    /// turn, when it has two or more voices, lowers its highest voice an
    /// octave where the range allows it, else raises its lowest (clamped);
    /// otherwise the last turn is anticipated by one grid step.</summary>
    private static void ChordVariation(List<Draft> notes, MotifAnalysis a, Dice dice, double from)
    {
        var turns = notes.GroupBy(d => Math.Round(d.Start * 64)).OrderBy(g => g.Key)
                         .Select(g => g.OrderBy(d => d.Pitch).ToList()).ToList();
        if (turns.Count == 0) return;
        var target = turns[^1];
        if (dice.Chance(0.6) && target.Count >= 2)
        {
            // The top voice drops an octave only if it stays above the bottom voice. Otherwise, or
            // on the coin flip, the bottom voice rises an octave, if that keeps it at 127 or
            // below.
            if (target[^1].Pitch - 12 > target[0].Pitch && dice.Chance(0.5)) target[^1].Pitch -= 12;
            else if (target[0].Pitch + 12 <= 127) target[0].Pitch += 12;
        }
        else if (turns.Count >= 2)                      // the weaker alternative rhythm
        {
            var prev = turns[^2];
            double start = target[0].Start - a.Grid;
            // Anticipation must stay after the previous turn and not before the stroke start.
            // Durations grow by the same amount, so releases hold.
            if (start > prev[0].Start + 1e-9 && start >= from - 1e-9)
                foreach (var d in target) { d.Duration += d.Start - start; d.Start = start; }
        }
    }

    /// <summary>surface.md §3.1/§4.5: Bsdm/Badd/Bsubs at 0.9, turn reverse
    /// ↔ rotation at 0.1, the derivation.md §10.5 key family at 0.3;
    /// ending = strong beat → distinct step-set member from the material
    /// (not just the final note).</summary>
    private static void BassVariation(
        List<Draft> all, List<Draft> notes, MotifAnalysis a, ScaleKey key,
        Dice dice, bool ending, double from)
    {
        if (notes.Count < 2) return;
        if (ending)
        {
            // The first note of the unit is taken as the tonic, and the last note moves one scale
            // step from it.
            int root = notes[0].Pitch;   // step-set member (tonic)
            notes[^1].Pitch = key.Shift(root, dice.Chance(0.5) ? 1 : -1);  // the derivation.md §10.5 diatonic family
            return;
        }
        // Index 0 is never chosen, so the unit's first note is kept.
        int target = dice.Range(1, notes.Count - 1);
        if (dice.Chance(0.5))
        {
            bool up = notes[target].Pitch + 12 <= a.HighPitch + 12 && dice.Chance(0.6);
            // The octave move stays within an octave of the motif's range; otherwise the note
            // stays where it is.
            notes[target].Pitch += up ? 12 : notes[target].Pitch - 12 >= Math.Max(0, a.LowPitch - 12) ? -12 : 0;
        }
        else if (!OnBeat(notes[target].Start, a.Origin))
        {
            // timing event on SURFACE (§3.2.2): the mapped surface cell is
            // on the effective grid (sequence.md §3.3) — shift the off-beat
            // note by one surface grid
            double start = notes[target].Start + (dice.Chance(0.5) ? a.Grid : -a.Grid);
            // A shifted onset is rejected if any note already starts there or if it would fall
            // before the stroke.
            if (start >= from - 1e-9 && !all.Any(d => Math.Abs(d.Start - start) < 1e-6))
                notes[target].Start = start;
        }
    }

    /// <summary>surface.md §3.1/§4.5: Msdm/Madd/Mrev/Msubr at 0.9; the flow
    /// family and the nearest-stable fix need a chord to hear; ending =
    /// nearest stable tone below the last voice.</summary>
    private static void MelodyVariation(
        List<Draft> notes, MotifAnalysis a, ScaleKey key, Dice dice, bool ending, bool hasChords, WandRequest r)
    {
        if (notes.Count == 0) return;
        if (ending)
        {
            var last = notes[^1];
            last.Pitch = StablePitch(last.Pitch, last.Start, key, r);
            return;
        }
        // Half-line transposition runs only without chords and needs at least four notes.
        if (!hasChords && notes.Count >= 4 && dice.Chance(0.35))     // continuous flow, chordless
        {
            int c = dice.Chance(0.5) ? 1 : -1;
            foreach (var d in notes.Skip(notes.Count / 2)) d.Pitch = key.Shift(d.Pitch, c);
            return;
        }
        var offBeat = notes.Where(d => !OnBeat(d.Start, a.Origin)).ToList();   // timing on SURFACE (§3.2.2)
        for (int i = 0; i < Math.Min(2, offBeat.Count); i++)
        {
            // Off-beat notes are drawn with replacement, so the same note can move twice and end
            // up back where it started.
            var d = offBeat[dice.Range(0, offBeat.Count - 1)];
            d.Pitch = key.Shift(d.Pitch, dice.Chance(0.5) ? 1 : -1);
        }
    }

    /// <summary>Nearest chord tone, else scale member (1px del.md §4.3).</summary>
    private static int StablePitch(int pitch, double t, ScaleKey key, WandRequest r)
    {
        var pcs = ChordAt(r, t) is { } chord ? Tones(chord).ToHashSet()
                                : Enumerable.Range(0, 12).Where(pc => key.Stable(key.Root + pc))
                                            .Select(pc => MagicWand.Mod12(key.Root + pc)).ToHashSet();
        return Nearest(pitch, pcs);
    }

    /// <summary>
    /// n-gram Markov line. Token = (scale-step interval ±14,
    /// IOI-from-predecessor in grid steps ∈ [1,64], note-length in quarter
    /// grid steps ∈ [1,256]); counting tables keyed by order (0..3) with
    /// sparse backoff; sampling starts at the LAST source note with a
    /// strength-scaled backoff preference (0.15 + 0.4·strength); the line
    /// is folded back inside the motif's range, snapped to chord tones on
    /// downbeats and resolved to a stable tone at its end.
    /// </summary>
    private static List<Draft> Markov(
        WandRequest r, MotifAnalysis a, List<NoteModel> context,
        ScaleKey key, Dice dice, double strength)
    {
        string KeyOf(IReadOnlyList<Token> history, int order)
            => order + ":" + string.Join("|", history.Skip(history.Count - order)
                .Select(dt => $"{dt.Interval},{dt.Ioi},{dt.Length}"));
        bool bass = a.Kind == MotifKind.Bass;

        // Events in EXECUTED motif order: one per group (simultaneity
        // merge, closure doc) at the group's executed slot.
        var events = MotifAnalyzer.Groups(context)
            .Select(g => bass ? g.MinBy(n => n.Pitch)! : g.MaxBy(n => n.Pitch)!).ToList();
        double grid = a.Grid;
        int Position(double t) => MotifAnalyzer.StepOf(t, a.Origin, grid, a.Swing);

        var tokens = new List<Token>();                // transition i: event i-1 → i
        for (int i = 1; i < events.Count; i++)
        {
            // The inter-onset interval is clamped to at least one step, so sampling always
            // advances time and the loop terminates within the guard.
            int ioi = Math.Clamp(Position(events[i].Start) - Position(events[i - 1].Start), 1, 64);
            tokens.Add(new Token(
                Math.Clamp(key.Index(events[i].Pitch) - key.Index(events[i - 1].Pitch), -14, 14),
                ioi,
                Math.Clamp((int)Math.Round(events[i].Duration / grid * 4), 1, 256)));
        }

        var tables = new Dictionary<string, Dictionary<Token, int>>();
        for (int i = 0; i < tokens.Count; i++)
            for (int order = 0; order <= Math.Min(3, i); order++)
            {
                // Each token is counted under contexts of its 0 to 3 predecessors. Order 0 is the
                // unconditioned distribution, stored under the key "0:".
                string cell = KeyOf(tokens.Take(i).ToList(), order);
                if (!tables.TryGetValue(cell, out var dist)) tables[cell] = dist = new();
                dist[tokens[i]] = dist.GetValueOrDefault(tokens[i]) + 1;
            }

        int stepsPerBar = Math.Max(1, (int)Math.Round(r.BeatsPerBar / grid));
        var velocity = context.GroupBy(n => (Position(n.Start) % stepsPerBar + stepsPerBar) % stepsPerBar)
                              .ToDictionary(g => g.Key, g => g.Average(n => n.Velocity));
        // The line may wander two scale steps beyond the motif's range on either side.
        int lowStep = key.Index(a.LowPitch) - 2, highStep = key.Index(a.HighPitch) + 2;

        var history = new List<Token>(tokens);
        var drafts = new List<Draft>();
        var last = events[^1];
        int cur = key.Index(last.Pitch), t = Position(last.Start);
        int firstUnit = (int)Math.Ceiling((r.From - a.Origin) / grid - 1e-6);
        double pContinue = 0.15 + 0.4 * strength;      // sampling preference

        // When the material ends more than 64 steps before the stroke, time jumps to just before
        // it. The skipped span would otherwise produce nothing audible.
        if (t < firstUnit - 64) t = firstUnit - 1;     // bounded trailing history per unit
        for (int guard = 0; guard < 4096; guard++)
        {
            int order = Math.Min(3, history.Count);
            // Backoff drops to a shorter context when a table is missing, or at random with
            // probability pContinue, but the random step never goes below order 1.
            while (order > 0 && (!tables.ContainsKey(KeyOf(history, order))
                                 || (dice.Chance(pContinue) && order > 1))) order--;
            var token = Sample(tables[KeyOf(history, order)], dice);
            history.Add(token);

            t += token.Ioi;
            // Tokens before the range still move the pitch cursor, so the line enters the stroke
            // from a continued contour.
            if (t < firstUnit) { cur += token.Interval; continue; }        // off past the range
            // Odd steps take the swing offset.
            double start = a.Origin + t * grid + (t % 2 != 0 ? a.Swing * grid : 0.0);
            if (start >= r.To - 1e-6) break;

            int degree = token.Interval;
            if (dice.Chance(strength * 0.2)) degree += dice.Chance(0.5) ? 1 : -1;  // range-edge variation
            // A step that would leave the range is mirrored, and then clamped as a backstop.
            if (cur + degree < lowStep || cur + degree > highStep) degree = -degree;
            cur = Math.Clamp(cur + degree, lowStep, highStep);
            int pitch = key.Pitch(cur);

            var chord = ChordAt(r, start);             // chords.md §8.3
            bool downbeat = OnBeat(start, a.Origin)    // bsdm grid hit (derivation.md §3)
                            || (chord is not null && r.Chords.Any(c => Math.Abs(c.Start - start) < 1e-6));
            if (chord is not null && downbeat && dice.Chance(bass ? 0.9 : 0.7))
            {
                var tones = Tones(chord);
                // Bass on an exact chord change takes the nearest chord root. Elsewhere it takes
                // the nearest chord tone.
                int snapped = bass && r.Chords.Any(c => Math.Abs(c.Start - start) < 1e-6)
                    ? pitch + Signed(tones[0] - MagicWand.Mod12(pitch))   // nearest chord ROOT
                    : Nearest(pitch, tones.ToHashSet());
                pitch = snapped;
                cur = key.Index(pitch);
            }
            // out-of-range final note → stable tone (surface.md §4.5)
            if (start + token.Ioi * grid >= r.To - 1e-6)
            {
                pitch = StablePitch(pitch, start, key, r);
                cur = key.Index(pitch);
            }

            int step = (t % stepsPerBar + stepsPerBar) % stepsPerBar;
            double vel = velocity.TryGetValue(step, out var v) ? v : a.MeanVelocity;
            if (drafts.Count > 0)                       // monophonic line: release at next onset
                drafts[^1].Duration = Math.Min(drafts[^1].Duration, start - drafts[^1].Start);
            drafts.Add(new Draft { Start = start, Duration = token.Length * grid / 4,
                                   Pitch = pitch, Velocity = (int)Math.Round(vel), Source = start });
        }
        return drafts;
    }

    private static Token Sample(Dictionary<Token, int> options, Dice dice)
    {
        double pick = dice.Next() * options.Values.Sum();
        foreach (var (token, weight) in options
            .OrderBy(o => o.Key.Interval).ThenBy(o => o.Key.Ioi).ThenBy(o => o.Key.Length))
            if ((pick -= weight) < 0) return token;     // deterministic dry draw
        return options.Keys.First();
    }

    /// <summary>time.md §4.2 — uniform distribution: offset = (2·random −
    /// 1)·[timing-range], the range being the motif's own timing spread,
    /// capped, and never moving a note before the stroke start. Motifs
    /// without a measurable spread stay on the grid.</summary>
    private static void Humanize(WandRequest r, MotifAnalysis a, List<Draft> drafts, Dice dice, double strength)
    {
        if (a.TimingSpread <= 0.002 || strength <= 0.0) return;
        double spread = Math.Min(a.TimingSpread, 0.030);
        foreach (var d in drafts)
            d.Start = Math.Max(r.From, d.Start + (dice.Next() * 2 - 1) * spread);
    }

    private static IReadOnlyList<GeneratedNote> Finish(WandRequest r, MotifAnalysis a, List<Draft> drafts)
    {
        var result = new List<GeneratedNote>();
        var used = new HashSet<(int, long)>();
        foreach (var d in drafts.OrderBy(d => d.Start).ThenBy(d => d.Pitch))
        {
            // surface.md §5: a duplicate already sounding at the SAME pitch
            // is a stacking artifact, not a held note — only within one stroke
            int pitch = d.Pitch;
            while (pitch > 127) pitch -= 12;
            while (pitch < 0) pitch += 12;
            if (d.Start < r.From - 1e-6 || d.Start >= r.To - 1e-6) continue;
            // Same pitch at the same onset, rounded to 1e-5 beat, keeps only the first note in
            // pitch-then-start order.
            if (!used.Add((pitch, (long)Math.Round(d.Start * 100000)))) continue;   // spec/errors.md §4.2
            // Durations are clipped to the stroke end and floored at 1/128 beat.
            double dur = Math.Max(1.0 / 128.0, Math.Min(d.Duration, r.To - d.Start));
            result.Add(new GeneratedNote(d.Start, dur, pitch, Math.Clamp(d.Velocity, 1, 127)));
        }
        // MIDI holds are per-pitch (surface.md §5): never extend a note
        // past the next SAME-PITCH onset — the piano-roll / WAV arithmetic
        // must not resonate what the MIDI file omits.
        for (int i = 0; i < result.Count; i++)
        {
            var next = result.Skip(i + 1).FirstOrDefault(n => n.Pitch == result[i].Pitch);
            // Overlapping same-pitch notes are shortened to end at the next onset, floored at
            // 1/128 beat.
            if (next is not null && result[i].Start + result[i].Duration > next.Start + 1e-6)
                result[i] = result[i] with
                {
                    Duration = Math.Max(1.0 / 128.0, next.Start - result[i].Start)
                };
        }
        return result;
    }

    // --- Internal working data --------------------------------------------

    private sealed class Draft
    {
        public double Start, Duration, Source;
        public int Pitch, Velocity;
        /// <summary>
        /// This is a shallow copy, which is enough because every field is a value type.
        /// </summary>
        public Draft Copy() => (Draft)MemberwiseClone();
    }

    private readonly record struct Token(int Interval, int Ioi, int Length);
}
