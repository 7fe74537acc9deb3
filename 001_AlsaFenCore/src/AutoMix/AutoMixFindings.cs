using AlsaFen.Core.External;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The problems that can be proven from the measured mix, and the fixes
/// that answer them.
/// </summary>
/// <remarks>
/// A finding carries its evidence as numbers in its text. Its fixes move faders or volume
/// envelopes, change a track's place in Mix Space, or add a device at the end of a track's chain.
/// </remarks>
public static class AutoMixFindings
{
    public const string DuckDeviceName = "Auto Mix Duck";
    public const string DipDeviceName = "Auto Mix Dip";
    public const string LowCutDeviceName = "Auto Mix Low Cut";
    public const string ShelfDeviceName = "Auto Mix Shelf";

    /// <summary>The attack of the low-end duck, in ms.</summary>
    public const double HardDuckAttackMs = 0.1;
    /// <summary>How far a role has to be off before its balance is a finding.</summary>
    public const double BalanceThresholdDb = 2;

    /// <summary>The score a pair has to reach before its conflict is a finding.</summary>
    public const double ConflictScore = 0.35;

    /// <summary>
    /// The score a conflict in the low bands between two low roles has to reach.
    /// </summary>
    public const double LowEndScore = 0.3;
    public const double NarrowWidth = 0.3;
    public const double MonoDropDb = 3;

    /// <summary>The width a track that loses level in mono is narrowed to.</summary>
    public const double MonoWidth = 0.6;
    /// <summary>How far above the target's strongest band the low-end duck's shelf sits.</summary>
    public const double DuckLowsOverBass = 2.5;
    /// <summary>The range the low-end duck's shelf frequency is held in.</summary>
    public const double DuckLowsMinHz = 120;
    public const double DuckLowsMaxHz = 300;
    /// <summary>How much louder a track on a farther plane has to be than a nearer one
    /// before it is a finding.</summary>
    public const double DepthOverDb = 3;
    /// <summary>The share of the time two tracks have to sound together in a band.</summary>
    public const double DepthTogether = 0.3;
    /// <summary>Bands more than this under a track's loudest band are not compared.</summary>
    public const double DepthMainBandDb = 12;
    public const double QuietThresholdDb = 3;
    public const double MoveApartDegrees = 12;
    public const double CompressorRatio = 4;
    public const double RegularRelease = 500;
    public const double ShortRelease = 200;

    /// <summary>The share of lows a track needs before its wide lows are judged.</summary>
    public const double OtherLowShare = 0.25;
    /// <summary>The low correlation under which lows count as wide.</summary>
    public const double OtherLowCorrelation = 0.5;
    /// <summary>Where the mono-lows fix crosses over when the role sets no frequency.</summary>
    public const double OtherMonoHz = 120;

    /// <summary>
    /// Formats with the invariant culture, so the texts are the same everywhere, and writes
    /// minus signs as the typographic minus.
    /// </summary>
    private static string T(FormattableString s) =>
        s.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace('-', '−');

    /// <summary>
    /// The stable half of a finding's id: the pair in ascending order, not in the measure's order.
    /// </summary>
    private static string Pair(ulong a, ulong b) => a < b ? $"{a}:{b}" : $"{b}:{a}";

    /// <summary>
    /// The proven problems and their fixes, most serious first.
    /// </summary>
    public static List<AutoMixFinding> Find(AutoMixListening listening,
        IReadOnlyDictionary<ulong, AutoMixRole> roles,
        AutoMixTemplate template, AutoMixPlan plan, IReadOnlyList<AutoMixConflict> conflicts,
        Func<ulong, TrackModel?> track, Func<ulong, AutoMixPlace> place)
    {
        var found = new List<AutoMixFinding>();
        // ToDictionary throws on a track id that appears twice among the stems.
        var stems = listening.Stems.ToDictionary(s => s.TrackId);
        var style = template.Style;

        // Low cuts first, and known to the conflicts: a low-band conflict of a track the
        // cut already answers is not raised again.
        var cuts = LowCuts(listening, roles, style, conflicts, track).ToList();
        var cut = cuts.SelectMany(f => f.Tracks).ToHashSet();

        // Severity decides the final order, so the order findings are added in matters only for
        // the balance findings that Depth reads.
        if (Headroom(listening, template) is { } headroom) found.Add(headroom);

        foreach (var c in conflicts)
            if (Conflict(c, stems, roles, style, track, place, cut) is { } conflict) found.Add(conflict);

        // Depth knows the balance findings, so a track whose fader balance already lowers
        // is not also a depth problem.
        {
            var balance = Balance(listening, plan).ToList();
            found.AddRange(balance);
            found.AddRange(Depth(stems, plan, balance, track));
        }

        found.AddRange(Bright(listening, roles, plan, track));
        found.AddRange(cuts);
        found.AddRange(WideLows(listening, roles, style, place, track));
        found.AddRange(MonoDrop(listening, roles, place));
        if (Space(listening, plan, track) is { } space) found.Add(space);

        // Stable: the same mix lists its findings in the same order.
        return found.OrderByDescending(f => f.Severity).ThenBy(f => f.Kind).ThenBy(f => f.Id, StringComparer.Ordinal).ToList();
    }

    // ---------- loudness ----------

    /// <summary>
    /// A mix that is too loud, or too quiet with room to get louder, in one proven finding.
    /// The fix moves every fader by the same amount, and never raises a fader past +6 dB.
    /// </summary>
    private static AutoMixFinding? Headroom(AutoMixListening listening, AutoMixTemplate template)
    {
        var mix = listening.Mix;
        var free = listening.Stems.ToList();
        static IReadOnlyList<AutoMixAction> Move(List<AutoMixStem> stems, double db) =>
            stems.Select(s => s.FaderAutomated
                ? (AutoMixAction)new AutoMixOffsetVolume(s.TrackId, db)
                : new AutoMixSetFader(s.TrackId, Decibels.Clamp(s.FaderDb + db))).ToList();
        // With no stems there is no fader to move, so loudness is never judged.
        if (free.Count == 0) return null;

        // A trim under half a decibel is not worth a finding.
        var over = mix.TruePeakDb + template.HeadroomDb;
        // over is positive when the true peak sits closer to 0 dBTP than the template's headroom
        // allows. Above 0 dBTP the finding is a clip at severity 1.0.
        if (over > 0.5)
            return new AutoMixFinding("headroom", AutoMixFindingKind.Headroom,
                mix.TruePeakDb > 0 ? 1.0 : 0.8,
                mix.TruePeakDb > 0
                    ? T($"The mix clips: true peak {mix.TruePeakDb:+0.0;-0.0} dBTP")
                    : T($"Too little headroom: {mix.HeadroomDb:0.0} dB"),
                T($"{template.Name} leaves {template.HeadroomDb:0} dB under 0 dBTP for mastering. The tracks add up to {mix.Lufs:0.0} LUFS."),
                free.Select(s => s.TrackId).ToList(),
                [new AutoMixFix("trim", T($"Lower all {free.Count} faders by {over:0.0} dB"),
                    $"Every fader moves by the same amount, so the balance stays.", Move(free, -over))], -1);

        // Raise only as far as the headroom and the faders' +6 dB ceiling allow.
        var room = Math.Min(-over, free.Where(s => !s.FaderAutomated).Select(s => 6 - s.FaderDb).DefaultIfEmpty(6).Min());
        var raise = Math.Min(template.MixLufs - mix.Lufs, room);
        // The raise is offered only when the mix is at least 6 LU under the target and at least 3
        // dB of raise fits. A mix 8 LU quiet with 2 dB of room is not reported.
        if (template.MixLufs - mix.Lufs < 6 || raise < 3) return null;
        return new AutoMixFinding("headroom", AutoMixFindingKind.Headroom, 0.3,
            T($"The mix is quiet: {mix.Lufs:0.0} LUFS"),
            T($"{template.Name} aims at {template.MixLufs:0} LUFS before mastering, and there is {mix.HeadroomDb:0.0} dB of headroom."),
            free.Select(s => s.TrackId).ToList(),
            [new AutoMixFix("trim", T($"Raise all {free.Count} faders by {raise:0.0} dB"),
                $"Every fader moves by the same amount, so the balance stays.", Move(free, raise))], -1);
    }

