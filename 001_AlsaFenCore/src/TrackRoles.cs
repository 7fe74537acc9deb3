using System.Text.RegularExpressions;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>
/// Reading a track's role from the evidence it carries: a role's exact name, keywords in a name
/// or a sample's file name, the rhythm and range of its notes, or the sound of a sample. Every
/// reading is a guess with its evidence (<see cref="TrackRoleGuess"/>), never a stored fact.
/// </summary>
public static class TrackRoles
{
    /// <summary>Keyword confidence: a whole word in a name is strong evidence.</summary>
    private const double KeywordConfidence = 0.9;

    /// <summary>Whole-word keywords per role, in the order a name is read: the specific drum
    /// pieces first, loops and whole kits last, so "Drum Loop" is a Loop and "Kick" never a kit.</summary>
    private static readonly (TrackRole Role, string[] Words)[] Keywords =
    [
        (TrackRole.Kick, ["kick", "kicks", "kck", "bd", "bassdrum"]),
        (TrackRole.Snare, ["snare", "snares", "snr", "sd", "rimshot"]),
        (TrackRole.Clap, ["clap", "claps", "clp"]),
        (TrackRole.Hats, ["hat", "hats", "hihat", "hihats", "hh", "oh", "ch"]),
        (TrackRole.Cymbal, ["cymbal", "cymbals", "crash", "ride", "cym", "splash", "china"]),
        (TrackRole.Toms, ["tom", "toms"]),
        (TrackRole.Perc, ["perc", "percs", "percussion", "shaker", "conga", "congas", "bongo", "bongos", "rim", "tamb", "tambourine", "cowbell", "clave", "woodblock"]),
        (TrackRole.Vocal, ["vocal", "vocals", "vox", "voice", "acapella", "acappella", "choir", "adlib", "adlibs"]),
        (TrackRole.Bass, ["bass", "bassline", "sub", "808", "reese"]),
        (TrackRole.Arp, ["arp", "arps", "arpeggio", "arpeggiator"]),
        (TrackRole.Pluck, ["pluck", "plucks"]),
        (TrackRole.Lead, ["lead", "leads", "melody", "hook", "topline"]),
        (TrackRole.Chords, ["chord", "chords", "stab", "stabs"]),
        (TrackRole.Keys, ["keys", "piano", "rhodes", "organ", "ep", "wurli", "clav"]),
        (TrackRole.Pad, ["pad", "pads"]),
        (TrackRole.Strings, ["string", "strings", "violin", "violins", "viola", "cello", "orchestra"]),
        (TrackRole.Brass, ["brass", "horn", "horns", "trumpet", "trombone", "sax", "saxophone"]),
        (TrackRole.Guitar, ["guitar", "guitars", "gtr", "gtrs"]),
        (TrackRole.Atmos, ["atmos", "atmo", "atmosphere", "ambience", "ambient", "drone", "texture", "soundscape", "field"]),
        (TrackRole.Fx, ["fx", "sfx", "riser", "risers", "sweep", "impact", "uplifter", "downlifter", "whoosh", "noise", "transition"]),
        (TrackRole.Synth, ["synth", "synths"]),
        (TrackRole.Loop, ["loop", "loops", "groove", "top", "tops"]),
        (TrackRole.Drums, ["drum", "drums", "beat", "beats", "kit", "break", "breaks", "breakbeat"]),
    ];

    private static readonly Regex Tokens = new(@"[A-Za-z]+|[0-9]+", RegexOptions.CultureInvariant);

    /// <summary>The kit pieces and whole kits.</summary>
    public static bool IsDrum(TrackRole role) => role is TrackRole.Kick or TrackRole.Snare or TrackRole.Clap
        or TrackRole.Hats or TrackRole.Cymbal or TrackRole.Toms or TrackRole.Perc or TrackRole.Drums;

    /// <summary>The role's name as a track is named after it ("" for no role).</summary>
    public static string DisplayName(TrackRole role) => role switch
    {
        TrackRole.None => "",
        TrackRole.Perc => "Percussion",
        TrackRole.Fx => "FX",
        TrackRole.BassSub => "Sub Bass",
        TrackRole.BassSupport => "Bass Support",
        TrackRole.BedCounter => "Bed Counter",
        TrackRole.Atmos => "Atmosphere",
        _ => role.ToString(),
    };

