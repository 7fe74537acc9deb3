/*
 * Compares each stem of a reference song with the project's tracks of the same role and turns the
 * gaps into mix findings with ready fixes. Pair measures one stem: its loudness share of the mix,
 * its per-band tone and its stereo correlation, each against the reference stem. Find then walks
 * the compared stems and yields up to three findings per stem (level, tone, width), plus a
 * "missing" finding when the project has no audible part. Each fix touches only unlocked tracks,
 * and the EQ and width fixes start from each track's current EQ and width.
 */
using System.Globalization;

namespace AlsaFen.Core.AutoMix;

/// Each stem of a reference song against the project's tracks of the same role: level, tone and stereo width.
public static class AutoMixReferenceStems {
    /// <summary>
    /// Smallest level gap, in dB of mix share, that gives a level finding.
    /// </summary>
    public const double LevelDb = 1.5;
    public const double ToneDb = 3.0;
    public const double WidthDelta = 0.15;
    /// <summary>
    /// The EQ moves only this fraction of a band's gap: a 5 dB gap gives a 3.5 dB correction.
    /// </summary>
    public const double ToneShare = 0.7;
    public const double MaxLevelFixDb = 9.0;
    public const double MaxToneFixDb = 6.0;
    /// <summary>
    /// Band power shares under this (0.3 %) are left out of the tone comparison, so near-empty
    /// bands cannot produce huge dB gaps.
    /// </summary>
    public const double MinBandShare = 0.003;
    /// <summary>
    /// A reference stem more than 30 LU under its own mix is too faint to report as missing here.
    /// </summary>
    public const double AbsentLu = -30.0;
    public const double WiderFactor = 1.4;
    public const double NarrowerFactor = 0.7;
    public const string EqName = "Auto Mix Reference EQ";

    /// <summary>
    /// Skips band 0 for vocals and band 5 for bass; through EqBands these map to the 60 Hz shelf
    /// and the 8 kHz band.
    /// </summary>
    private static bool Compared(string stem, int band)
        => !(stem == "Vocals" && band == 0) && !(stem == "Bass" && band == 5);