    // ---------- fights ----------

    /// <summary>
    /// One pair that sounds together, with the fixes whose evidence is the two tracks'
    /// metering &mdash; never rule-token matching.
    /// </summary>
    private static AutoMixFinding? Conflict(AutoMixConflict c, IReadOnlyDictionary<ulong, AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles, AutoMixStyle style,
        Func<ulong, TrackModel?> track, Func<ulong, AutoMixPlace> place, IReadOnlySet<ulong> cutTracks)
    {
        var back = roles[c.A];
        var other = roles[c.B];
        var low = c.Band <= 1;
        // A low-band conflict is dropped when either track already gets a low cut from LowCuts.
        // That is why the cuts are worked out before the conflicts.
        if (low && (cutTracks.Contains(c.A) || cutTracks.Contains(c.B))) return null;
        var (key, target) = KeyAndTarget(c, stems, roles);

        // A conflict in the low bands between two low roles is the low end, judged at its
        // own bar and answered with a duck first.
        var whole = low && LowRoles.Contains(back) && LowRoles.Contains(other);
        // A low end between two low roles only needs 0.3, while every other pair needs 0.35.
        if (c.Score < (whole ? LowEndScore : ConflictScore)) return null;

        var evidence = T($"They sound together {c.TimeShare * 100:0} % of the time at about the same level there ({c.LevelA:0} and {c.LevelB:0} dBFS), so neither is heard clearly.");
        var subject = $"{c.NameA} and {c.NameB} fight in {c.BandName} ({c.BandRange})";

        // The depth follows the pair's score, not the key's level.
        var depth = Depth(c.Score);
        var fixes = new List<AutoMixFix>();

        // A target that already has its duck or its dip for this key is not given another.
        var has = Has(track(target.TrackId), DuckDeviceName, key.TrackId)
                  || Has(track(target.TrackId), DipDeviceName, key.TrackId);

        if (whole && !has)
            fixes.Add(DucksLows(roles[key.TrackId], roles[target.TrackId], style)
                ? DuckLows(key, target, style)
                : Duck(key, target, depth));
        if (MoveApart(c, roles, stems, place, low) is { } apart) fixes.Add(apart);
        if (!has) fixes.Add(Dip(key, target, c.Band, depth));
        // Low conflicts get neither panning nor a step back. Their fixes can only be the duck and
        // the dip.
        if (!low && StepBack(target, roles[target.TrackId], key, style, place) is { } depthFix)
            fixes.Add(depthFix);
        // When the pair already has its device and cannot be moved apart or stepped back, nothing
        // is reported.
        if (fixes.Count == 0) return null;

        return new AutoMixFinding((whole ? "lowend" : "conflict") + ":" + Pair(c.A, c.B),
            whole ? AutoMixFindingKind.LowEnd : AutoMixFindingKind.Conflict,
            c.Score, subject, evidence, [key.TrackId, target.TrackId], fixes, c.Band);
    }

    /// <summary>
    /// The role priority that decides which track of a pair leads and which gives way.
    /// </summary>
    private static readonly AutoMixRole[] Priority =
    [
        AutoMixRole.Vocal, AutoMixRole.Kick, AutoMixRole.Snare, AutoMixRole.Lead,
        AutoMixRole.Drums, AutoMixRole.Bass, AutoMixRole.Music, AutoMixRole.Hats,
        AutoMixRole.Percussion, AutoMixRole.Pad, AutoMixRole.FX, AutoMixRole.Atmos,
        AutoMixRole.Other
    ];

    internal static readonly AutoMixRole[] LowRoles =
    [
        AutoMixRole.Kick, AutoMixRole.Bass, AutoMixRole.Drums, AutoMixRole.Snare, AutoMixRole.Percussion
    ];

    /// <summary>
    /// The track that has the sidechain and the one that ducks: role priority decides,
    /// and on a tie the first of the pair leads.
    /// </summary>
    internal static (AutoMixStem Key, AutoMixStem Target) KeyAndTarget(AutoMixConflict c,
        IReadOnlyDictionary<ulong, AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles)
    {
        // A role not in Priority returns −1 and so would lead. On equal priority, A leads.
        var aFirst = Array.IndexOf(Priority, roles[c.A]) <= Array.IndexOf(Priority, roles[c.B]);
        return aFirst ? (stems[c.A], stems[c.B]) : (stems[c.B], stems[c.A]);
    }

    /// <summary>
    /// A duck depth from the pair's score: 2 + 4 × score dB, rounded and held between
    /// 3 and 6 dB.
    /// </summary>
    internal static double Depth(double score) => Math.Clamp(Math.Round(2 + 4 * score), 3, 6);

    /// <summary>
    /// Whether the track already carries a device of this name keyed by this track, so a
    /// pair that is asked about again gets nothing twice.
    /// </summary>
    internal static bool Has(TrackModel? track, string name, ulong key) =>
        track?.Devices.Any(d => d.Name == name && d.Sidechain?.SourceTrackId == key) == true;

