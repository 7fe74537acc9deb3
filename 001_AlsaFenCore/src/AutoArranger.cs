using System.Text.RegularExpressions;

namespace AlsaFen.Core;

public static class AutoArranger
{
    /// <summary>Phrase length in bars — everything lands and leaves on whole phrases.</summary>
    public const double PhraseBars = 8;
    /// <summary>A section never shrinks below this, and section lengths snap to multiples of it.</summary>
    public const double MinSectionBars = 4;
    public const double BuildUpBars = 16;
    public const double LowCutFrom = 30;
    public const double LowCutTo = 400;
    public const double LowCutCeiling = 2000;
    public const double HighCutFrom = 1000;
    public const double HighCutTo = 20000;
    public const double SendSwellDb = -8;

    public const string DefaultStructureId = "factory:psytrance";

    /// <summary>
    /// The leading word boundary also matches "builder" or "buildup". The rise forms are anchored
    /// at both ends, so "sunrise" and "risk" do not count.
    /// </summary>
    private static readonly Regex BuildWords = new(@"\bbuild|\bpre-?chorus|\bris(e|er|ers|ing)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Drums, loops and bass — the parts that carry the rhythm.</summary>
    public static bool IsRhythmic(TrackRole role) =>
        TrackRoles.IsDrum(role) || role is TrackRole.Loop or TrackRole.Bass;

    /// <summary>The kind of part a section is named for — unnamed counts as a Groove.</summary>
    public static SectionKind KindOf(string sectionName)
    {
        bool Has(params string[] words) => words.Any(w => sectionName.Contains(w, StringComparison.OrdinalIgnoreCase));

        // Order matters: the first match wins. "Intro Build" is an Intro, and "Pre-Chorus" is a
        // Build before "Chorus" can make it a Drop.
        if (Has("Intro")) return SectionKind.Intro;
        if (Has("Outro", "Ending")) return SectionKind.Outro;
        if (BuildWords.IsMatch(sectionName)) return SectionKind.Build;
        if (Has("Drop", "Peak", "Chorus", "Hook", "Climax")) return SectionKind.Drop;
        // A name that matches nothing, including an empty one, counts as a Groove.
        return Has("Break", "Bridge", "Ambient", "Interlude") ? SectionKind.Break : SectionKind.Groove;
    }

    /// <summary>An open text as a production genre — the default is Psytrance, the other genres are named (<see cref="ArrangeGenre"/>).</summary>
    public static ArrangeGenre GenreOf(string? text)
    {
        var t = (text ?? "").Trim().ToLowerInvariant();
        // Blank text and "auto" take the default.
        if (t.Length == 0 || t == "auto") return ArrangeGenre.Psytrance;
        bool Has(params string[] words) => words.Any(t.Contains);

        // Substring checks run in order, so "psy" and "goa" beat "trance", and "techno" wins over
        // "house". "Deep House" contains "deep" but matches "house". "Trance" checks before
        // "bass", but the bass list also matches "drum", so "drum" anywhere, even in other genres,
        // gives BassMusic.
        if (Has("psy", "goa")) return ArrangeGenre.Psytrance;
        if (Has("techno", "minimal")) return ArrangeGenre.Techno;
        if (Has("house", "garage", "ukg", "2-step", "2step", "disco", "big room", "bigroom", "edm")) return ArrangeGenre.House;
        if (Has("trance", "hardstyle", "hard dance")) return ArrangeGenre.Trance;
        // The bare "bass" is last in the list, so the specific terms are tried first. Any text
        // with "bass" lands here once the earlier genres miss.
        if (Has("drum", "dnb", "d&b", "dubstep", "bass music", "bassmusic", "jungle", "breaks", "breakbeat", "grime", "footwork", "neuro", "bass")) return ArrangeGenre.BassMusic;
        if (Has("pop", "hip", "rap", "drill", "song", "r&b", "rnb", "soul", "funk", "jazz", "rock", "indie", "metal", "punk", "folk", "country", "reggae", "synthwave", "retrowave")) return ArrangeGenre.Song;
        if (Has("ambient", "downtempo", "chill", "lo-fi", "lofi", "cinematic", "soundtrack", "score", "drone", "meditation")) return ArrangeGenre.Ambient;
        // Unrecognised text falls back to Psytrance, the same as blank.
        return ArrangeGenre.Psytrance;
    }

    /// <summary>The genre for a song's setting line.</summary>
    public static string GenreName(ArrangeGenre genre) => genre switch
    {
        ArrangeGenre.BassMusic => "Bass music (DnB, Dubstep)",
        ArrangeGenre.Song => "Song (Pop, Hip-Hop)",
        _ => genre.ToString()
    };

    /// <summary>Whether a part plays in a section of a Psytrance song.</summary>
    public static bool Plays(SectionKind kind, TrackRole role) => Plays(kind, role, ArrangeGenre.Psytrance);

    /// <summary>
    /// Whether a part plays in a section of a song of the given genre. The
    /// Drop plays every part whatever the genre.
    /// </summary>
    public static bool Plays(SectionKind kind, TrackRole role, ArrangeGenre genre)
    {
        // An unset stave counts as the master synth — the sound every part builds on.
        if (role == TrackRole.Mix) role = TrackRole.Synth;
        // This runs after the Mix remap, so the Drop plays every role whatever the genre.
        if (kind == SectionKind.Drop) return true;
        // Bass is counted apart from the rhythmic parts, so a "!bass" Break drops drums, loops and
        // bass together.
        var rhythmic = TrackRoles.IsDrum(role) || role == TrackRole.Loop;
        var bass = rhythmic || role == TrackRole.Bass;
        var melodic = role is TrackRole.Chords or TrackRole.Keys or TrackRole.Pad or TrackRole.Atmos or TrackRole.Granular or TrackRole.Fx or TrackRole.Guitar;

        return genre switch
        {
            // Techno opens on the floor — kick, hats, percussion, loops and the atmosphere.
            ArrangeGenre.Techno => kind switch
            {
                SectionKind.Intro => role is TrackRole.Kick or TrackRole.Hats or TrackRole.Cymbal or TrackRole.Perc or TrackRole.Drums or TrackRole.Loop or TrackRole.Atmos or TrackRole.Fx,
                SectionKind.Build => role is not (TrackRole.Lead or TrackRole.Vocal),
                SectionKind.Break => !bass && role != TrackRole.Vocal,
                SectionKind.Groove => role != TrackRole.Vocal,
                _ => rhythmic || role is TrackRole.Bass or TrackRole.Fx,
            },
            // House carries its whole groove by the Groove and lets the bass go out on a break.
            ArrangeGenre.House => kind switch
            {
                SectionKind.Intro => rhythmic || role is TrackRole.Chords or TrackRole.Keys or TrackRole.Fx,
                SectionKind.Build => role != TrackRole.Lead,
                SectionKind.Break => !bass && role != TrackRole.Lead,
                SectionKind.Groove => role != TrackRole.Lead,
                _ => rhythmic || role is TrackRole.Bass or TrackRole.Chords or TrackRole.Keys,
            },
            // Trance rolls with arps from the first beat and breathes on the pad.
            ArrangeGenre.Trance => kind switch
            {
                SectionKind.Intro => role is TrackRole.Kick or TrackRole.Hats or TrackRole.Cymbal or TrackRole.Drums or TrackRole.Loop or TrackRole.Arp or TrackRole.Pad or TrackRole.Atmos or TrackRole.Fx,
                SectionKind.Build => role != TrackRole.Vocal,
                SectionKind.Break => !bass,
                SectionKind.Groove => role is not (TrackRole.Lead or TrackRole.Vocal),
                _ => role is TrackRole.Kick or TrackRole.Hats or TrackRole.Cymbal or TrackRole.Drums or TrackRole.Loop or TrackRole.Bass or TrackRole.Arp or TrackRole.Pad or TrackRole.Atmos or TrackRole.Fx,
            },
            // Bass music opens without kick and snare — the floor comes in with the Build.
            ArrangeGenre.BassMusic => kind switch
            {
                SectionKind.Intro => role is TrackRole.Hats or TrackRole.Cymbal or TrackRole.Perc or TrackRole.Loop or TrackRole.Pad or TrackRole.Atmos or TrackRole.Fx,
                SectionKind.Build => role is not (TrackRole.Lead or TrackRole.Vocal),
                SectionKind.Break => !bass,
                SectionKind.Groove => role is not (TrackRole.Lead or TrackRole.Vocal),
                _ => rhythmic || role is TrackRole.Bass or TrackRole.Pad or TrackRole.Atmos or TrackRole.Fx,
            },
            // Pop and hip-hop: the melody carries every part, the lead sits out the verse.
            ArrangeGenre.Song => kind switch
            {
                SectionKind.Intro => melodic || role is TrackRole.Hats or TrackRole.Perc or TrackRole.Drums or TrackRole.Loop or TrackRole.Fx,
                SectionKind.Build => true,
                SectionKind.Break => !bass,
                SectionKind.Groove => role != TrackRole.Lead,
                _ => melodic || role is TrackRole.Hats or TrackRole.Drums or TrackRole.Loop or TrackRole.Vocal,
            },
            // Ambient and cinematic: the pad and the atmosphere carry the intro and the outro.
            ArrangeGenre.Ambient => kind switch
            {
                SectionKind.Intro => role is TrackRole.Keys or TrackRole.Pad or TrackRole.Atmos or TrackRole.Fx,
                SectionKind.Build => role is not TrackRole.Vocal,
                SectionKind.Break => !bass,
                SectionKind.Groove => true,
                _ => role is TrackRole.Pad or TrackRole.Atmos or TrackRole.Fx,
            },
            // The default — Psytrance, the pattern the structure was tuned on.
            _ => kind switch
            {
                SectionKind.Intro => role is TrackRole.Kick or TrackRole.Hats or TrackRole.Cymbal or TrackRole.Drums or TrackRole.Loop or TrackRole.Pad or TrackRole.Atmos or TrackRole.Fx,
                SectionKind.Build => role is not (TrackRole.Lead or TrackRole.Vocal),
                SectionKind.Break => !bass,
                SectionKind.Groove => role is not (TrackRole.Lead or TrackRole.Vocal),
                _ => role is TrackRole.Kick or TrackRole.Hats or TrackRole.Cymbal or TrackRole.Drums or TrackRole.Loop or TrackRole.Bass or TrackRole.Chords or TrackRole.Keys or TrackRole.Pad or TrackRole.Atmos or TrackRole.Fx,
            },
        };
    }

    /// <summary>
    /// A part's place when the sections stagger: the atmosphere and the pads
    /// first, then drums and percussion, the bass, the chords, and the lead
    /// and the vocal last.
    /// </summary>
    public static int Rank(TrackRole role) => Rank(role, ArrangeGenre.Psytrance);

    /// <summary>
    /// A part's place when the sections stagger, by genre: in house and techno
    /// the kick comes in right after the atmosphere, in a song the chords,
    /// the keys and the guitar do.
    /// </summary>
    public static int Rank(TrackRole role, ArrangeGenre genre)
    {
        // Roles not listed, such as Guitar, Synth and Mix, rank 8, just before lead and vocal.
        // Rank 8 is skipped by the lead and vocal, so those two always come last.
        var rank = role switch
        {
            TrackRole.Atmos => 0,
            TrackRole.Pad or TrackRole.Fx => 1,
            TrackRole.Drums or TrackRole.Loop => 2,
            TrackRole.Hats or TrackRole.Cymbal => 3,
            TrackRole.Kick => 4,
            TrackRole.Snare or TrackRole.Clap or TrackRole.Toms or TrackRole.Perc => 5,
            TrackRole.Bass => 6,
            TrackRole.Arp or TrackRole.Chords or TrackRole.Keys => 7,
            TrackRole.Lead or TrackRole.Vocal => 9,
            _ => 8,
        };
        // The && binds tighter than "or" inside the pattern, and the "is" pattern groups
        // House/Techno, so this moves only the kick, and only in those two genres.
        if (genre is ArrangeGenre.House or ArrangeGenre.Techno && role == TrackRole.Kick) rank = 1;   // the floor's kick comes in early
        // Guitar's base rank is 8, so in a song it jumps furthest forward.
        if (genre == ArrangeGenre.Song && role is TrackRole.Chords or TrackRole.Keys or TrackRole.Guitar) rank = 1;   // the harmony carries the song
        return rank;
    }

    /// <summary>The lengths a source keeps — or, when a song is asked for, the fit that lands on it.</summary>
    public static IReadOnlyList<(string Name, SectionKind Kind, double Bars)> Scale(SongStructure structure, double sourceBars, double? targetBars)
    {
        // Every pinned part takes sourceBars, so a zero or negative source would make the fit
        // meaningless.
        if (sourceBars <= 0) throw new ArgumentException("The source must be at least one bar long.");
        var parts = structure.Parts.Select(p => (p.Name, Kind: KindOf(p.Name), p.Bars)).ToList();

        // The part the source revolves around keeps its length.
        var driver = parts.Any(p => p.Kind == SectionKind.Drop) ? SectionKind.Drop : parts.Any(p => p.Kind == SectionKind.Groove) ? SectionKind.Groove : (SectionKind?)null;
        // With no Drop and no Groove, the single longest part is pinned instead. On equal lengths
        // the first one wins. This throws when the structure has no parts.
        var fixedIndexes = driver is { } k ? parts.Select((p, i) => (p, i)).Where(x => x.p.Kind == k).Select(x => x.i).ToHashSet() : [parts.Select((p, i) => (p, i)).OrderByDescending(x => x.p.Bars).First().i];

        var ideal = new double[parts.Count];
        var factor = 1.0;
        if (targetBars is { } target)
        {
            // The pinned parts take sourceBars each. The rest of the target is shared in
            // proportion among the others. A negative slack is clamped to 0, which leaves the
            // unpinned parts to the MinSectionBars floor.
            var slack = target - fixedIndexes.Count * sourceBars;
            var fillable = parts.Select((p, i) => (p, i)).Where(x => !fixedIndexes.Contains(x.i)).Sum(x => x.p.Bars);
            // When every part is pinned, or the free parts have no bars, the factor stays 1.
            factor = fillable > 0 ? Math.Max(0, slack) / fillable : 1;
        }
        for (var i = 0; i < parts.Count; i++) ideal[i] = fixedIndexes.Contains(i) ? sourceBars : parts[i].Bars * factor;

        // No orphan bars — a fraction of a bar hears as an arrangement edit.
        var bars = parts.Select((p, i) => fixedIndexes.Contains(i) ? sourceBars : Math.Max(MinSectionBars, Math.Round(ideal[i] / MinSectionBars) * MinSectionBars)).ToArray();

        if (targetBars is { } land)
        {
            var free = Enumerable.Range(0, parts.Count).Where(i => !fixedIndexes.Contains(i)).ToList();
            // Nudges free parts one 4-bar block at a time until the total is within 2 bars of the
            // target. The guard caps this at 4 passes per part, so rounding can never loop
            // forever.
            for (var guard = 0; guard < parts.Count * 4 && free.Count > 0; guard++)
            {
                var off = land - bars.Sum();
                if (Math.Abs(off) < MinSectionBars / 2) break;
                // A short total grows the part furthest below its ideal length. Ties go to the
                // earliest part.
                if (off > 0) bars[free.OrderByDescending(i => ideal[i] - bars[i]).ThenBy(i => i).First()] += MinSectionBars;
                else
                {
                    // A long total shrinks the part furthest above its ideal, but never below
                    // MinSectionBars. If no part can shrink, the loop stops even though the total
                    // is still over.
                    var i = free.Where(i => bars[i] > MinSectionBars).OrderByDescending(i => bars[i] - ideal[i]).ThenBy(i => i).FirstOrDefault(-1);
                    if (i < 0) break;
                    bars[i] -= MinSectionBars;
                }
            }
        }
        return parts.Select((p, i) => (p.Name, p.Kind, Bars: bars[i])).ToList();
    }

    /// <summary>
    /// A section's staggering by genre: which layers start staggered (build
    /// lead-ins) and which leave early (a thinning outro), in beats within the
    /// section — 0 and the section's length leave a layer untouched.
    /// </summary>
    public static (double[] StartBeats, double[] EndBeats) Staggering(SectionKind kind, double sectionBeats, IReadOnlyList<(int Index, TrackRole Role, bool HasContent)> layers, double beatsPerBar, bool progressive, ArrangeGenre genre = ArrangeGenre.Psytrance)
    {
        var start = new double[layers.Count];
        var end = Enumerable.Repeat(sectionBeats, layers.Count).ToArray();
        // Only a progressive Build or Outro staggers. Every other section returns starts of 0 and
        // ends at the section length, which leaves all layers untouched.
        if (!progressive || kind is not (SectionKind.Build or SectionKind.Outro)) return (start, end);

        var step = PhraseBars * beatsPerBar;
        // Number of 8-bar phrases the section spans, rounded up and never below 1. The small
        // epsilon stops a length that is a whole number of phrases, but carries float noise, from
        // gaining an extra step. Example: 4/4 gives step = 32 beats. 64 beats gives 2 steps, and
        // 65 beats gives 3.
        var steps = Math.Max(1, (int)Math.Ceiling(sectionBeats / step - 1e-9));  // arriving steps a Build lead-in has
        var contributing = layers.Where(l => l.HasContent).ToList();
        // With one layer or none there is nothing to stagger, so every layer keeps the full
        // section.
        if (contributing.Count <= 1) return (start, end);

        int order(TrackRole r) => Rank(r, genre);
        if (kind == SectionKind.Build)
        {
            // The layers arrive phrase by phrase in the order of their rank.
            var byRank = contributing.OrderBy(l => order(l.Role)).ThenBy(l => l.Index).ToList();
            for (var i = 0; i < byRank.Count; i++)
                start[byRank[i].Index] = Math.Min(sectionBeats - beatsPerBar, (int)Math.Floor((double)i * steps / byRank.Count) * step);
        }
        else  // outro — the mix comes down
        {
            // Descending — the lead and the vocal leave first, the atmosphere
            // stays longest. Every layer keeps at least one step of time.
            var ranked = contributing.OrderByDescending(l => order(l.Role)).ThenBy(l => l.Index).ToList();
            for (var j = 0; j < ranked.Count; j++)
                end[ranked[j].Index] = Math.Min(sectionBeats, Math.Max(step, (int)Math.Floor((j + 1.0) * steps / ranked.Count) * step));
        }
        return (start, end);
    }
}
