namespace AlsaFen.Core.AutoMix;

using System.Globalization;
using System.Numerics;
using AlsaFen.Core.Model;

/// <summary>
/// Guesses a track's role in the mix (a drum, the bass, a pad, a vocal, an effect or the
/// body of the mix) from its name, its samples' names and folders, and the sound of its
/// audio. The confidence is the best score's share of the best two, and the reasons list
/// what the guess was read from.
/// </summary>
public static class AutoMixRoleDetector
{
    private const double TrackNameWeight = 1.5;
    private const double SampleNameWeight = 1.2;
    private const double FolderWeight = 0.5;
    private const double DrumRackWeight = 0.5;

    public static AutoMixRoleGuess Detect(TrackModel track, StemFeatures features)
    {
        // The sound scores are the base; name, sample, folder and rack evidence are added on top,
        // so a strong name can outweigh a weak sound.
        var scores = SoundScores(features);
        var reasons = new List<string>();

        void Named(string what, IEnumerable<string> tags, double weight)
        {
            foreach (var tag in tags)
                if (RoleOfTag.TryGetValue(tag, out var role))
                {
                    scores[role] += weight;
                    reasons.Add($"{what} says {tag}");
                }
        }

        // The ".wav" suffix lets the track name be tagged like a sample file name; Safe keeps dots
        // and slashes in the name from being read as an extension or a folder.
        Named($"name \"{track.Name}\"", SampleTags.AutoTags(Safe(track.Name) + ".wav"), TrackNameWeight);

        var paths = track.Clips.OfType<AudioClipModel>().Select(c => c.FilePath).Distinct().ToList();
        var samplePath = track.Instrument?.SamplePath;
        if (!string.IsNullOrEmpty(samplePath))
            paths.Add(samplePath); // the sampler has no clip, the whole sound is that one file

        // The sample weights are shared out over the files, so a track with four samples gets a
        // quarter of the weight per file and many files never outweigh one.
        var weight = paths.Count == 0 ? 0 : 1.0 / paths.Count;
        foreach (var path in paths)
        {
            var file = Path.GetFileName(path);
            var fileTags = SampleTags.AutoTags(file).ToList();
            Named($"sample \"{file}\"", fileTags, SampleNameWeight * weight);
            // Tags already found in the file name are left out, so a word in both the name and the
            // folder is only counted once.
            Named("its folder", SampleTags.AutoTags(path).Except(fileTags), FolderWeight * weight);
        }

        if (track.Instrument?.Type == "drumrack")
        {
            scores[AutoMixRole.Drums] += DrumRackWeight;
            reasons.Add("Drum Rack");
        }

        // Ties are broken by the role's order, so the same scores always give the same guess.
        // There are always at least two roles, so top[1] exists.
        var top = scores.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).ToList();
        reasons.Add(Sound(features));
        // Confidence is the best score over the best two: 0.6 against 0.2 gives 0.75. When both
        // are zero it is 0 rather than a division by zero.
        return new AutoMixRoleGuess(top[0].Key,
            top[0].Value + top[1].Value > 0 ? top[0].Value / (top[0].Value + top[1].Value) : 0,
            reasons);
    }

    /// <summary>Dots and slashes become spaces, so the name reads as one file name and not as a path or an extension.</summary>
    private static string Safe(string name) => new(name.Select(c => c is '.' or '/' or '\\' ? ' ' : c).ToArray());

    /// <summary>The measured profile, in plain words.</summary>
    public static string Sound(StemFeatures f) =>
        string.Create(CultureInfo.InvariantCulture, $"{f.Low * 100:0} % below 250 Hz, {f.Bright * 100:0} % above 2.5 kHz, "
            + $"crest {f.CrestDb:0} dB, {f.OnsetsPerSecond:0.#} hits/s, sustain {f.Sustain * 100:0} %, "
            + $"plays {f.ActiveShare * 100:0} % of the time");

    /// <summary>
    /// The result rises from 0 at from to 1 at to: Ramp(0.65, 0.5, 0.8) is 0.5. The from value must
    /// differ from to.
    /// </summary>
    private static double Ramp(double x, double from, double to) =>
        Math.Clamp((x - from) / (to - from), 0, 1);

    /// <summary>
    /// One score per role, 0 to 1, from the sound alone. Each feature goes through a
    /// linear ramp clamped to <c>[0, 1]</c>, and a role scores the product of the ramps
    /// of the features it ought to have.
    /// </summary>
    public static Dictionary<AutoMixRole, double> SoundScores(StemFeatures f)
    {
        // Each role is a product of ramps, so any one feature at 0 rules that role out entirely.
        double crest = f.CrestDb, onsets = f.OnsetsPerSecond, sustain = f.Sustain, active = f.ActiveShare;
        var punchy = Ramp(crest, 8, 13);                // a transient has to be there
        var dry = 1 - Ramp(crest, 10, 16);              // no sharp transient
        var decaying = 1 - Ramp(onsets, 0.5, 1.5);      // few hits: sustained
        var tonal = 1 - Ramp(f.Low, 0.3, 0.5);          // not dominated by the lows

        return new Dictionary<AutoMixRole, double>
        {
            // deep, punchy, short
            [AutoMixRole.Kick] = Ramp(f.Low, 0.5, 0.8) * punchy * Ramp(onsets, 0.4, 1) * (1 - Ramp(sustain, 0.55, 0.85)),
            // low, without a sharp transient, and sustained
            [AutoMixRole.Bass] = Ramp(f.Low, 0.5, 0.8) * (1 - Ramp(crest, 9, 14)) * Ramp(sustain, 0.3, 0.6),
            [AutoMixRole.Hats] = Ramp(f.Bright, 0.45, 0.75) * Ramp(onsets, 0.8, 2),
            // not low, punchy, a few hits a second, not too bright
            [AutoMixRole.Snare] = tonal * punchy * Ramp(onsets, 0.3, 0.8)
                * (1 - Ramp(onsets, 4, 8)) * (1 - Ramp(f.Bright, 0.6, 0.85)),
            // like the snare, but hit more often
            [AutoMixRole.Percussion] = tonal * punchy * Ramp(onsets, 2, 4) * (1 - Ramp(f.Bright, 0.6, 0.85)),
            // a whole kit: some lows, some highs, transients and many hits a second
            [AutoMixRole.Drums] = Ramp(f.Low, 0.1, 0.25) * Ramp(f.Bright, 0.05, 0.2) * Ramp(crest, 9, 13) * Ramp(onsets, 1.5, 3),
            // sustained, playing most of the time, neither low nor bright
            [AutoMixRole.Pad] = Ramp(sustain, 0.55, 0.8) * dry * Ramp(active, 0.4, 0.8) * decaying * (1 - Ramp(f.Low, 0.5, 0.8)) * (1 - Ramp(f.Bright, 0.25, 0.45)),
            // sustained and bright
            [AutoMixRole.Atmos] = Ramp(sustain, 0.55, 0.8) * dry * Ramp(active, 0.3, 0.7) * decaying * Ramp(f.Bright, 0.25, 0.45),
            // mostly mids, held notes but not a drone
            [AutoMixRole.Lead] = 0.7 * Ramp(f.Mid, 0.5, 0.8) * tonal * Ramp(sustain, 0.3, 0.5) * (1 - Ramp(sustain, 0.75, 0.9)) * Ramp(active, 0.15, 0.35),
            // mostly mids, a few onsets a second, a moderate crest
            [AutoMixRole.Vocal] = 0.6 * Ramp(f.Mid, 0.6, 0.85) * Ramp(onsets, 1, 2) * (1 - Ramp(onsets, 6, 9)) * Ramp(crest, 9, 12) * (1 - Ramp(crest, 17, 22)),
            // plays only a small part of the time
            [AutoMixRole.FX] = 1 - Ramp(active, 0.05, 0.2),
            [AutoMixRole.Music] = 0.25 * Ramp(f.Mid, 0.3, 0.6),
            [AutoMixRole.Other] = 0.15,
        };
    }

    private static readonly IReadOnlyDictionary<string, AutoMixRole> RoleOfTag = new Dictionary<string, AutoMixRole>
    {
        ["Kick"] = AutoMixRole.Kick,
        ["Snare"] = AutoMixRole.Snare, ["Clap"] = AutoMixRole.Snare,
        ["Hi-Hat"] = AutoMixRole.Hats, ["Cymbal"] = AutoMixRole.Hats,
        ["Tom"] = AutoMixRole.Percussion, ["Percussion"] = AutoMixRole.Percussion,
        ["Drums"] = AutoMixRole.Drums, ["Fill"] = AutoMixRole.Drums,
        ["Bass"] = AutoMixRole.Bass,
        ["Lead"] = AutoMixRole.Lead, ["Vocal"] = AutoMixRole.Vocal,
        ["Synth"] = AutoMixRole.Music, ["Pluck"] = AutoMixRole.Music, ["Arp"] = AutoMixRole.Music,
        ["Chord"] = AutoMixRole.Music, ["Keys"] = AutoMixRole.Music,
        ["Guitar"] = AutoMixRole.Music, ["Strings"] = AutoMixRole.Music, ["Brass"] = AutoMixRole.Music,
        ["Pad"] = AutoMixRole.Pad, ["Atmos"] = AutoMixRole.Atmos, ["FX"] = AutoMixRole.FX,
    };
}