    /// <summary>
    /// A <em>compressor</em> on the target keyed by the other track: 4:1, 1 ms attack, and a
    /// release of <paramref name="releaseOverHits"/> over the key's hits per second (40–300 ms,
    /// 120 ms when it has none). The fader stays where it is.
    /// </summary>
    internal static AutoMixFix Duck(AutoMixStem key, AutoMixStem target, double duck, double releaseOverHits = RegularRelease)
    {
        // The key is gained so that its peak sits at 0 dB; the threshold sits half its
        // crest below that, and lower still the deeper the duck.
        var peak = key.Features.PeakDb - key.FaderDb;
        var keyGain = Math.Clamp(-peak, -24, 24);
        // The threshold is the key's fader-free peak after the key gain, less half the crest, less
        // 4/3 of the depth. With a peak of −6 dB the gain is +6 and the peak sits at 0; a crest of
        // 12 dB and a 4 dB duck give −6 − 5.3 ≈ −11.3 dB. A peak beyond ±24 dB is only partly
        // corrected by the key gain.
        var threshold = Math.Clamp(peak + keyGain - key.Features.CrestDb / 2 - duck * 4 / 3, -60, 0);
        var hits = key.Features.OnsetsPerSecond;
        // The upper bound is DuckLowsMaxHz, 300, used as milliseconds. At 4 hits per second a
        // release of 500 gives 125 ms.
        var release = hits > 0 ? Math.Clamp(releaseOverHits / hits, 40, DuckLowsMaxHz) : 120;
        return new AutoMixFix("duck",
            T($"Duck {target.Name} by {duck:0} dB when {key.Name} hits (sidechain)"),
            T($"A compressor on {target.Name} listens to {key.Name}: ratio {CompressorRatio:0}:1, attack 1 ms, release {release:0} ms."),
            [new AutoMixAddDevice(target.TrackId, "compressor", DuckDeviceName,
                new Dictionary<string, double>
                {
                    ["threshold"] = threshold,
                    ["ratio"] = CompressorRatio, ["attack"] = 1,
                    ["release"] = release, ["knee"] = 0
                }, key.TrackId, keyGain) { DepthDb = duck }]);
    }

    /// <summary>
    /// The low end's duck: a <em>Dynamic EQ</em> low shelf on the target keyed by the kick, at
    /// <see cref="DuckLowsOverBass"/> times the target's strongest band (held between
    /// <see cref="DuckLowsMinHz"/> and <see cref="DuckLowsMaxHz"/>), down by up to the style's
    /// kick/bass depth. Its threshold is set from the key's lowest bands; its release is
    /// <see cref="ShortRelease"/> over the key's hits per second. The fader stays where it is.
    /// </summary>
    internal static AutoMixFix DuckLows(AutoMixStem key, AutoMixStem target, AutoMixStyle style)
    {
        var depth = style.KickBassDuckDb;
        var ratio = style.KickBassDuckRatio;
        // With a strongest band of 63 Hz the shelf lands at about 158 Hz. Anything under 48 Hz is
        // held at 120 Hz.
        var freq = Math.Clamp(MainHz(target) * DuckLowsOverBass, DuckLowsMinHz, DuckLowsMaxHz);
        // This is the power sum of the key's two lowest bands without its fader. It is lowered by
        // the input needed for depth dB of gain reduction at this ratio. With a depth of 6 and a
        // ratio of 4, that is 6·4/3 = 8 dB under.
        var thresh = Math.Clamp(AutoMixPlanner.PowerSum(key.Features.BandLevelDb[..2]) - key.FaderDb - depth * ratio / (ratio - 1), -80, 0);
        var hits = key.Features.OnsetsPerSecond;
        var release = hits > 0 ? Math.Clamp(ShortRelease / hits, 40, DuckLowsMaxHz) : 120;
        return new AutoMixFix("duck",
            T($"Duck the lows of {target.Name} by up to {depth:0} dB when {key.Name} hits (Dynamic EQ)"),
            T($"A low shelf at {freq:0} Hz on {target.Name} listens to {key.Name}: the kick gets the lows, and everything above stays. Attack {HardDuckAttackMs:0.#} ms, release {release:0} ms."),
            [new AutoMixAddDevice(target.TrackId, "dynamiceq", DuckDeviceName,
                new Dictionary<string, double>
                {
                    [DynamicEqLayout.Param(1, "on")] = 1, [DynamicEqLayout.Param(1, "type")] = 1,
                    [DynamicEqLayout.Param(1, "freq")] = freq,
                    [DynamicEqLayout.Param(1, "dyn")] = 1,
                    [DynamicEqLayout.Param(1, "thresh")] = thresh,
                    [DynamicEqLayout.Param(1, "ratio")] = ratio,
                    [DynamicEqLayout.Param(1, "attack")] = HardDuckAttackMs,
                    [DynamicEqLayout.Param(1, "release")] = release,
                    [DynamicEqLayout.Param(1, "range")] = -depth,
                    [DynamicEqLayout.Param(1, "sc")] = 1
                }, key.TrackId, 0) { DepthDb = depth }]);
    }

    /// <summary>
    /// True only for a kick keying a bass in a style that wants the two pushed apart: that
    /// pair gets a low shelf instead of a compressor.
    /// </summary>
    internal static bool DucksLows(AutoMixRole key, AutoMixRole target, AutoMixStyle style) =>
        style.KickBassDuckDb > 0 && key == AutoMixRole.Kick && target == AutoMixRole.Bass;

    /// <summary>The centre frequency (Hz) of the track's strongest third-octave band,
    /// 110 Hz when nothing is measured. The low-end duck's shelf is anchored on it.</summary>
    private static double MainHz(AutoMixStem stem)
    {
        var freqs = ThirdOctaveAnalyzer.Centers;
        var hz = 110.0;
        var level = double.NegativeInfinity;
        for (var b = 0; b < freqs.Length && b < stem.Audio.SpectrumDb.Length; b++)
            if (stem.Audio.SpectrumDb[b] > level) { hz = freqs[b]; level = stem.Audio.SpectrumDb[b]; }
        return hz;
    }

    /// <summary>
    /// A dip, only in the band the clash is in, and only while the other track sounds: the
    /// rest of the target keeps its sound. The threshold is the key's level in that band,
    /// less its fader, 6 dB and a share of <paramref name="duck"/>.
    /// </summary>
    internal static AutoMixFix Dip(AutoMixStem key, AutoMixStem target, int band, double duck)
    {
        // The centre is where both tracks' spectra are highest together within the band.
        var freq = SharedFrequency(key, target, band);
        // Unlike the duck, the key is not gained here: the threshold is the key's band level less
        // its fader, less a fixed 6 dB and 4/3 of the depth, held in −80 to 0 dB.
        var thresh = Math.Clamp(key.Features.BandLevelDb[band] - key.FaderDb - 6 - duck * 4 / 3, -80, 0);
        return new AutoMixFix("dip",
            T($"Dip {target.Name} by {duck:0} dB around {freq:0} Hz while {key.Name} sounds (Dynamic EQ)"),
            T($"Only that band of {target.Name} gives way, and only while {key.Name} sounds: the rest of it stays."),
            [new AutoMixAddDevice(target.TrackId, "dynamiceq", DipDeviceName,
                new Dictionary<string, double>
                {
                    [DynamicEqLayout.Param(1, "on")] = 1, [DynamicEqLayout.Param(1, "type")] = 2,
                    [DynamicEqLayout.Param(1, "freq")] = freq, [DynamicEqLayout.Param(1, "q")] = 1.4,
                    [DynamicEqLayout.Param(1, "dyn")] = 1,
                    [DynamicEqLayout.Param(1, "thresh")] = thresh,
                    [DynamicEqLayout.Param(1, "ratio")] = 4, [DynamicEqLayout.Param(1, "attack")] = 5,
                    [DynamicEqLayout.Param(1, "release")] = 120,
                    [DynamicEqLayout.Param(1, "range")] = -duck,
                    [DynamicEqLayout.Param(1, "sc")] = 1
                }, key.TrackId, 0)]);
    }