    /// <summary>
    /// Formats with the invariant culture, so numbers in ids and texts always use "." whatever the
    /// machine's locale.
    /// </summary>
    private static string T(System.FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Power share to dB: a share of 0.1 gives -10 dB. The 1e-12 floor keeps a zero share at -120
    /// dB instead of negative infinity.
    /// </summary>
    private static double Share(double share) => 10 * Math.Log10(Math.Max(share, 1e-12));

    public static AutoMixStemPair Pair(string stem, string ours, IReadOnlyList<ulong> tracks,
                                       AutoMixStemMeasure mine, double ourMixLufs,
                                       AutoMixStemMeasure theirs, double theirMixLufs)
    {
        // theirs is read before the null check, so only mine may be null.
        int n = theirs.BandShares.Length;
        // With no usable measure on either side, every value is NaN, and Find then skips level,
        // tone and width.
        if (mine is null || mine.IsSilent || theirs.IsSilent)
            return new AutoMixStemPair(stem, ours, tracks, mine, theirs,
                double.NaN, Enumerable.ToArray(Enumerable.Repeat(double.NaN, n)), double.NaN);
        // Each stem is taken relative to its own mix, so the songs' overall loudness cancels. Ours
        // -20 in a -14 mix is -6, theirs -18 in a -10 mix is -8, so level is +2: ours 2 dB louder.
        double level = mine.Lufs - ourMixLufs - (theirs.Lufs - theirMixLufs);
        double[] tone = Enumerable.ToArray(Enumerable.Select(Enumerable.Range(0, n), b =>
            Compared(stem, b) && mine.BandShares[b] >= MinBandShare && theirs.BandShares[b] >= MinBandShare
                ? Share(mine.BandShares[b]) - Share(theirs.BandShares[b])
                : double.NaN));
        // Positive when the reference is more correlated (narrower) than ours; Find reads a
        // negative value as ours being too narrow.
        double width = double.IsFinite(mine.Correlation) && double.IsFinite(theirs.Correlation)
            ? theirs.Correlation - mine.Correlation
            : double.NaN;
        return new AutoMixStemPair(stem, ours, tracks, mine, theirs, level, tone, width);
    }

    /// The stem model's four groups, in order, with the project roles each one gathers.
    public static readonly IReadOnlyList<(string Group, string Name, AutoMixRole[] Roles)> Groups =
        new (string, string, AutoMixRole[])[]
        {
            ("Drums", "Drums", new[] { AutoMixRole.Kick, AutoMixRole.Snare, AutoMixRole.Hats, AutoMixRole.Percussion, AutoMixRole.Drums }),
            ("Bass", "Bass", new[] { AutoMixRole.Bass }),
            ("Other", "Music and FX", new[] { AutoMixRole.Music, AutoMixRole.Pad, AutoMixRole.Lead, AutoMixRole.Atmos, AutoMixRole.FX, AutoMixRole.Other }),
            ("Vocals", "Vocals", new[] { AutoMixRole.Vocal }),
        };

    /// The EQ's band for each meter band: band number, type, frequency, Q.
    public static readonly (int On, int Type, double Freq, double Q)[] EqBands =
    {
        (1, 2, 60, 0.71), (2, 3, 120, 0.90), (3, 3, 450, 1.0), (4, 3, 1400, 1.0), (5, 3, 4000, 1.0), (8, 5, 8000, 0.71),
    };

    /// Level, tone and width against each stem.
    public static IEnumerable<AutoMixFinding> Find(
        AutoMixStemComparison comparison, IReadOnlyList<AutoMixStem> heard,
        Func<ulong, bool> locked, Func<ulong, (ulong DeviceId, IReadOnlyDictionary<string, double> Params)?> eqOf,
        Func<ulong, double?> widthOf)
    {
        string reference = comparison.Reference;
        // Stems are handled independently; a stem can yield up to three findings, or one "missing"
        // finding.
        foreach (AutoMixStemPair pair in comparison.Stems) {
            string st = pair.Stem.ToLowerInvariant();
            List<AutoMixStem> tracks = Enumerable.ToList(Enumerable.Where(heard, s => pair.Tracks.Contains(s.TrackId)));
            List<AutoMixStem> free = Enumerable.ToList(Enumerable.Where(tracks, s => !locked(s.TrackId)));
            double theirDelta = pair.Theirs.Lufs - comparison.TheirMixLufs;

            // With no audible part of our own, the stem is never compared, whether or not a
            // missing finding is given.
            if (pair.Mine is null || pair.Mine.IsSilent) {
                if (!pair.Theirs.IsSilent && theirDelta > AbsentLu) {
                    yield return new AutoMixFinding($"refstem:{st}:missing", AutoMixFindingKind.Balance, 0.2,
                        T($"{reference} has {st} ({theirDelta:0} LU under its mix); nothing here plays {pair.Ours.ToLowerInvariant()}"),
                        T($"The stem model heard {st} in the reference, and no track of the project has a {pair.Ours} role. If one plays that part, give it the role in Tracks and Plan and compare again."),
                        Array.Empty<ulong>(), Array.Empty<AutoMixFix>());
                }
                continue;
            }

            string part = tracks.Count == 1 ? tracks[0].Name : T($"{pair.Ours} ({tracks.Count} tracks)");

            if (double.IsFinite(pair.Level) && Math.Abs(pair.Level) >= LevelDb) {
                double move = -pair.Level;
                // Headroom to +6 dB on the fullest free fader caps any raise, so no fader passes
                // +6. With no free tracks the cap is 0, but no fix is built anyway.
                double minFader = free.Count == 0 ? 0 : Enumerable.Min(free, s => 6 - s.FaderDb);
                // Clamped to ±9 dB and rounded to 0.5 dB steps. Level -4 with a fader at +3 gives
                // move +4, capped to 3.
                move = Math.Round(Math.Clamp(move, -MaxLevelFixDb, Math.Min(MaxLevelFixDb, Math.Max(0, minFader))) * 2, MidpointRounding.AwayFromZero) / 2;
                var fixes = new List<AutoMixFix>();
                // The finding is still yielded without fixes when every track is locked or the
                // move rounds under 0.5 dB.
                if (free.Count > 0 && Math.Abs(move) >= 0.5) {
                    fixes.Add(new AutoMixFix("level", T($"{(move > 0 ? "Raise" : "Lower")} {part} by {Math.Abs(move):0.0} dB"),
                        "Every track of the part by the same amount: the balance inside it stays, only its place in the mix moves. A track under volume automation keeps its ride, the whole envelope moves.",
                        Enumerable.Select(free, s => s.FaderAutomated
                            ? new AutoMixOffsetVolume(s.TrackId, move)
                            : (AutoMixAction)new AutoMixSetFader(s.TrackId, Math.Round(s.FaderDb + move, 1))).ToArray()));
                }
                // Severity grows with the gap and tops out at 0.6: a 4.5 dB gap gives 0.25 + 3/12
                // = 0.5.
                yield return new AutoMixFinding($"refstem:{st}:level", AutoMixFindingKind.Balance, Math.Min(0.6, 0.25 + (Math.Abs(pair.Level) - LevelDb) / 12),
                    T($"{pair.Ours} {Math.Abs(pair.Level):0.0} dB {(pair.Level > 0 ? "louder" : "quieter")} in the mix than {reference}'s {st}"),
                    T($"Ours {pair.Mine.Lufs - comparison.OurMixLufs:+0.0;−0.0} LU against the whole mix, the reference's {st} {theirDelta:+0.0;−0.0} LU against its own: the share of the mix, not how loud the songs are. Moving one part moves the others' share a little too, so compare again after a fix.")
                    ,
                    Enumerable.ToList(Enumerable.Select(tracks, s => s.TrackId)),
                    fixes);
            }

            List<int> off = Enumerable.ToList(Enumerable.Where(Enumerable.Range(0, pair.Tone.Length),
                b => double.IsFinite(pair.Tone[b]) && Math.Abs(pair.Tone[b]) >= ToneDb));
            if (off.Count > 0) {
                // Per-band correction is the opposite of the gap, scaled by ToneShare, clamped to
                // ±6 and rounded to 0.5 dB: gap +10 gives -7, clamped to -6.
                var therBand = Enumerable.ToDictionary(off, b => b,
                    b => Math.Round(Math.Clamp(-pair.Tone[b] * ToneShare, -MaxToneFixDb, MaxToneFixDb) * 2, MidpointRounding.AwayFromZero) / 2);
                var acts = new List<AutoMixAction>();
                foreach (AutoMixStem s in free) {
                    var add = new Dictionary<string, double>();
                    var before = eqOf(s.TrackId);
                    foreach (var (b, delta) in Enumerable.Where(therBand, kv => Math.Abs(kv.Value) >= 0.5)) {
                        var (on, type, freq, q) = EqBands[b];
                        // Corrections add to a band the existing EQ already has switched on; an
                        // off band starts from 0 dB.
                        double gain = before is { } x && x.Params.GetValueOrDefault($"b{on}_on") >= 0.5 ? x.Params.GetValueOrDefault($"b{on}_gain") : 0;
                        add[$"b{on}_on"] = 1;
                        add[$"b{on}_type"] = type;
                        add[$"b{on}_freq"] = freq;
                        add[$"b{on}_q"] = q;
                        // The final gain stays within ±12 dB whatever the existing gain was.
                        add[$"b{on}_gain"] = Math.Clamp(Math.Round(gain + delta, 1), -12, 12);
                    }
                    if (add.Count == 0) continue;
                    // A track without an EQ gets a new eq8 with only the corrected bands set;
                    // otherwise each parameter is written on the existing device.
                    if (before is null) acts.Add(new AutoMixAddDevice(s.TrackId, "eq8", EqName, add));
                    else acts.AddRange(Enumerable.Select(add, p => (AutoMixAction)new AutoMixSetDeviceParam(s.TrackId, before.Value.DeviceId, p.Key, p.Value)));
                }
                string changed = string.Join(", ", Enumerable.Select(Enumerable.Where(therBand, kv => Math.Abs(kv.Value) >= 0.5),
                    kv => T($"{AutoMixBands.Names[kv.Key]} {kv.Value:+0.0;−0.0} dB")));
                string therBands = string.Join(", ", Enumerable.Select(off, b => T($"{AutoMixBands.Names[b]} {Math.Abs(pair.Tone[b]):0.0} dB {(pair.Tone[b] > 0 ? "more" : "less")}")));
                // Severity follows the worst band and tops out at 0.5: a worst gap of 7 dB gives
                // 0.2 + 4/20 = 0.4.
                yield return new AutoMixFinding($"refstem:{st}:tone", AutoMixFindingKind.Tone, Math.Min(0.5, 0.2 + (Enumerable.Max(off, b => Math.Abs(pair.Tone[b])) - ToneDb) / 20),
                    T($"{pair.Ours} against {reference}'s {st}: {therBands}"),
                    T($"Each band's share of the part's own power, ours against the reference's stem: the tone of the part, whatever its level. A band either has under {0.3:0.#} % of is left out.") + T($" The EQ goes {ToneShare * 100:0} % of the way, at most {MaxToneFixDb:0} dB a band."),
                    Enumerable.ToList(Enumerable.Select(tracks, s => s.TrackId)),
                    acts.Count == 0 ? Array.Empty<AutoMixFix>() : new[] { new AutoMixFix("tone", T($"EQ {part}: {changed}"), T($"An {EqName} on each track of the part (its own bands moved on if it has one): the part takes the reference stem's balance."), acts) });
            }

            if (double.IsFinite(pair.Width) && Math.Abs(pair.Width) >= WidthDelta) {
                // A negative value means the reference is less correlated than ours, so our part
                // must be widened.
                bool wider = pair.Width < 0;
                // Only tracks whose width widthOf can report take part.
                var hit = Enumerable.ToList(Enumerable.Where(Enumerable.Select(free, s => (s.TrackId,
                    Width: widthOf(s.TrackId))), x => x.Width is not null));
                double factor = wider ? WiderFactor : NarrowerFactor;
                // Widening starts from at least 0.2, so a width of 0 becomes 0.28 rather than
                // staying 0. Results are clamped to 0–2: width 1.0 widens to 1.4 or narrows to
                // 0.7, and 1.6 widens only to 2.
                var acts = Enumerable.ToList(Enumerable.Where(Enumerable.Select(hit, x =>
                    (AutoMixAction)new AutoMixSetPlace(x.TrackId, null, null, null, Math.Round(Math.Clamp(Math.Max(x.Width!.Value, wider ? 0.2 : 0) * factor, 0, 2), 2))),
                    a => { double? b = ((AutoMixSetPlace)a).Width; double? c = widthOf(a.TrackId); return b != c; }));
                // Severity tops out at 0.4: a correlation gap of 0.35 gives 0.15 + 0.2/2 = 0.25.
                yield return new AutoMixFinding($"refstem:{st}:width", AutoMixFindingKind.Width, Math.Min(0.4, WidthDelta + (Math.Abs(pair.Width) - WidthDelta) / 2),
                    T($"{pair.Ours} {(wider ? "narrower" : "wider")} than {reference}'s {st} (correlation {pair.Mine.Correlation:0.00} against {pair.Theirs.Correlation:0.00})"),
                    T($"The stereo correlation of the part's sum against the reference stem's: 1 is mono, 0 as wide as unrelated sides.")
                    + (acts.Count == 0 ? T($" The tracks have no Mix Space to widen or narrow them: pan, a stereo source or a Stereo Imager does it.") : ""),
                    Enumerable.ToList(Enumerable.Select(tracks, s => s.TrackId)),
                    acts.Count == 0 ? Array.Empty<AutoMixFix>() : new[] { new AutoMixFix("width", T($"{(wider ? "Widen" : "Narrow")} {part} in Mix Space ×{factor:0.0#}"), "Each track's Mix Space width, the place and distance as they are.", acts) });
            }
        }
    }
}