    /// <summary>The colour a track named after the role gets: one hue per family.</summary>
    public static string Color(TrackRole role) => role switch
    {
        TrackRole.Kick => "#E5534B",
        TrackRole.Snare or TrackRole.Clap => "#F07E4F",
        TrackRole.Hats or TrackRole.Cymbal => "#F2C14E",
        TrackRole.Toms or TrackRole.Perc => "#D9A441",
        TrackRole.Drums or TrackRole.Loop => "#E06C5A",
        TrackRole.Bass or TrackRole.BassSub or TrackRole.BassSupport => "#9B6BE0",
        TrackRole.Keys or TrackRole.Chords => "#4F9BE8",
        TrackRole.Vocal or TrackRole.Chop => "#E86FB0",
        TrackRole.Guitar => "#5BBF7A",
        TrackRole.Pad or TrackRole.Strings or TrackRole.Brass or TrackRole.Bed or TrackRole.BedCounter => "#4FB3A9",
        TrackRole.Lead or TrackRole.Arp or TrackRole.Arpeggio or TrackRole.Pluck or TrackRole.Synth => "#3FC1D9",
        TrackRole.Atmos or TrackRole.Ambience or TrackRole.Texture or TrackRole.Granular => "#7F8FA6",
        TrackRole.Fx => "#B0B7C3",
        _ => "#9AA0A6",
    };

    /// <summary>
    /// The role a name states exactly: a role's display or enum name, case-insensitive, optionally
    /// followed by a number ("Bass", "Hats 2"); null for any other name.
    /// </summary>
    public static TrackRole? FromRoleName(string? name)
    {
        var text = (name ?? "").Trim();
        // The " 2" suffix that auto naming adds still reads as the role.
        var suffix = Regex.Match(text, @"^(.*\S)\s+\d+$", RegexOptions.CultureInvariant);
        if (suffix.Success) text = suffix.Groups[1].Value;
        if (text.Length == 0) return null;
        foreach (var role in Enum.GetValues<TrackRole>())
            if (role != TrackRole.None && (string.Equals(text, DisplayName(role), StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, role.ToString(), StringComparison.OrdinalIgnoreCase)))
                return role;
        return null;
    }