    /// <summary>The centre frequency (Hz) of the highest overlap <em>within</em>
    /// <paramref name="band"/> &mdash; the point both tracks share most there. A pair with
    /// nothing measured in common there answers with the middle of the band.</summary>
    private static double SharedFrequency(AutoMixStem a, AutoMixStem b, int band)
    {
        // Band 0 starts at 20 Hz and the last band ends at 16 kHz. Otherwise the edges come from
        // AutoMixBands.Edges, so there is one more band than edges.
        var low = band == 0 ? 20 : AutoMixBands.Edges[band - 1];
        var high = band < AutoMixBands.Edges.Length ? AutoMixBands.Edges[band] : 16000;
        // The geometric middle of the band is the answer when no third-octave centre falls inside
        // it.
        var freq = Math.Sqrt(low * high);
        var best = double.NegativeInfinity;
        var freqs = ThirdOctaveAnalyzer.Centers;
        for (var f = 0; f < freqs.Length && f < a.Audio.SpectrumDb.Length && f < b.Audio.SpectrumDb.Length; f++)
        {
            if (freqs[f] < low || freqs[f] >= high) continue;
            // The overlap at a centre is the lower of the two levels, so one loud track alone does
            // not pull the frequency toward it.
            var common = Math.Min(a.Audio.SpectrumDb[f], b.Audio.SpectrumDb[f]);
            if (common > best) { freq = freqs[f]; best = common; }
        }
        return freq;
    }

    /// <summary>
    /// Pans the pair apart when it sits less than 45° apart: each track that is not anchored
    /// moves away from the other, <see cref="MoveApartDegrees"/> each, or twice that when only
    /// one of them can move, within ±90°. A low end is <em>not</em> panned.
    /// </summary>
    private static AutoMixFix? MoveApart(AutoMixConflict c, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        IReadOnlyDictionary<ulong, AutoMixStem> stems, Func<ulong, AutoMixPlace> place, bool low)
    {
        if (low) return null; // a low end has no direction worth moving
        var (pa, pb) = (place(c.A), place(c.B));
        if (Math.Abs(pa.Azimuth - pb.Azimuth) >= 45) return null; // apart enough
        bool Moves(ulong id) => !AutoMixPlanner.Anchored(roles[id]);
        var (canA, canB) = (Moves(c.A), Moves(c.B));
        if (!canA && !canB) return null;

        // A goes to the side it already leans to, B to the other.
        var aSide = pa.Azimuth < pb.Azimuth || (pa.Azimuth == pb.Azimuth && c.A < c.B) ? -1 : 1;
        var each = canA && canB ? MoveApartDegrees : 2 * MoveApartDegrees; // both, or one alone over the whole gap
        double Where(double from, int side) => Math.Clamp(from + side * each, -90, 90);
        var actions = new List<AutoMixAction>();
        if (canA) actions.Add(new AutoMixSetPlace(c.A, Where(pa.Azimuth, aSide)));
        if (canB) actions.Add(new AutoMixSetPlace(c.B, Where(pb.Azimuth, -aSide)));
        var tracks = canA && canB ? $"{c.NameA} and {c.NameB}" : canA ? c.NameA : c.NameB;
        return new AutoMixFix("apart",
            T($"Move {tracks} {each * (canA && canB ? 2 : 1):0}° apart in Mix Space"),
            "Sounds from different directions mask each other less. The faders stay where they are.",
            actions);
    }

    /// <summary>
    /// One plane further from the listener, when the track is not anchored and not already on
    /// the far plane. The fader goes 3 dB down; a volume envelope is offset by 3 dB less the
    /// change in direct gain the distance brings.
    /// </summary>
    private static AutoMixFix? StepBack(AutoMixStem target, AutoMixRole role, AutoMixStem key,
        AutoMixStyle style, Func<ulong, AutoMixPlace> place)
    {
        var near = AutoMixStage.Nearest(place(target.TrackId).Distance);
        if (near == AutoMixPlane.Far || AutoMixPlanner.Anchored(role)) return null;
        var to = near + 1;
        var where = place(target.TrackId);
        // The new plane keeps the track's height, so both distances are measured as the straight
        // line through the height.
        var change = MixSpaceLayout.DirectGainDb(Math.Sqrt(Math.Pow(AutoMixStage.Rules[to].Distance, 2) + where.Height * where.Height))
                   - MixSpaceLayout.DirectGainDb(Math.Sqrt(where.Distance * where.Distance + where.Height * where.Height));
        return new AutoMixFix("back",
            T($"Step {target.Name} back to the {to.ToString().ToLowerInvariant()} plane"),
            T($"An octave of distance leaves no masking in the room, and {key.Name} stays in front. {(target.FaderAutomated ? "Its volume envelope" : "Its fader")} goes down by 3 dB and more of it goes to the room."),
            [
                new AutoMixSetPlace(target.TrackId, Distance: AutoMixStage.Rules[to].Distance,
                    Room: AutoMixStage.Room(role, to, style)),
                target.FaderAutomated
                    ? new AutoMixOffsetVolume(target.TrackId, -(3 + change))
                    : new AutoMixSetFader(target.TrackId, Decibels.Clamp(target.FaderDb - 3))
            ]);
    }

    // ---------- balance ----------

