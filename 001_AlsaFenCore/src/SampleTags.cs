using System.Text.RegularExpressions;

namespace AlsaFen.Core;

/// <summary>
/// Turns where a sample lives and what it is called into tags.
/// </summary>
public static partial class SampleTags
{
    /// <summary>
    /// What folders and file names are worked out from. No extensions and no administrative words - a file called
    /// <c>render_FINAL_v2.wav</c>, or a folder that is simply a year, has to tag nothing rather than everything.
    /// </summary>
    private static readonly (string Name, string[] Words)[] Vocabulary =
    [
        ("Kick",       ["kick", "kicks", "kik", "bd", "bassdrum"]),
        ("Snare",      ["snare", "snares", "snr", "sd"]),
        ("Clap",       ["clap", "claps", "clp"]),
        ("Hi-Hat",     ["hat", "hats", "hihat", "hihats", "hh", "chh", "ohh", "closedhat", "openhat"]),
        ("Cymbal",     ["cymbal", "cymbals", "crash", "ride", "splash", "china"]),
        ("Tom",        ["tom", "toms"]),
        ("Percussion", ["perc", "percs", "percussion", "shaker", "conga", "bongo", "rim", "rimshot", "tamb",
                        "tambourine", "cowbell", "clave", "snap"]),
        ("Drums",      ["drum", "drums", "breakbeat", "break", "breaks", "groove", "beat", "kit"]),
        ("Bass",       ["bass", "bassline", "sub", "808", "reese"]),
        ("Lead",       ["lead", "leads"]),
        ("Synth",      ["synth", "synths", "saw", "supersaw"]),
        ("Pad",        ["pad", "pads"]),
        ("Pluck",      ["pluck", "plucks"]),
        ("Arp",        ["arp", "arps", "arpeggio"]),
        ("Chord",      ["chord", "chords", "stab", "stabs"]),
        ("Keys",       ["keys", "piano", "rhodes", "organ", "epiano"]),
        ("Guitar",     ["guitar", "gtr", "guitars"]),
        ("Strings",    ["string", "strings", "violin", "cello"]),
        ("Brass",      ["brass", "horn", "horns", "trumpet", "sax"]),
        ("Vocal",      ["vocal", "vocals", "vox", "voc", "acapella", "chant", "choir", "spoken", "phrase"]),
        ("FX",         ["fx", "sfx", "riser", "risers", "sweep", "impact", "downlifter", "uplifter", "whoosh",
                        "noise", "reverse", "glitch", "transition"]),
        ("Atmos",      ["atmos", "atmosphere", "ambience", "ambient", "texture", "drone", "soundscape"]),
        ("Loop",       ["loop", "loops", "lp"]),
        ("One-shot",   ["oneshot", "oneshots", "shot", "shots", "hit", "hits"]),
        ("Fill",       ["fill", "fills"]),
    ];

    /// <summary>
    /// Genres are indexed after Vocabulary, and the first tag to claim a word keeps it. So a word
    /// in both lists, such as "ambient", tags by instrument (Atmos), not by genre.
    /// </summary>
    private static readonly (string Name, string[] Words)[] Genres =
    [
        ("Psytrance",   ["psytrance", "psy", "goa", "fullon", "darkpsy", "forest"]),
        ("Trance",      ["trance", "uplifting"]),
        ("Techno",      ["techno"]),
        ("House",       ["house", "techhouse", "deephouse"]),
        ("Drum & Bass", ["dnb", "drumandbass", "jungle", "neurofunk"]),
        ("Dubstep",     ["dubstep", "riddim"]),
        ("Hip-Hop",     ["hiphop", "boombap"]),
        ("Trap",        ["trap", "drill"]),
        ("Lo-Fi",       ["lofi"]),
        ("Ambient",     ["chillout", "downtempo"]),
    ];

