/*
 * Turns analysis of the rendered mix and its stems into Auto Mix findings, each with a severity, a
 * title, an explanation, the ids involved and optional fixes built from device or clip actions.
 * The builders ReverbDuck, EvenBass and KickTune each work on the loudest non-silent stem of one
 * role, and Mud on the mix spectrum. Each builder compares a measure against a constant threshold
 * and returns nothing while it stays under it. ReverbDuck also returns nothing once its device is
 * on the return, and Mud and EvenBass once a caller callback marks the stem as handled. Share,
 * MudPower, Notes, KickHz and Nearest do the numeric work, and Score and Summary condense whatever
 * findings the caller gathered.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using AlsaFen.Core.External;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.AutoMix;

/// Auto Mix cards built from what the mix sounds like: vocals
/// coming through the reverb, low-mid mud, a bassline whose notes swing, a
/// kick off the key.
public static class AutoMixToneCards
{
    /// <summary>
    /// Formats interpolated values with the invariant culture, so decimals in titles use a point
    /// whatever the machine's locale.
    /// </summary>
    static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    // --- Reverb ducking ------------------------------------------------------

    public const string ReverbDuckName = "Auto Mix Reverb Duck";
    public const double ReverbDuckThresholdDb = -18;

    /// The reverbs carrying the vocal, and a compressor at the end of each of
    /// them that listens to the vocal: while it sings the tail
    /// steps back, and in the pauses it comes back. Compression, not an
    /// envelope.
    public static IEnumerable<AutoMixFinding> ReverbDuck(
        IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Project project)
    {
        // Only the loudest non-silent vocal by LevelLufs is used, so with several vocals the
        // others never get a card.
        var vocal = stems.Where(s => roles.GetValueOrDefault(s.TrackId) == AutoMixRole.Vocal && !s.Features.IsSilent)
            .MaxBy(s => s.LevelLufs);
        if (vocal is null) yield break;
        // The track model supplies the send levels, so a stem without a matching track yields no
        // cards.
        var voice = project.FindTrack(vocal.TrackId);
        if (voice is null) yield break;
        // A return qualifies when the voice sends to it at -40 dB or more, it holds an active
        // reverb or convolution device, and no device named ReverbDuckName is there yet; after the
        // fix is applied, the card stops appearing.
        foreach (var r in project.Returns.Where(r =>
            voice.SendDb(r.Id) >= -40
            && r.Devices.Any(d => d.Type is "reverb" or "convolution" && !d.Bypass)
            && !r.Devices.Any(d => d.Name == ReverbDuckName)))
        {
            // Sidechain key gain is the negated vocal peak measured against its fader, kept within
            // ±24 dB: a peak of -10 dB with the fader at -4 dB gives +6 dB.
            var overBy = Math.Clamp(-(vocal.Features.PeakDb - vocal.FaderDb), -24, 24);
            // The id includes the return id, so each qualifying return gets its own card; severity
            // is the fixed 0.2 of MinOwnMud.
            yield return new AutoMixFinding(
                $"reverbduck:{r.Id}", AutoMixFindingKind.Return, MinOwnMud,
                T($"{r.Name} does not make room for {vocal.Name}"),
                "A reverb as loud while the voice sings as after it washes over the words; one that steps back "
                    + "while it sings and blooms in the pauses keeps both the words and the space.",
                [r.Id, vocal.TrackId],
                [new("duck", T($"Duck {r.Name} while {vocal.Name} sings (sidechain, 3:1)"),
                     "A compressor at the end of the return listens to the vocal: about 4 dB less tail under the "
                         + "words, back in 250 ms after them.",
                     new AutoMixAction[]
                     {
                         new AutoMixAddDevice(r.Id, "compressor", ReverbDuckName,
                             new Dictionary<string, double>
                             {
                                 ["threshold"] = ReverbDuckThresholdDb, ["ratio"] = 3, ["attack"] = 10, ["release"] = 250, ["knee"] = 6,
                             },
                             Key: vocal.TrackId, KeyGainDb: overBy),
                     })]);
        }
    }

    // --- Low-mid buildup -----------------------------------------------------

    public const string MudCutName = "Auto Mix Mud Cut";
    /// <summary>
    /// Both edges are inclusive, and a third-octave band counts as mud when its centre lies between
    /// them.
    /// </summary>
    public const double MudLowHz = 200, MudHighHz = 400;
    /// <summary>
    /// Used only without a reference: at least a quarter of the mix power must sit in the mud
    /// bands.
    /// </summary>
    public const double MudShare = 0.25;
    /// <summary>
    /// With a reference, the mix's mud share must exceed the reference's by at least this many dB.
    /// </summary>
    public const double MudOverReferenceDb = 3;
    public const double MudCutDb = 3, MudCutHz = 315;

    /// Power fraction between 200 and 400 Hz.
    public static double Share(IReadOnlyList<double> spectrum)
    {
        var centers = ThirdOctaveAnalyzer.Centers;
        double mud = 0, total = 0;
        // Only indices present in both the centre table and the spectrum are read, so a short
        // spectrum simply drops its upper bands.
        for (var i = 0; i < Math.Min(centers.Length, spectrum.Count); i++)
        {
            // Non-finite levels are left out of both sums.
            if (!double.IsFinite(spectrum[i])) continue;
            // Converts dB to linear power, so the result is a power ratio: with four equal bands
            // of which one is mud, the share is 0.25.
            var p = Math.Pow(10, spectrum[i] / 10);
            total += p;
            if (centers[i] is >= MudLowHz and <= MudHighHz) mud += p;
        }
        // An empty or fully skipped spectrum gives 0 rather than NaN.
        return total > 0 ? mud / total : 0;
    }

    /// A stem's power between 200 and 400 Hz, as it reaches the mix.
    static double MudPower(AutoMixStem s)
    {
        var centers = ThirdOctaveAnalyzer.Centers;
        // Parent gain as a power factor: -6 dB scales the stem's mud by about 0.25.
        var gain = Math.Pow(10, s.ParentGainDb / 10);
        // Unlike Share this is an absolute linear power, so stems can be summed and compared
        // against each other.
        return Enumerable.Range(0, Math.Min(centers.Length, s.Audio.SpectrumDb.Length))
            .Where(i => centers[i] >= MudLowHz && centers[i] <= MudHighHz && double.IsFinite(s.Audio.SpectrumDb[i]))
            .Sum(i => Math.Pow(10, s.Audio.SpectrumDb[i] / 10)) * gain;
    }

    /// <summary>
    /// MinMudContribution is the fraction of all mud a stem must add to be blamed; MinOwnMud is the
    /// fraction of its own power it must have there, and also serves as the severity or severity
    /// base of other cards.
    /// </summary>
    public const double MinMudContribution = 0.15, MinOwnMud = 0.2;
    public const string BassEvenName = "Auto Mix Bass Even";
    public const double UnevenDb = 6;
    public const double KickOffCents = 35;
    /// <summary>
    /// Score points lost per unit of severity: severities 0.35 and 0.25 give 100 - 9 = 91.
    /// </summary>
    public const double ScorePerSeverity = 15;

    /// The mud is pinned on the stems whose own sound lives there and that
    /// add the most of it to the mix; one card, a cut on each.
    public static AutoMixFinding? Mud(
        AutoMixListening listening, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Func<ulong, bool> cut)
    {
        var mf = listening.MixSpectrumDb;
        if (mf is null) return null;
        var share = Share(mf);
        // Mud in dB relative to the reference; the 1e-9 floor keeps the log finite when the mix
        // share is zero. A share of 0.30 against 0.15 gives about 3.0 dB.
        var relative = listening.Reference is { SpectrumDb: var r } && Share(r) > 0
            ? 10 * Math.Log10(Math.Max(share, 1e-9) / Share(r))
            : double.NaN;
        // With a usable reference the dB excess decides, otherwise the absolute share.
        if (double.IsFinite(relative) ? relative < MudOverReferenceDb : share < MudShare) return null;
        // Kick and bass are never blamed, since their own sound lives in the low end.
        var stems = listening.Stems
            .Where(s => !s.Features.IsSilent && roles.GetValueOrDefault(s.TrackId) is not (AutoMixRole.Kick or AutoMixRole.Bass))
            .ToList();
        Func<AutoMixStem, double> horn = MudPower;
        // The total still includes kick and bass, so their mud lowers every other stem's
        // contribution fraction.
        var contributions = listening.Stems.Where(s => !s.Features.IsSilent).Sum(horn);
        if (contributions <= 0) return null;
        // Blames stems not yet cut per the callback that add at least 15% of all mud and keep at
        // least 20% of their own power there, keeping the three largest contributors.
        var worst = stems.Where(s => !cut(s.TrackId) && horn(s) / contributions >= MinMudContribution
                && Share(s.Audio.SpectrumDb) >= MinOwnMud).OrderByDescending(horn).Take(3)
            .ToList();
        static AutoMixAddDevice Cut(AutoMixStem s)
        {
            var p = new Dictionary<string, double>();
            // All eight bands are switched off first, so only band 3 shapes the sound.
            for (var k = 1; k <= 8; k++) p[$"b{k}_on"] = 0;
            p["b3_on"] = 1; p["b3_type"] = 3; p["b3_freq"] = MudCutHz;
            p["b3_gain"] = -MudCutDb; p["b3_q"] = 1;
            return new AutoMixAddDevice(s.TrackId, "eq8", MudCutName, p);
        }
        if (worst.Count == 0) return null;
        // Severity starts at 0.25, grows with the excess and caps at 0.5: 5 dB over the reference
        // gives 0.25 + 2/20 = 0.35, and without a reference a share of 0.30 gives 0.25 +
        // 0.05·40/20 = 0.35.
        return new AutoMixFinding(
            "mud", AutoMixFindingKind.Mud, Math.Min(0.5, MudShare + (double.IsFinite(relative)
                ? relative - MudOverReferenceDb : (share - MudShare) * 40) / 20),
            double.IsFinite(relative)
                ? T($"The mix is muddy: {relative:0.0} dB more between {MudLowHz:0} and {MudHighHz:0} Hz than the reference")
                : T($"The mix is muddy: {share * 100:0} % of it between {MudLowHz:0} and {MudHighHz:0} Hz"),
            $"Many parts piling up in the low mids make the mix thick and boxy; most of it comes from "
                + $"{string.Join(", ", worst.Select(s => s.Name))}.",
            worst.Select(s => s.TrackId).ToList(),
            new[]
            {
                new AutoMixFix(
                    "cut", T($"A gentle cut at {MudCutHz:0} Hz (−{MudCutDb:0} dB) on {string.Join(", ", worst.Select(s => s.Name))}"),
                    "A wide Parametric EQ bell on each of them, where they add the most mud and carry the least of "
                        + "their own sound. Checked on a new render.",
                    worst.Select(Cut).ToList()),
            }, Band: -1);
    }

    // --- The bassline's notes -------------------------------------------------

    public static (double SwingDb, double LevelDb)? Notes(StemFeatures f)
    {
        // Needs the first two frame bands; their powers are added per frame into one low-end
        // envelope.
        if (f.BandFrames.Length < 2) return null;
        var frames = Math.Min(f.BandFrames[0].Length, f.BandFrames[1].Length);
        double power(int i) => Math.Pow(10, f.BandFrames[0][i] / 10) + Math.Pow(10, f.BandFrames[1][i] / 10);
        var power_ = Enumerable.Range(0, frames).Select(power).ToArray();
        // At least three frames, so every candidate peak has a neighbour on each side.
        if (frames < 3) return null;
        var loudest = power_.Max();
        // A peak is a local maximum within 20 dB (1/100 of the power) of the loudest frame and
        // above 1e-9, so quiet frames between notes never count.
        bool isPeak(int i) => power_[i] >= power_[i - 1] && power_[i] >= power_[i + 1]
            && power_[i] >= loudest / 100 && power_[i] > 1e-9;
        double db(int i) => 10 * Math.Log10(power_[i]);
        var peaks = Enumerable.Range(1, frames - 2).Where(isPeak).Select(db).Order().ToList();
        // Fewer than six note peaks is too few for the percentiles below.
        if (peaks.Count < 6) return null;
        // Nearest-rank percentile on the sorted list: with 11 peaks, 0.9 picks index 9, 0.1 index
        // 1 and 0.5 index 5.
        double at(double q) => peaks[(int)Math.Round(q * (peaks.Count - 1))];
        // Swing is the 90th minus the 10th percentile peak in dB, and level is the median peak.
        return (at(0.9) - at(0.1), at(0.5));
    }

    /// <summary>
    /// Builds the uneven-bass card: a swing of at least UnevenDb on the loudest non-silent bass
    /// yields a 3:1 compressor whose threshold sits half of UnevenDb below the median note.
    /// </summary>
    public static AutoMixFinding? EvenBass(
        IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Func<ulong, bool> evened)
    {
        var stem = stems.Where(s => roles.GetValueOrDefault(s.TrackId) == AutoMixRole.Bass && !s.Features.IsSilent)
            .MaxBy(s => s.LevelLufs);
        if (stem is null || evened(stem.TrackId)) return null;
        // Null notes or a swing under 6 dB end here; otherwise the pattern binds swing and level.
        if (Notes(stem.Features) is not (>= UnevenDb and var swing, var level)) return null;
        // Median note minus fader minus 3 dB, clamped to -60..0 and rounded to 0.1: a level of -12
        // dB with the fader at -2 dB gives -13.0 dB.
        var threshold = Math.Round(Math.Clamp(level - stem.FaderDb - UnevenDb / 2, -60, 0), 1);
        // Severity is 0.2 plus a twentieth of the excess swing, capped at 0.45: a 10 dB swing
        // gives 0.4.
        return new AutoMixFinding(
            $"bassnotes:{stem.TrackId}", AutoMixFindingKind.Balance,
            Math.Min(0.45, MinOwnMud + (swing - UnevenDb) / 20),
            T($"{stem.Name}'s notes swing {swing:0.0} dB"),
            "Some notes of the bass jump out and others vanish: the low end pulses unevenly and the groove "
                + "limps. A gentle compressor brings the loud notes toward the others.",
            [stem.TrackId],
            [new AutoMixFix(
                "even", T($"Even out {stem.Name} (3:1 from {threshold:0.0} dB)"),
                "A compressor with a medium attack, so each note keeps its start, and a release that lets go "
                    + "before the next one. Checked on a new render.",
                new AutoMixAction[]
                {
                    new AutoMixAddDevice(stem.TrackId, "compressor", BassEvenName,
                        new Dictionary<string, double>
                        { ["threshold"] = threshold, ["ratio"] = 3, ["attack"] = 10, ["release"] = 150, ["knee"] = 6 }),
                })]);
    }

    /// The kick's fundamental — the largest normalised autocorrelation peak
    /// between 40 and 125 Hz. Null when there is no steady tone there.
    public static double? KickHz(float[]? wave)
    {
        // Fewer than 1000 samples, or almost no energy, gives no pitch.
        if (wave is null || wave.Length < 1000) return null;
        double energy = 0;
        foreach (var s in wave) energy += (double)s * s;
        if (energy < 1e-9) return null;
        // The lag range and the 1000/lag conversion treat the wave as 1000 samples per second: lag
        // 8 is 125 Hz and lag 25 is 40 Hz.
        const int lagMin = 8, lagMax = 25; // 40–125 Hz
        // Lags 7 to 26 are computed, one beyond each end, so the parabola below can read both
        // neighbours of any chosen lag; each sum is divided by the total energy.
        var acf = Enumerable.Range(lagMin - 1, lagMax - lagMin + 3).ToDictionary(
            l => l, lag => { double sum = 0; for (var i = 0; i + lag < wave.Length; i++) sum += (double)wave[i] * wave[i + lag]; return sum / energy; });
        var best = Enumerable.Range(lagMin, lagMax - lagMin + 1).MaxBy(l => acf[l]);
        // A best correlation under 0.5 is too weak a repetition to count as a tone.
        if (acf[best] < 0.5) return null;
        var a = acf[best - 1]; var b = acf[best]; var c = acf[best + 1];
        // Parabolic interpolation through the three values around the best lag, with no offset
        // when the curvature is flat: a=0.6, b=0.8, c=0.7 gives about 0.167.
        var frac = Math.Abs(a - 2 * b + c) > 1e-12 ? 0.5 * (a - c) / (a - 2 * b + c) : 0;
        // With best lag 20 and that offset, 1000/20.167 gives about 49.6 Hz; the offset is clamped
        // to half a lag.
        return 1000d / (best + Math.Clamp(frac, -0.5, 0.5));
    }

    /// <summary>
    /// MIDI 60 gives C4; the double modulo keeps negative numbers within 0–11.
    /// </summary>
    public static string NoteName(int midi) => NoteNames[(midi % 12 + 12) % 12] + (midi / 12 - 1).ToString(CultureInfo.InvariantCulture);
    static readonly string[] NoteNames = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    /// The nearest note that belongs to the song's scale, and how many
    /// cents off it the kick is.
    public static (int Midi, double Cents) Nearest(double hz, int root, MusicalScaleKind scale)
    {
        // Fractional MIDI number with 440 Hz as 69: 50 Hz gives about 31.35.
        var midi = 69 + 12 * Math.Log2(hz / 440);
        var degrees = MusicalScale.Degrees(scale);
        // Searches 25 notes around the pitch and keeps those whose distance from the root, folded
        // into 0–11, is a scale degree.
        var nearest = Enumerable.Range((int)Math.Floor(midi) - 12, 25)
            .Where(n => degrees.Contains(((n - root) % 12 + 12) % 12))
            .MinBy(n => Math.Abs(n - midi));
        // Positive cents mean the kick sits above the note: 31.35 against 31 gives +35.
        return (nearest, (midi - nearest) * 100);
    }

    /// <summary>
    /// Builds the kick-tuning card when the loudest kick's fundamental lies at least KickOffCents
    /// from the nearest scale note, with a clip transpose as the fix when one can be applied.
    /// </summary>
    public static AutoMixFinding? KickTune(
        IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, Project project)
    {
        var stem = stems.Where(s => roles.GetValueOrDefault(s.TrackId) == AutoMixRole.Kick && !s.Features.IsSilent)
            .MaxBy(s => s.LevelLufs);
        if (stem is null || KickHz(stem.LowWave) is not { } hz) return null;
        if (project.FindTrack(stem.TrackId) is not { } track) return null;
        var (midi, cents) = Nearest(hz, project.RootNote, project.Scale);
        // Anything under 35 cents from a scale note counts as in tune.
        if (Math.Abs(cents) < KickOffCents) return null;
        var key = T($"{NoteNames[(project.RootNote % 12 + 12) % 12]} {project.Scale.ToString().ToLowerInvariant()}");
        var clips = track.Clips.OfType<AudioClipModel>().ToList();
        // A fix is offered only when the track has clips and every one of them is an audio clip;
        // otherwise the card carries no fixes.
        var tunable = clips.Count > 0 && clips.Count == track.Clips.Count;
        // Semitone shift against the error: +40 cents gives -0.4, tuning down.
        var shift = -cents / 100;
        // Each clip's new pitch is its current pitch plus the shift, rounded to hundredths;
        // severity is fixed at 0.25.
        return new AutoMixFinding(
            $"kicktune:{stem.TrackId}", AutoMixFindingKind.Tone, MudShare,
            T($"{stem.Name} is tuned between notes: {hz:0.0} Hz is {Math.Abs(cents):0} cents ")
                + T($"{(cents > 0 ? "over" : "under")} {NoteName(midi)} ({key})"),
            "A kick's body is a note: off the song's key it beats against the bass and the low end sounds sour.",
            [stem.TrackId],
            tunable
                ? new[] { new AutoMixFix(
                    "tune", T($"Tune {stem.Name} {(shift > 0 ? "up" : "down")} {Math.Abs(cents):0} cents to {NoteName(midi)}"),
                    "Its audio clips transposed by that much; the rest of the kick stays as it is. Checked on a new render.",
                    new AutoMixAction[] { new AutoMixClipPitch(stem.TrackId,
                        clips.Select(c => (c.Id, Math.Round(c.PitchSemitones + shift, 2))).ToList()) }) }
                : Array.Empty<AutoMixFix>());
    }

    /// The student sees findings on a 0–100 mistake-free scale:
    /// every point of severity costs the same, clamped to 0–100;
    /// zero findings is 100.
    public static int Score(IEnumerable<double> severities)
        => (int)Math.Round(Math.Clamp(100 - severities.Sum() * ScorePerSeverity, 0, 100));

    /// <summary>
    /// Joins the titles of the three most severe findings with a middle dot; an empty list gives a
    /// fixed sentence instead.
    /// </summary>
    public static string Summary(IReadOnlyList<AutoMixFinding> findings)
        => findings.Count == 0 ? "Nothing above the thresholds."
            : string.Join(" · ", findings.OrderByDescending(f => f.Severity).Take(3).Select(f => f.Title));
}