    /// <summary>
    /// A role that measures too loud or too quiet against the <em>rest</em> of the mix,
    /// with a fader move that brings its power sum to where the template places it &mdash;
    /// moving every track of that role by the same amount and leaving the rest alone.
    /// </summary>
    private static IEnumerable<AutoMixFinding> Balance(AutoMixListening listening, AutoMixPlan plan)
    {
        var mixGoal = AutoMixPlanner.PowerSum(plan.Moves.Select(m => m.LevelTarget));
        foreach (var group in plan.Moves.GroupBy(m => m.Role))
        {
            var rest = plan.Moves.Where(m => m.Role != group.Key).Select(m => m.LevelNow).ToList();
            if (rest.Count == 0) continue; // nothing to weigh it against
            static double Sum(IEnumerable<AutoMixMove> moves) => AutoMixPlanner.PowerSum(moves.Select(m => m.LevelTarget));

            // The role's share of the goal, carried over to the rest as it measures now.
            var shortfall = Sum(group) - mixGoal;
            // The rest's level scaled by the role's planned share: the role must sit shortfall dB
            // under the mix, so the rest sits 10·log10(1 − 10^(shortfall/10)) under it. With a
            // shortfall of −3 dB the rest's share is about −3 dB, so the role's target equals the
            // rest's power sum.
            var target = AutoMixPlanner.PowerSum(rest) + shortfall
                       - 10 * Math.Log10(1 - Math.Pow(10, shortfall / 10));
            // A positive move raises the role, a negative one lowers it. Moves under 2 dB are not
            // raised as findings.
            var move = target - AutoMixPlanner.PowerSum(group.Select(m => m.LevelNow));
            if (Math.Abs(move) < 2) continue;

            var moving = group.Where(m => m.MovesLevel).ToList();
            var actions = moving.Select(m => m.Fader is not null
                ? (AutoMixAction)new AutoMixSetFader(m.TrackId, Decibels.Clamp(m.FaderNow + move))
                : new AutoMixOffsetVolume(m.TrackId, move)).ToList();
            // The largest fader change that survives the clamp. A volume envelope offset is never
            // clamped, so its whole move counts.
            var worst = moving.Zip(actions).Select(p => p.Second is AutoMixSetFader f ? Math.Abs(f.Db - p.First.FaderNow) : Math.Abs(move)).DefaultIfEmpty(0).Max();
            if (worst < 0.1) continue; // no case left to answer for

            var names = string.Join(", ", group.Select(m => m.Name));
            var db = Math.Abs(move);
            // The 0.05 dB slack keeps rounding from calling an unclamped move short.
            var short_ = worst < db - 0.05; // the extreme fader stopped the fix short of what was asked
            yield return new AutoMixFinding($"balance:{AutoMixRoles.Id(group.Key)}", AutoMixFindingKind.Balance,
                Math.Clamp(db / 12, 0.1, 0.75),
                T($"{AutoMixRoles.Name(group.Key)} is {db:0.0} dB too {(move < 0 ? "loud" : "quiet")}"),
                T($"Against the rest of the mix, {names} {(group.Count() == 1 ? "sits" : "sit")} {(move < 0 ? "over" : "under")} the place of this role in the template."),
                moving.Select(m => m.TrackId).ToList(),
                [new AutoMixFix("level", T($"{(move < 0 ? "Lower" : "Raise")} {(moving.Count == 1 ? moving[0].Name : $"its {moving.Count} faders")} by {worst:0.0} dB"),
                    short_ ? T($"Only the fader moves, and it stops at {6:+0} dB: the rest of the way needs a louder source.")
                           : "Only the fader moves: the track is not processed.", actions)], -1);
        }
    }

    // ---------- depth ----------

    /// <summary>
    /// A track on a farther plane that is louder, while both sound, than a nearer track in a
    /// band both carry, by more than <see cref="DepthOverDb"/>: the farther one then seems
    /// closer. Lowering its fader answers it, and so does a dip keyed by the nearer track
    /// when the pair has none yet.
    /// </summary>
    private static IEnumerable<AutoMixFinding> Depth(IReadOnlyDictionary<ulong, AutoMixStem> stems, AutoMixPlan plan,
        IReadOnlyList<AutoMixFinding> balance, Func<ulong, AlsaFen.Core.Model.TrackModel?> track)
    {
        foreach (var back in plan.Moves.Where(m => m.Place is not null))
        {
            // A track whose fader or volume envelope the balance findings already lower is not also a depth problem.
            if (balance.Any(f => f.Tracks.Contains(back.TrackId)
                                 && (f.Fixes[0].Actions.OfType<AutoMixSetFader>().Any(a => a.TrackId == back.TrackId && a.Db < back.FaderNow)
                                     || f.Fixes[0].Actions.OfType<AutoMixOffsetVolume>().Any(a => a.TrackId == back.TrackId && a.Db < 0))))
                continue;

            var s = stems[back.TrackId];
            // The starting deficit is just under DepthOverDb, so only a deficit of at least 3 dB
            // replaces it. The deficit is the strongest such band across all nearer tracks.
            var best = (Deficit: 2.999999999, Front: (AutoMixStem?)null, Band: -1); // just under DepthOverDb
            foreach (var p in plan.Moves.Where(m => m.Plane < back.Plane))
            {
                var f = stems[p.TrackId];
                // Only bands 2 to 5 are compared, so the lows and the band above 5 never make a
                // depth finding.
                for (var b = 2; b < 6; b++)
                {
                    // A band more than DepthMainBandDb under the track's loudest band does not
                    // count. With a loudest band of −10 dB, a band at −23 dB is skipped.
                    if (s.Features.BandLevelDb[b] < s.Features.BandLevelDb.Max() - DepthMainBandDb) continue;
                    if (f.Features.BandLevelDb[b] < f.Features.BandLevelDb.Max() - DepthMainBandDb) continue;
                    if (StemFeatures.Overlap(s.Features, f.Features, b).share < DepthTogether) continue;
                    // The parent gains are added on both sides, so the comparison is made at the
                    // level the two tracks reach after their parents.
                    var deficit = StemFeatures.LevelWhile(s.Features, f.Features, b) + s.ParentGainDb
                                  - f.Features.BandLevelDb[b] - f.ParentGainDb;
                    if (deficit > best.Deficit) best = (deficit, f, b);
                }
            }

            if (best.Front is null) continue;
            var fixes = new List<AutoMixFix>
            {
                new AutoMixFix("behind", T($"Lower {s.Name} by {best.Deficit:0.0} dB"),
                    s.FaderAutomated ? "Only the volume envelope moves: the track is not processed." : "Only the fader moves: the track is not processed.",
                    [s.FaderAutomated
                        ? new AutoMixOffsetVolume(s.TrackId, -best.Deficit)
                        : new AutoMixSetFader(s.TrackId, Decibels.Clamp(back.FaderNow - best.Deficit))])
            };
            // A dip answers the same band without touching the fader, but only when the pair
            // does not have one yet.
            if (!Has(track(s.TrackId), DipDeviceName, best.Front.TrackId))
                // As deep as the deficit, held between 3 and 6 dB.
                fixes.Add(Dip(best.Front, s, best.Band, Math.Clamp(Math.Round(best.Deficit), 3, 6)));
            yield return new AutoMixFinding($"depth:{s.TrackId}:{best.Front.TrackId}", AutoMixFindingKind.Depth,
                Math.Clamp(best.Deficit / 15, 0.2, 0.6),
                $"{s.Name} stands in front of {best.Front.Name} in {AutoMixBands.Names[best.Band]}",
                T($"It belongs on the {back.Plane.ToString().ToLowerInvariant()} plane, behind {best.Front.Name}, yet it is {best.Deficit:0.0} dB louder there while both sound. What is louder seems closer."),
                [best.Front.TrackId, s.TrackId], fixes, best.Band);
        }
    }

