/*
 * Continues several parts of one song together and returns their notes, analyses, the name of the
 * harmonic leader, and a count of bass notes moved off kicks. Continue always runs the rule pass
 * first, then, when AI options ask for it, lets MagicWandAi replace per-part notes and engine
 * labels, keeping the rule result wherever the AI gives null. The rule pass settles one key from
 * the pooled context, picks a leader whose implied chord timeline is handed to the other parts,
 * and continues each part with the model. It then gathers kick onsets and shifts or trims
 * colliding bass notes. Each request's Offset maps its local times into song time and back.
 */
using AlsaFen.Core.Generators.WandAi;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

public static class MagicWandGroup
{
    /// <summary>
    /// Tolerance in beats for treating two onsets as the same; AtOnset, the on-the-beat test and
    /// the held-note test all use it.
    /// </summary>
    private const double Near = 1.0 / 32.0;
    /// <summary>
    /// Drum pitches counted as kicks whenever a part has no single low pitch to use instead.
    /// </summary>
    private static readonly HashSet<int> KickPitches = new() { 35, 36 };

    public static WandGroupResult Continue(IReadOnlyList<WandRequest> requests, IReadOnlyList<WandCompanion> companions = null,
        IContinuationModel model = null, WandAiOptions ai = null)
    {
        // The rule pass always runs, because its analyses feed the AI and its notes are the
        // fallback.
        var rules = ContinueWithRules(requests, companions, model);
        if (ai is null || ai.Mode == WandAiMode.Algorithm || requests.Count == 0)
            return rules with { Engines = [.. requests.Select(_ => "Rules")] };

        WandAiOutcome outcome;
        try { outcome = MagicWandAi.Continue(requests, rules.Analyses, companions ?? [], ai); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { outcome = WandAiOutcome.None(requests.Count, "AI failed (" + ex.Message + "); the algorithm was used."); }

        // Per part, a non-null AI note list wins over the rule notes; the outcome lists are
        // indexed like the requests.
        var notes = rules.Notes.Select((n, i) => outcome.Notes[i] ?? n).ToList();
        var engines = rules.Notes.Select((_, i) => outcome.Engines[i] ?? "Rules").ToList();
        return rules with { Notes = notes, Engines = engines, AiNote = outcome.Note, AiPending = outcome.Pending };
    }

    // ---- The rule-based pass: settles one key for all parts, lets the other parts follow the
    //      chords of one leading part, and keeps the bass off the kicks. ----
    private static WandGroupResult ContinueWithRules(IReadOnlyList<WandRequest> requests, IReadOnlyList<WandCompanion> companions,
        IContinuationModel model)
    {
        model ??= MagicWand.Model;
        companions ??= [];
        // Copied because requests are replaced below with key and chord updates.
        var reqs = requests.ToList();
        if (reqs.Count == 0)
            return new WandGroupResult(Array.Empty<MotifAnalysis>(), Array.Empty<IReadOnlyList<GeneratedNote>>(), null, 0);

        // The first request's bar length, at least one beat, serves every part and companion.
        double bar = Math.Max(1, reqs[0].BeatsPerBar);
        var analyses = reqs.Select(MagicWand.Analyze).ToList();
        // Companions without notes analyze to null and are dropped.
        var companionParts = companions
            .Select(c => (c, a: Analyze(c, bar)))
            .Where(c => c.Item2 != null)
            .ToList();

        // The song span in song time: a part with From 8 and Offset 16 starts at 24.
        double songFrom = reqs.Min(r => r.From + r.Offset), songTo = reqs.Max(r => r.To + r.Offset);
        var melodic = Enumerable.Range(0, reqs.Count)
            .Where(i => analyses[i] != null && analyses[i].Kind != MotifKind.Drums).ToList();
        var companionPitched = companionParts.Where(p => p.Item2.Kind != MotifKind.Drums).ToList();

        // Context notes shifted into song time so parts with different offsets can be compared.
        List<NoteModel> ContextAt(int i) =>
            MagicWand.Context(reqs[i]).Select(n => n with { Start = n.Start + reqs[i].Offset }).ToList();

        // A shared key is inferred only when the first request has none and at least two pitched
        // sources exist; it is then written into every request.
        if (!reqs[0].KeyIsSet && melodic.Count + companionPitched.Count >= 2)
        {
            var contextNotes = melodic.SelectMany(i => ContextAt(i))
                .Concat(companionPitched.SelectMany(p => p.c.Notes.Where(n => n.Start < songFrom)))
                .ToList();
            if (contextNotes.Count > 0)
            {
                var (root, scale, _) = MotifAnalyzer.Key(reqs[0], contextNotes,
                    contextNotes.Select(n => MagicWand.Mod12(n.Pitch)).Distinct().Count());
                for (int i = 0; i < reqs.Count; i++) reqs[i] = reqs[i] with { Root = root, Scale = scale, KeyIsSet = true };
            }
        }

        string group = null;
        var notes = new IReadOnlyList<GeneratedNote>[reqs.Count];

        // The other parts follow the chords of one leader, so they never clash. The chords are
        // read from the best-ranked companion track or, failing that, from the best-ranked part.
        if (reqs.All(r => r.Chords.Count == 0) && melodic.Where(i => analyses[i].Kind != MotifKind.Gate).ToList() is var leaders)
        {
            // A companion can lead only with a kind that ranks below 9 and a note inside the song
            // span.
            var gesture = companionPitched
                .Where(p => GestureRank(p.a.Kind) < 9 && p.c.Notes.Any(n => n.Start >= songFrom - 1e-9 && n.Start < songTo))
                .OrderBy(p => GestureRank(p.Item2.Kind))
                .Select(p => (p.c, p.a))
                .FirstOrDefault();
            int? leader = leaders.Where(i => GestureRank(analyses[i].Kind) < 9)
                .OrderBy(i => GestureRank(analyses[i].Kind)).Cast<int?>().FirstOrDefault();

            List<NoteModel> why = null;
            int? lead = null;
            var c = gesture.c;
            // A companion wins ties, so companion Chords (rank 0) beats part Chords (rank 0).
            if (c is not null && (!leader.HasValue || GestureRank(gesture.a.Kind) <= GestureRank(analyses[leader.Value].Kind)))
            {
                why = [.. c.Notes];
                group = string.IsNullOrEmpty(c.Name) ? "another track" : c.Name;
            }
            else if (leader is var hit && hit.HasValue)
            {
                // A part leads only when another leader remains to follow it.
                if (leaders.Count >= 2)
                {
                    // Re-analyzed and continued now, under the settled key, so its new notes can
                    // shape the chords of the others.
                    analyses[hit.Value] = MagicWand.Analyze(reqs[hit.Value]);
                    notes[hit.Value] = analyses[hit.Value] is { } la ? model.Continue(reqs[hit.Value], la) : Array.Empty<GeneratedNote>();
                    why = [.. ContextAt(hit.Value), .. notes[hit.Value].Select(n => new NoteModel(0, n.Pitch, n.Start + reqs[hit.Value].Offset, n.Duration, n.Velocity))];
                    lead = hit;
                    group = "the " + analyses[hit.Value].Kind.ToString().ToLowerInvariant() + " part";
                }
            }

            if (why is { Count: > 0 })
            {
                var key = new ScaleKey(reqs[0].Root, reqs[0].Scale);
                // The timeline starts on the bar line at or before the earliest leader note: with
                // a bar of 4 and a first note at 5.5 it starts at 4, in half-bar windows.
                double beginning = Math.Floor(why.Min(n => n.Start) / bar) * bar;
                var chords = Timeline(why, beginning, songTo, bar / 2.0, key);
                // When a companion leads, lead is null and every leader part follows; chord times
                // are shifted back to each part's local time.
                var gestures = leaders.Where(i => i != lead).ToList();
                foreach (int i in gestures)
                    reqs[i] = reqs[i] with { Chords = [.. chords.Select(t => (start: t.start - reqs[i].Offset, end: t.end - reqs[i].Offset, chord: t.chord))] };
                // No group is reported when there are no chords or no follower.
                if (chords.Count == 0 || gestures.Count == 0) group = null;
            }
            else group = null;
        }

        // Parts not yet continued are re-analyzed after the key and chord updates; the leader part
        // is skipped because its notes are already set.
        for (int i = 0; i < reqs.Count; i++)
            if (notes[i] is null)
            {
                analyses[i] = MagicWand.Analyze(reqs[i]);
                notes[i] = analyses[i] is { } a ? model.Continue(reqs[i], a) : Array.Empty<GeneratedNote>();
            }

        var roles = Enumerable.Range(0, reqs.Count).Select(i => RoleOf(analyses[i], MagicWand.Context(reqs[i]))).ToList();
        var holds = new List<double>();
        var hits = new List<double>();
        for (int i = 0; i < reqs.Count; i++)
            if (roles[i] == Role.Kick)
            {
                // A pitched kick role uses its lowest pitch as the kick; drums use the fixed set.
                int? pitch = analyses[i].Kind != MotifKind.Drums ? analyses[i].LowPitch : null;
                bool is_kick(int p) => pitch.HasValue ? p == pitch.Value : KickPitches.Contains(p);
                holds.AddRange(ContextAt(i).Where(n => is_kick(n.Pitch)).Select(n => n.Start));
                hits.AddRange(notes[i].Where(n => is_kick(n.Pitch)).Select(n => n.Start + reqs[i].Offset));
            }
        // Companion tracks count too: their kicks before the span are context, the rest fall in it.
        foreach (var (comp, a) in companionParts)
            if (RoleOf(a, [.. comp.Notes]) == Role.Kick)
            {
                int? pitch = a.Kind != MotifKind.Drums ? a.LowPitch : null;
                // Companion kicks before the span are treated as context, the rest as hits.
                foreach (var n in comp.Notes.Where(n => pitch.HasValue ? n.Pitch == pitch.Value : KickPitches.Contains(n.Pitch)))
                    (n.Start < songFrom - 1e-9 ? holds : hits).Add(n.Start);
            }

        // Counts every bass note that landed on a kick, whether moved or dropped.
        int cut = 0;
        if (hits.Count > 0)
            for (int i = 0; i < reqs.Count; i++)
                if (roles[i] == Role.Bass)
                {
                    (notes[i], var moved) = AvoidKicks(reqs[i], analyses[i], ContextAt(i), notes[i], holds, hits);
                    cut += moved;
                }

        return new WandGroupResult(analyses, notes.Select(n => n ?? Array.Empty<GeneratedNote>()).ToList(), group, cut);
    }

    private static MotifAnalysis Analyze(WandCompanion c, double bar)
    {
        if (c.Notes.Count == 0) return null;
        // The span is placed one beat after the last note so every note counts as context, with a
        // chromatic scale so no key is assumed.
        double end = c.Notes.Max(n => n.End) + 1;
        return MagicWand.Analyze(new WandRequest
        {
            Notes = c.Notes, From = end, To = end + 1, BeatsPerBar = bar,
            Drums = c.Drums, Scale = MusicalScaleKind.Chromatic,
        });
    }

    private static Role RoleOf(MotifAnalysis a, List<NoteModel> notes)
    {
        if (a is null) return Role.Other;
        if (a.Kind == MotifKind.Drums)
            return notes.Any(n => KickPitches.Contains(n.Pitch)) ? Role.Kick : Role.Other;
        // With eight notes, six starting within 1/32 of a whole beat meet the 0.75 share and make
        // a kick. An empty note list passes too.
        if (a.Kind == MotifKind.Gate && a.LowPitch <= 50)
        {
            // A low roll on the beats is a kick whose name does not say so; one that falls
            // wherever it lands is the bass.
            bool onTheBeat = notes.Count(n => Math.Abs(n.Start - Math.Round(n.Start)) < Near) >= 0.75 * notes.Count;
            return onTheBeat ? Role.Kick : a.LowPitch < 55 ? Role.Bass : Role.Other;
        }
        // Gate parts with a low pitch of 51 to 54 are treated as bass.
        if (a.Kind == MotifKind.Gate && a.LowPitch < 55) return Role.Bass;
        return a.Kind == MotifKind.Bass ? Role.Bass : Role.Other;
    }

    private enum Role { Kick, Bass, Other }

    // Moves bass notes that fall on a kick one grid step later, drops those that cannot move,
    // and may shorten notes that would ring into the next kick.
    private static (IReadOnlyList<GeneratedNote> notes, int moved) AvoidKicks(WandRequest r, MotifAnalysis a,
        List<NoteModel> context, IReadOnlyList<GeneratedNote> notes, List<double> contextKicks, List<double> spanKicks)
    {
        // A bass that already played mostly with the kicks before the span is left alone.
        if (contextKicks.Count > 0 && context.Count > 0 && context.Count(n => AtOnset(n.Start, contextKicks)) >= 0.5 * context.Count)
            return (notes, 0);
        // Notes are shortened before a kick only if the bass seldom held through one before the span.
        int overlapping = contextKicks.Count == 0 ? 0 : context.Count(n => contextKicks.Any(k => k > n.Start + Near && k < n.End - Near));
        // Trimming applies when fewer than a quarter of context notes were held through a context
        // kick: 2 of 12 is below 3, so trimming applies. An empty context always trims.
        bool overflow = context.Count == 0 || overlapping < 0.25 * context.Count;

        // Span kicks moved to the part's local time and sorted, so the first later kick is the
        // next one.
        var kicks = spanKicks.Select(k => k - r.Offset).OrderBy(k => k).ToList();
        var out1 = new List<GeneratedNote>();
        // Seeded with every original start, so a moved note never lands on an existing onset,
        // including its own old one.
        var taken = notes.Select(n => n.Start).ToHashSet();
        int moved = 0;
        foreach (var n in notes)
        {
            var note = n;
            if (AtOnset(n.Start, kicks))
            {
                moved++;
                double target = n.Start + a.Grid;
                // The note is dropped if the step passes the span end, lands on another kick, or
                // hits a taken onset. With a grid of 0.25, a note at 4.0 on a kick moves to 4.25.
                if (target >= r.To - 1e-6 || AtOnset(target, kicks) || taken.Any(s => Math.Abs(s - target) < Near))
                    continue; // a lost beat, not a doubled one
                taken.Add(target);
                // The moved note lasts at most one grid step.
                note = n with { Start = target, Duration = Math.Min(n.Duration, a.Grid) };
            }
            if (overflow)
            {
                // When no later kick exists, the default of 0 fails the check below, leaving the
                // note as is.
                double gap = kicks.FirstOrDefault(k => k > note.Start + Near);
                if (gap > note.Start + Near && note.Start + note.Duration > gap)
                    note = note with { Duration = Math.Max(1.0 / 128, gap - note.Start - 1.0 / 64) };
            }
            out1.Add(note);
        }
        // Moves can reorder notes, so the list is sorted again by start, then pitch.
        return (out1.OrderBy(n => n.Start).ThenBy(n => n.Pitch).ToList(), moved);
    }

    // Ranks the kinds that can lead the harmony, lowest first; 9 means the kind cannot lead.
    private static int GestureRank(MotifKind kind) => kind switch
    {
        MotifKind.Chords => 0, MotifKind.Arpeggio => 1, MotifKind.Bass => 2, MotifKind.Melody => 3, _ => 9,
    };

    private static bool AtOnset(double t, List<double> kicks) => kicks.Any(k => Math.Abs(k - t) < Near);

    // ---- The chords the notes imply, one window at a time; a repeated chord, or a window with
    //      nothing new to say, stretches the chord before it. ----
    internal static List<(double start, double end, ChordModel chord)> Timeline(IReadOnlyList<NoteModel> notes,
        double from, double to, double window, ScaleKey key)
    {
        var raw = new List<(double start, double end, ChordModel chord)>();
        // Chord ids count from 1 within each timeline.
        ulong id = 1;
        for (double t = from; t < to - 1e-6; t += window)
        {
            double end = t + window;
            // Notes sounding inside the window, with boundary touches ignored.
            var pcs = notes.Where(n => n.Start < end - 1e-6 && n.End > t + 1e-6).Select(n => n.Pitch).ToList();
            // If the first window has nothing to say, no chord is added.
            if (pcs.Select(MagicWand.Mod12).Distinct().Count() < 2 || RuleContinuation.Implied(pcs, key) is not { } tones)
            {
                // Nothing new to say: the chord already in the air runs on.
                if (raw.Count > 0) raw[^1] = (raw[^1].start, end, raw[^1].chord with { Length = end - raw[^1].start });
                continue;
            }
            // Intervals are measured from the first implied tone, which becomes the root.
            var intervals = tones.Select(pc => MagicWand.Mod12(pc - tones[0])).ToList();
            // When no quality is recognised, a minor third without a major third gives minor;
            // anything else gives major.
            var chord = new ChordModel(id++, t, window, tones[0],
                ChordSymbol.QualityOf(intervals) ?? (intervals.Contains(3) && !intervals.Contains(4) ? ChordQuality.Minor : ChordQuality.Major), -1);
            // The same chord in the next adjacent window extends the previous entry instead of
            // adding one.
            if (raw.Count > 0 && raw[^1].chord.Root == chord.Root && raw[^1].chord.Quality == chord.Quality && Math.Abs(raw[^1].end - t) < 1e-6)
                raw[^1] = (raw[^1].start, end, raw[^1].chord with { Length = end - raw[^1].start });
            else
                raw.Add((t, end, chord));
        }
        return raw;
    }
}