    /// <summary>
    /// A whole-word keyword in a track name, or in the file name of a sample path (the folders
    /// are not read). Unknown when no word names a role.
    /// </summary>
    public static TrackRoleGuess FromName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return TrackRoleGuess.Unknown;
        bool isPath = name.IndexOfAny(['/', '\\']) >= 0
            || Regex.IsMatch(name, @"\.(wav|wave|aif|aiff|flac|mp3|ogg|m4a)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var text = isPath ? Path.GetFileNameWithoutExtension(name) : name;
        // "Bass Drum" is a kick, not a bass.
        text = Regex.Replace(text, @"bass[\s_\-]*drum", "bassdrum", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var words = Tokens.Matches(text).Select(m => m.Value.ToLowerInvariant()).ToList();
        // CamelCase and glued words ("HiHat", "KickLoop") also count word by word.
        words.AddRange(Regex.Matches(text, @"[A-Z][a-z]+|[a-z]+", RegexOptions.CultureInvariant)
            .Select(m => m.Value.ToLowerInvariant()).Where(w => !words.Contains(w)));
        if (words.Contains("hi") && words.Contains("hat")) words.Add("hihat");
        foreach (var (role, keys) in Keywords)
            if (words.FirstOrDefault(w => keys.Contains(w)) is { } word)
                return new TrackRoleGuess(role, isPath ? TrackRoleSource.FileName : TrackRoleSource.Keyword,
                    KeywordConfidence, word);
        return TrackRoleGuess.Unknown;
    }

    /// <summary>
    /// One reading from several (a track's samples): the role every known reading agrees on; pieces
    /// of a kit that disagree read as Drums; otherwise a clear majority, at a confidence scaled by
    /// its share; Unknown when nothing is known or no role leads.
    /// </summary>
    public static TrackRoleGuess Combine(IReadOnlyList<TrackRoleGuess> guesses)
    {
        var known = guesses.Where(g => g is { Known: true }).ToList();
        if (known.Count == 0) return TrackRoleGuess.Unknown;
        var groups = known.GroupBy(g => g.Role).OrderByDescending(g => g.Count()).ToList();
        if (groups.Count == 1) return groups[0].MaxBy(g => g.Confidence)!;
        if (known.All(g => IsDrum(g.Role)))
            return new TrackRoleGuess(TrackRole.Drums, known[0].Source, known.Max(g => g.Confidence) * 0.8,
                string.Join(", ", groups.Select(g => g.First().Evidence).Distinct().Take(3)));
        var lead = groups[0];
        if (lead.Count() * 2 <= known.Count) return TrackRoleGuess.Unknown;
        var best = lead.MaxBy(g => g.Confidence)!;
        return best with { Confidence = best.Confidence * lead.Count() / known.Count };
    }

    /// <summary>
    /// A role from the notes a track plays: on a drum rack, or with notes spread over the drum map,
    /// drums; chords when notes sound together (pads when they are held a bar or more); a low single
    /// line is a bass; a fast high line an arp; any other single line a lead.
    /// </summary>
    public static TrackRoleGuess FromNotes(IReadOnlyList<NoteModel> notes, double beatsPerBar, bool isRack)
    {
        if (notes.Count == 0) return TrackRoleGuess.Unknown;
        var pitches = notes.Select(n => n.Pitch).Distinct().Count();
        if (isRack)
            return pitches == 1 && notes[0].Pitch == 36
                ? new TrackRoleGuess(TrackRole.Kick, TrackRoleSource.Notes, 0.6, "one pad on C1")
                : new TrackRoleGuess(TrackRole.Drums, TrackRoleSource.Notes, 0.6, "drum pads");
        var sorted = notes.OrderBy(n => n.Start).ToList();
        // How many notes sound together at each note's start, on average.
        double overlap = sorted.Average(n => sorted.Count(o => o.Start <= n.Start + 1e-6 && o.Start + o.Duration > n.Start + 1e-6));
        var ordered = notes.Select(n => n.Pitch).OrderBy(p => p).ToList();
        int median = ordered[ordered.Count / 2];
        double length = sorted.Average(n => n.Duration);
        if (overlap >= 2.5)
            return length >= Math.Max(1, beatsPerBar)
                ? new TrackRoleGuess(TrackRole.Pad, TrackRoleSource.Notes, 0.55, "held chords")
                : new TrackRoleGuess(TrackRole.Chords, TrackRoleSource.Notes, 0.55, "chords");
        if (median < 48)
            return new TrackRoleGuess(TrackRole.Bass, TrackRoleSource.Notes, 0.6, "low line");
        double span = sorted[^1].Start + sorted[^1].Duration - sorted[0].Start;
        double perBeat = span > 0 ? notes.Count / span : 0;
        if (perBeat >= 3 && length <= 0.5)
            return new TrackRoleGuess(TrackRole.Arp, TrackRoleSource.Notes, 0.5, "fast line");
        return new TrackRoleGuess(TrackRole.Lead, TrackRoleSource.Notes, 0.45, "single line");
    }

    /// <summary>
    /// A role from the sound of one sample: its timbre embedding's band balance and its length.
    /// Short hits with the energy low read as a kick, bright short hits as hats (cymbals when they
    /// ring), mid hits as snares; long sounds low in the spectrum as a bass. Unknown otherwise.
    /// </summary>
    public static TrackRoleGuess FromSound(SampleEmbedding embedding, double seconds)
    {
        var v = embedding.Vector;
        if (v.Length != SampleEmbedding.Dimensions || !double.IsFinite(seconds) || seconds <= 0) return TrackRoleGuess.Unknown;
        // The band axes follow the 32 mel and 11 cepstral axes (see SampleSimilarity).
        const int timbre = SampleSimilarity.MelBands + SampleSimilarity.MfccCount;
        double low = v[timbre + 8], presence = v[timbre + 9], high = v[timbre + 18], mid = v[timbre + 19];
        double total = low + mid + high + presence;
        if (!(total > 1e-9)) return TrackRoleGuess.Unknown;
        double lowShare = low / total, brightShare = (high + presence) / total;
        if (seconds <= 1.5)
        {
            if (lowShare >= 0.6) return new TrackRoleGuess(TrackRole.Kick, TrackRoleSource.Audio, 0.5, "low hit");
            if (brightShare >= 0.6)
                return seconds > 0.6
                    ? new TrackRoleGuess(TrackRole.Cymbal, TrackRoleSource.Audio, 0.45, "bright ringing hit")
                    : new TrackRoleGuess(TrackRole.Hats, TrackRoleSource.Audio, 0.45, "bright hit");
            if (mid / total >= 0.4) return new TrackRoleGuess(TrackRole.Snare, TrackRoleSource.Audio, 0.35, "mid hit");
            return TrackRoleGuess.Unknown;
        }
        return lowShare >= 0.6
            ? new TrackRoleGuess(TrackRole.Bass, TrackRoleSource.Audio, 0.4, "low sound")
            : TrackRoleGuess.Unknown;
    }
}