    // ---------- tone ----------

    /// <summary>
    /// A track the plan puts on the far plane that is brighter than that plane allows:
    /// a high shelf above 6 kHz at the end of its chain, unless it already carries one.
    /// </summary>
    private static IEnumerable<AutoMixFinding> Bright(AutoMixListening listening, IReadOnlyDictionary<ulong, AutoMixRole> roles, AutoMixPlan plan,
        Func<ulong, AlsaFen.Core.Model.TrackModel?> track)
    {
        foreach (var s in listening.Stems)
        {
            var front = plan.Move(s.TrackId);
            // Only tracks the plan sets on the far plane are checked. AutoMixChains.Shelf decides
            // whether there is an excess and how much to drop.
            if (front?.Plane != AutoMixPlane.Far || AutoMixChains.Shelf(s, roles[s.TrackId], AutoMixPlane.Far) is not { } shelf) continue;
            var (excess, drop) = shelf;

            // A track carrying either the shelf or the general Auto Mix EQ is skipped.
            if (track(s.TrackId)?.Devices.Any(d => d.Name == ShelfDeviceName || d.Name == "Auto Mix EQ") is true) continue;

            yield return new AutoMixFinding($"bright:{s.TrackId}", AutoMixFindingKind.Tone, 0.25,
                T($"{s.Name} is too bright for the far plane"),
                T($"Its top end is {excess:0.0} dB over the ceiling of that plane. Distance takes the top end away first, so a bright sound seems closer than its place."),
                [s.TrackId],
                [
                    new AutoMixFix("shelf", T($"Take {drop:0.0} dB off {s.Name} above 6 kHz (Parametric EQ)"),
                        "A high shelf at the end of its chain, in front of Mix Space.",
                        [new AutoMixAddDevice(s.TrackId, "eq8", ShelfDeviceName,
                            new Dictionary<string, double>
                            {
                                ["b7_on"] = 1, ["b7_type"] = 5, ["b7_freq"] = 6000, ["b7_gain"] = -drop, ["b7_q"] = 0.71
                            })])
                ], -1);
        }
    }

    // ---------- low end ----------

    /// <summary>
    /// A track with more of its energy in the lows than its role needs, when a kick or a bass
    /// is there to own them: a low cut at the role's frequency, at the end of its chain.
    /// </summary>
    private static IEnumerable<AutoMixFinding> LowCuts(AutoMixListening listening, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        AutoMixStyle style, IReadOnlyList<AutoMixConflict> conflicts, Func<ulong, TrackModel?> track)
    {
        // Without a kick or a bass there is no track for the lows to belong to, so no track is
        // cut.
        if (!roles.Values.Any(r => r is AutoMixRole.Kick or AutoMixRole.Bass)) yield break; // no reference to cut against
        foreach (var stem in listening.Stems)
        {
            if (!style.LowCutHz.TryGetValue(roles[stem.TrackId], out var hz) || stem.Features.Low < style.LowCutShare) continue;
            // A track that already carries a low cut is left alone.
            if (track(stem.TrackId)?.Devices.Any(d => d.Name == LowCutDeviceName || d.Name == "Auto Mix EQ") is true) continue;
            // Only the first low-band conflict the track is in is named, and it raises the
            // severity by 0.1.
            var conflict = conflicts.FirstOrDefault(c => c.Band <= 1 && (c.A == stem.TrackId || c.B == stem.TrackId));
            var also = conflict is null ? "" : $" It fights {(conflict.A != stem.TrackId ? conflict.NameA : conflict.NameB)} there.";
            yield return new AutoMixFinding($"lowcut:{stem.TrackId}", AutoMixFindingKind.LowCut, Math.Clamp(0.25 + stem.Features.Low / 2, 0, 0.7) + (conflict is null ? 0 : 0.1),
                T($"{stem.Name} has {stem.Features.Low * 100:0} % of its energy below 250 Hz"),
                T($"{AutoMixRoles.Name(roles[stem.TrackId])} does not need that part of the spectrum: it belongs to the kick and the bass.{also}"),
                [stem.TrackId],
                [new AutoMixFix("lowcut", T($"Cut {stem.Name} below {hz:0} Hz (Parametric EQ)"), "A low cut at the end of its chain, in front of Mix Space.",
                    [new AutoMixAddDevice(stem.TrackId, "eq8", LowCutDeviceName,
                        new Dictionary<string, double>
                        {
                            ["b1_on"] = 1, ["b1_type"] = 0, ["b1_freq"] = hz
                        })])], -1);
        }
    }