    /// <summary>
    /// Static initializers run in text order, so this has to stay below Vocabulary and Genres.
    /// Placed above them, BuildIndex would read null arrays.
    /// </summary>
    private static readonly Dictionary<string, string> TagOfWord = BuildIndex();

    /// <summary>What people search and browse by. The name is what gets shown and stored.</summary>
    public static IReadOnlyList<string> Categories { get; } = [.. Vocabulary.Select(v => v.Name), .. Genres.Select(g => g.Name)];

    /// <summary>
    /// Maps every word, in any case, to its tag name. "KIK", "kik" and "Kick" all give "Kick".
    /// </summary>
    private static Dictionary<string, string> BuildIndex()
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, words) in Vocabulary.Concat(Genres))
            foreach (var word in words)
                index.TryAdd(word, name);
        return index;
    }

    // Tempo is read from the file name only, not from its folders. 60-200 covers the whole of dance music without
    // reading track numbers ("track_08_128bpm.mp3") or years as tempos.
    [GeneratedRegex(@"(?<![0-9])([6-9][0-9]|1[0-9][0-9]|200)\s*-?\s*bpm(?![a-z])", RegexOptions.IgnoreCase)]
    private static partial Regex BpmPattern();

    // A key is a single letter A-G with an optional accent and an optional major or minor, and has to be all of it:
    // "faded", "big" and "disco" all open with letters in A-G.
    [GeneratedRegex(@"^([A-Ga-g])(#|b|sharp|flat)?(m|min|minor|maj|major|dur|moll)?$")]
    private static partial Regex KeyPattern();

    /// <summary>
    /// "#" is its own word so that a sharp survives splitting. Every other punctuation mark is
    /// dropped.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z]+|[0-9]+|#")]
    private static partial Regex WordPattern();

    /// <summary>
    /// The tags a file gets from wherever it lives and what it is called: the nearest three folders - the library
    /// root is where those stop mattering, and a directory outside it does not say what a sample is - and its name,
    /// walked out of the joins the writer made.
    /// </summary>
    public static IReadOnlyList<string> AutoTags(string path, string? root = null)
    {
        // The order tags are found in is kept: the file name's words, then each folder outward,
        // then tempo, then key.
        var tags = new List<string>();
        var name = Path.GetFileNameWithoutExtension(path);
        var parts = new List<string> { name };
        var directory = Path.GetDirectoryName(path);
        // The root is made a full path so it can be compared with the file's directories. The
        // comparison is ordinal, so it also depends on case.
        var stop = root == null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Only three folders are read, e.g. "Lib/Drums/Kicks/Acoustic/kick_01.wav" reads Acoustic,
        // Kicks and Drums, and stops sooner at the root.
        for (var depth = 0; depth < 3 && !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory), depth++)
        {
            // Only the directories between the file and the library root are about the sound; past the root is
            // somebody else's path.
            if (stop != null && string.Equals(Path.TrimEndingDirectorySeparator(directory), stop, StringComparison.Ordinal))
                break;
            // The full directory path is compared against the root, but only its last segment is
            // tagged.
            parts.Add(Path.GetFileName(directory));
        }

        foreach (var part in parts)
        {
            var words = Words(part);
            for (var i = 0; i < words.Count; i++)
            {
                // A word can add a tag and also be the first half of a pair, so "Hi Hat" checks
                // "Hi", "Hat" and "HiHat".
                if (TagOfWord.TryGetValue(words[i], out var tag))
                    Add(tag);

                // "One Shot" is a pair of words the writer split - read together they can name a tag neither
                // names on its own.
                if (i + 1 < words.Count && TagOfWord.TryGetValue(words[i] + words[i + 1], out var paired))
                    Add(paired);
            }
        }

        // Only the first tempo in the name counts. "Kick_128bpm" gives "128 BPM", and "128 - BPM"
        // also matches.
        var bpm = BpmPattern().Match(name);
        if (bpm.Success)
            Add($"{int.Parse(bpm.Groups[1].Value)} BPM");

        var key = Key(name);
        if (key != null)
            Add(key);

        return tags;

        // Removes duplicates that are spelled the same, case and all. Every tag here comes from
        // the fixed names, so case never differs.
        void Add(string tag)
        {
            if (!tags.Contains(tag))
                tags.Add(tag);
        }
    }

    /// <summary>
    /// A file name as words. Takes only <c>[A-Za-z]+|[0-9]+|#</c> runs, so the punctuation writers join with
    /// (<c>_</c>, <c>-</c>, spaces) drops out, and an upper-case letter after a lower-case one also opens a word -
    /// "OneShot" is two words.
    /// </summary>
    private static List<string> Words(string text) =>
        WordPattern().Matches(Regex.Replace(text, "(?<=[a-z])(?=[A-Z])", " ")).Select(m => m.Value).ToList();

    /// <summary>
    /// The key a name gives, worded as "C# minor" or "Eb major", or null.
    /// </summary>
    public static string? Key(string name)
    {
        // Splits on spaces, underscores, dashes, dots and brackets. Camel-case joins are not
        // split, so "LeadGm" stays one token and is not a key.
        var tokens = Regex.Split(name, @"[\s_\-\.\(\)\[\]]+").Where(t => t.Length > 0).ToList();
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            // The minor is often set apart - "Bass_Gm_140", "Lead E min" - and is still the file's key.
            if (i + 1 < tokens.Count && Regex.IsMatch(tokens[i + 1], "^(m|min|minor|maj|major)$", RegexOptions.IgnoreCase))
                token += tokens[i + 1].ToLowerInvariant();

            var match = KeyPattern().Match(token);
            if (!match.Success)
                continue;

            var accent = match.Groups[2].Value;
            var quality = match.Groups[3].Value.ToLowerInvariant();
            // A bare letter is too weak to count. "Take A" or "Side B" names no key, so an accent
            // or a quality is required.
            if (accent.Length == 0 && quality.Length == 0)
                continue;

            // A token opening in lower case is taken as a word, not a key.
            if (char.IsLower(token[0]))
                continue;

            // "sharp" and "flat" are written as "#" and "b": "Ebmaj" gives "Eb major", "F#m" gives
            // "F# minor".
            var tonic = char.ToUpperInvariant(match.Groups[1].Value[0])
                      + (accent is "#" or "sharp" ? "#" : accent is "b" or "flat" ? "b" : "");
            // With no quality, or with "maj", "major" or "dur", the key is taken as major.
            var minor = quality is "m" or "min" or "minor" or "moll";
            return $"{tonic} {(minor ? "minor" : "major")}";
        }
        return null;
    }

    /// <summary>
    /// What a person types, mapped to what is stored: a tag that means what "Kik" means is stored as "Kick", and
    /// anything else is kept as typed. Trimmed and limited, so a pasted line cannot become the tag.
    /// </summary>
    public static string Normalize(string tag)
    {
        var trimmed = Regex.Replace(tag.Trim(), @"\s+", " ");
        // Callers drop the empty result, so whitespace alone never becomes a tag.
        if (trimmed.Length == 0)
            return "";
        // A known word is stored as its tag name: "kik" or "BD" gives "Kick".
        if (!Categories.Contains(trimmed, StringComparer.OrdinalIgnoreCase) && TagOfWord.TryGetValue(trimmed, out var category))
            return category;
        // A category typed in another case, e.g. "drum & bass", is stored under its shown name
        // "Drum & Bass".
        var named = Categories.FirstOrDefault(c => string.Equals(c, trimmed, StringComparison.OrdinalIgnoreCase));
        // Free text longer than MaxTagLength is cut to its first 40 characters.
        return named ?? (trimmed.Length <= MaxTagLength ? trimmed : trimmed.Substring(0, MaxTagLength));
    }

    public const int MaxTagLength = 40;
}