    /// <summary>
    /// Lows that differ between left and right, which in mono cancel and on a large system
    /// blur. A track other than the kick, the hats or the bass gets the stereo imager's mono
    /// lows; a kick or a bass gets the mono lows its role sets, or else is narrowed in Mix
    /// Space. A track already carrying the mono lows is not given them again.
    /// </summary>
    private static IEnumerable<AutoMixFinding> WideLows(AutoMixListening listening, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        AutoMixStyle style, Func<ulong, AutoMixPlace> place, Func<ulong, AlsaFen.Core.Model.TrackModel?> track)
    {
        foreach (var s in listening.Stems)
        {
            var role = roles[s.TrackId];
            // Roles other than kick, hats and bass are judged at fixed thresholds. A missing track
            // or a track without the mono lows passes the device check.
            if (role is not (AutoMixRole.Kick or AutoMixRole.Hats or AutoMixRole.Bass)
                && s.Features.Low >= OtherLowShare && s.Audio.LowCorrelation < OtherLowCorrelation && !s.Features.IsSilent
                && track(s.TrackId)?.Devices.All(d => d.Name != "Auto Mix Mono Lows") is not false)
            {
                yield return new AutoMixFinding($"wide:{s.TrackId}", AutoMixFindingKind.WideLows, ConflictScore,
                    T($"The lows of {s.Name} are wide: correlation {s.Audio.LowCorrelation:0.00}"),
                    T($"{s.Features.Low * 100:0} % of it is below 250 Hz, and there left and right differ: in mono and on a club system the lows thin out and wander."), [s.TrackId],
                    [
                        new AutoMixFix("mono", T($"Make {s.Name} mono below {OtherMonoHz:0} Hz (Stereo Imager)"), "Only the lowest part goes to the middle: the rest of it keeps its width.",
                            [AutoMixChains.MonoLowsDevice(s.TrackId, OtherMonoHz)])
                    ], -1);
                continue;
            }

            // Hats never reach this point. A kick or a bass is judged against the style's
            // correlation and the common low-cut share.
            if (role is not (AutoMixRole.Kick or AutoMixRole.Bass) || s.Audio.LowCorrelation >= style.LowCorrelation
                || s.Features.Low < AutoMixStyle.Common.LowCutShare) continue;
            var width = style.Width.GetValueOrDefault(role, 0.3);

            // Where the style sets a mono-lows frequency for the role, that is the fix.
            var monoBelow = style.MonoBelowHz.GetValueOrDefault(role);
            if (monoBelow > 0)
            {
                // An existing mono-lows device ends the check for this track. The narrowing path
                // below is not tried instead.
                if (track(s.TrackId)?.Devices.Any(d => d.Name == "Auto Mix Mono Lows") is true) continue;
                yield return new AutoMixFinding($"wide:{s.TrackId}", AutoMixFindingKind.WideLows, MonoWidth,
                    T($"The lows of {s.Name} are wide: correlation {s.Audio.LowCorrelation:0.00}"),
                    "Low frequencies that differ between left and right cancel in mono and blur on large systems.", [s.TrackId],
                    [
                        new AutoMixFix("mono", T($"Make {s.Name} mono below {monoBelow:0} Hz (Stereo Imager)"), "Only the lows: what is above keeps its width, so the sound does not go stiff.",
                            [AutoMixChains.MonoLowsDevice(s.TrackId, monoBelow)])
                    ], -1);
                continue;
            }

            // A track already placed no wider than its role's width is not narrowed again.
            if (place(s.TrackId).Width <= width) continue;

            var hasMono = track(s.TrackId)?.Devices.Any(d => d.Name == "Auto Mix Mono Lows") is true;
            var fixes = new List<AutoMixFix>
            {
                new AutoMixFix("narrow", T($"Narrow {s.Name} to {width * 100:0} % in Mix Space"),
                    "Width in the room; the fader stays where it is.",
                    [new AutoMixSetPlace(s.TrackId, Width: width)])
            };
            if (!hasMono)
                fixes.Add(new AutoMixFix("mono", T($"Make only its lows mono, below {OtherMonoHz:0} Hz (Stereo Imager)"), "What is above keeps its width.",
                    [AutoMixChains.MonoLowsDevice(s.TrackId, OtherMonoHz)]));
            yield return new AutoMixFinding($"wide:{s.TrackId}", AutoMixFindingKind.WideLows, MonoWidth,
                T($"The lows of {s.Name} are wide: correlation {s.Audio.LowCorrelation:0.00}"),
                "Low frequencies that differ between left and right cancel in mono and blur on large systems.", [s.TrackId],
                fixes, -1);
        }
    }

    /// <summary>
    /// A melodic track that sums noticeably quieter in mono while placed wide: narrowed in Mix
    /// Space to <see cref="MonoWidth"/>.
    /// </summary>
    private static IEnumerable<AutoMixFinding> MonoDrop(AutoMixListening listening, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Func<ulong, AutoMixPlace> place)
    {
        foreach (var s in listening.Stems)
        {
            if (roles[s.TrackId] is not (AutoMixRole.Lead or AutoMixRole.Pad or AutoMixRole.Music)) continue;
            // This is the mono loss from the stereo correlation: the summed power falls to (1 +
            // r)/2. A correlation of 0 loses about 3.0 dB, and the 0.001 floor caps the loss at 30
            // dB for r near −1.
            var drop = -10 * Math.Log10(Math.Max((1 + s.Audio.Correlation) / 2, 0.001));
            if (drop > MonoDropDb && place(s.TrackId).Width > MonoWidth)
                yield return new AutoMixFinding($"mono:{s.TrackId}", AutoMixFindingKind.WideLows, 0.4,
                    T($"{s.Name} loses {drop:0.0} dB in mono"),
                    "Left and right cancel each other when summed: on a mono system or at a distance from the speakers it falls away.",
                    [s.TrackId],
                    [new AutoMixFix("narrow", T($"Narrow {s.Name} to {MonoWidth * 100:0} % in Mix Space"),
                        "Width in the room; the fader stays where it is. If it still falls away, the cause is in its detune or chorus.",
                        [new AutoMixSetPlace(s.TrackId, Width: MonoWidth)])], -1);
        }
    }

    // ---------- space ----------

    /// <summary>
    /// Tracks with a planned place but <em>no Mix Space at all</em>: they all come from the
    /// front and centre, so the mix reads as flat. Raised only when there are at least two
    /// such tracks.
    /// </summary>
    private static AutoMixFinding? Space(AutoMixListening listening, AutoMixPlan plan, Func<ulong, TrackModel?> track)
    {
        bool NoSpace(AutoMixMove m) => m.Place is not null
                                       && track(m.TrackId)?.Devices.Any(d => d.Type == MixSpaceLayout.Type) is false;

        var flat = plan.Moves.Where(NoSpace).ToList();
        if (flat.Count < 2) return null;
        return new AutoMixFinding("space", AutoMixFindingKind.Space, 0.2,
            T($"{flat.Count} tracks have no place in Mix Space"),
            "They all come from the front and centre, so they mask each other more than they need to.",
            flat.Select(m => m.TrackId).ToList(),
            [new AutoMixFix("place", T($"Place {flat.Count} tracks on their planes"),
                $"Near, middle or far by role, with the room that goes with it. The faders stay where they are; the first place also adds the Mix Space Room return.",
                flat.Select(m => (AutoMixAction)new AutoMixSetPlace(m.TrackId,
                    Azimuth: m.Place!.Azimuth, Distance: m.Place.Distance, Height: m.Place.Height,
                    Width: m.Place.Width, Room: m.Room)).ToList())], -1);
    }

    // ---------- outcome ----------

    /// <summary>
    /// What a fix did to the mix, reported under it in the log: the measure its finding
    /// is about, before and after, followed by the mix's loudness and headroom.
    /// </summary>
    public static string Outcome(AutoMixFinding finding, AutoMixFix fix, AutoMixAnalysis before, AutoMixAnalysis after)
    {
        // The score is found whichever order the pair has in the analysis; a pair no longer in
        // conflict reads as 0.
        static double Score(AutoMixAnalysis a, ulong x, ulong y) =>
            a.Conflicts.FirstOrDefault(c => c.A == x && c.B == y || c.A == y && c.B == x)?.Score ?? 0;

        var headroom = T($"Mix {before.Listening.Mix.Lufs:0.0} → {after.Listening.Mix.Lufs:0.0} LUFS, headroom {before.Listening.Mix.HeadroomDb:0.0} → {after.Listening.Mix.HeadroomDb:0.0} dB.");
        var stem = finding.Tracks.Count == 0 ? null : after.Listening.Stems.FirstOrDefault(s => s.TrackId == finding.Tracks[0]);
        var prior = finding.Tracks.Count == 0 ? null : before.Listening.Stems.FirstOrDefault(s => s.TrackId == finding.Tracks[0]);
        var both = stem is not null && prior is not null;
        string measure;
        switch (finding.Kind)
        {
            case AutoMixFindingKind.Conflict:
            case AutoMixFindingKind.LowEnd:
                // The duck and the dip are measured as the target's band level while the key
                // sounds. Other fixes fall back to the pair's conflict score.
                if (fix.Id is "duck" or "dip" && LevelWhile(before, finding) is { } was && LevelWhile(after, finding) is { } now)
                    measure = T($"{now.Target} while {now.Key} sounds, {AutoMixBands.Names[finding.Band]}: {was.Level:0.0} → {now.Level:0.0} dBFS.");
                else if (finding.Kind == AutoMixFindingKind.LowEnd && fix.Id is "phase" or "flip"
                         && Match(before, finding) is { } part0 && Match(after, finding) is { } part1)
                    measure = T($"Lows matching as they are {part0:0.00} → {part1:0.00}.");
                else if (finding.Tracks.Count == 2)
                    measure = T($"Conflict {Score(before, finding.Tracks[0], finding.Tracks[1]) * 100:0} % → {Score(after, finding.Tracks[0], finding.Tracks[1]) * 100:0} %.");
                else if (finding.Kind == AutoMixFindingKind.LowEnd && fix.Id == "tune" && both
                         && AutoMixToneCards.KickHz(prior!.LowWave) is { } hz0 && AutoMixToneCards.KickHz(stem!.LowWave) is { } hz1)
                    measure = T($"{stem.Name}: {hz0:0.0} → {hz1:0.0} Hz.");
                else measure = "";
                break;
            case AutoMixFindingKind.LowCut:
                measure = both ? T($"Below 250 Hz: {prior!.Features.Low * 100:0} % → {stem!.Features.Low * 100:0} %.") : "";
                break;
            case AutoMixFindingKind.WideLows:
                measure = finding.Id.StartsWith("mono:") && both ? T($"Correlation {prior!.Audio.Correlation:0.00} → {stem!.Audio.Correlation:0.00}.")
                    : both ? T($"Low correlation {prior!.Audio.LowCorrelation:0.00} → {stem!.Audio.LowCorrelation:0.00}.") : "";
                break;
            case AutoMixFindingKind.Balance:
                if (fix.Id == "even" && both && AutoMixToneCards.Notes(prior!.Features) is (var swing0, _) && AutoMixToneCards.Notes(stem!.Features) is (var swing1, _))
                    measure = T($"{stem.Name}'s notes swing {swing0:0.0} → {swing1:0.0} dB.");
                else if (fix.Id is "punch" or "soften" && both)
                    measure = T($"{stem!.Name}: crest {prior!.Features.CrestDb:0.0} → {stem.Features.CrestDb:0.0} dB.");
                else measure = both ? T($"{stem!.Name}: {prior!.LevelLufs:0.0} → {stem.LevelLufs:0.0} LUFS.") : "";
                break;
            case AutoMixFindingKind.Tone:
                if (finding.Id == "mud" && before.Listening.MixSpectrumDb is { } mix0 && after.Listening.MixSpectrumDb is { } mix1)
                    measure = T($"200–400 Hz: {AutoMixToneCards.Share(mix0) * 100:0} → {AutoMixToneCards.Share(mix1) * 100:0} % of the mix.");
                else if (fix.Id == "notch" && both && AutoMixSpaceCards.Peak(prior!.Audio.SpectrumDb) is (var band, var excess))
                    measure = T($"{ThirdOctaveAnalyzer.Centers[band]:0} Hz over its neighbours: {excess:0.0} → {AutoMixSpaceCards.OverAt(stem!.Audio.SpectrumDb, band):0.0} dB.");
                else if (fix.Id == "drive" && both)
                    measure = T($"Harmonics against the lows: {AutoMixSpaceCards.Harmonics(prior!.Audio.SpectrumDb):0} → {AutoMixSpaceCards.Harmonics(stem!.Audio.SpectrumDb):0} dB.");
                else measure = "";
                break;
            case AutoMixFindingKind.Depth:
                if (fix.Id == "shelf" && both)
                    measure = T($"Above 6 kHz: {prior!.Features.BandShares[5] * 100:0.#} % → {stem!.Features.BandShares[5] * 100:0.#} % of {stem.Name}.");
                else if (LevelWhile(before, finding) is { } was2 && LevelWhile(after, finding) is { } now2)
                    measure = T($"{now2.Target} while {now2.Key} sounds, {AutoMixBands.Names[finding.Band]}: {was2.Level:0.0} → {now2.Level:0.0} dBFS.");
                else measure = "";
                break;
            case AutoMixFindingKind.Space:
                measure = fix.Id == "delay" && both ? T($"{stem!.Name}'s space: +{prior!.ReturnsDb:0.0} → +{stem.ReturnsDb:0.0} dB.") : T($"{before.Conflicts.Count} → {after.Conflicts.Count} conflicts.");
                break;
            case AutoMixFindingKind.Image:
                measure = finding.Id == "lean" ? T($"Right over left {AutoMixCleanCards.Balance(before.Listening.Stems):0.0} → {AutoMixCleanCards.Balance(after.Listening.Stems):0.0} dB.") : finding.Id == "density" ? T($"Loudness range {before.Listening.Mix.LoudnessRange:0.0} → {after.Listening.Mix.LoudnessRange:0.0} LU.") : "";
                break;
            default:
                measure = "";
                break;
        }
        // An empty measure leaves only the mix's loudness and headroom line.
        return measure.Length == 0 ? headroom : measure + " " + headroom;
    }

    private static double? Match(AutoMixAnalysis a, AutoMixFinding finding) =>
        a.Listening.Stems.FirstOrDefault(s => s.TrackId == finding.Tracks[0])?.LowWave is { } k
        && a.Listening.Stems.FirstOrDefault(s => s.TrackId == finding.Tracks[1])?.LowWave is { } t
        && AutoMixPhase.Compare(k, t) is (_, _, var m) ? m : null;

    /// <summary>The second track's level in the finding's band while the first one sounds,
    /// with the two names as the outcome names them.</summary>
    private static (string Target, string Key, double Level)? LevelWhile(AutoMixAnalysis a, AutoMixFinding finding) =>
        finding.Tracks.Count < 2 || finding.Band < 0 ? null
        : a.Listening.Stems.FirstOrDefault(s => s.TrackId == finding.Tracks[0]) is var key
          && a.Listening.Stems.FirstOrDefault(s => s.TrackId == finding.Tracks[1]) is var target
          && key is not null && target is not null
            ? (target.Name, key.Name, StemFeatures.LevelWhile(target.Features, key.Features, finding.Band))
            : null;
}
