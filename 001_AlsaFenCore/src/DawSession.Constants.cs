/*
 * Holds the shared static tables of DawSession, plus a few helpers that read session state. The
 * tables map roles, preset ids and finding kinds to groups, colours, placements, speaker settings
 * and help text. The fingerprint helpers decide whether a stored automix estimate still matches
 * the project. IsAutoMixEstimateCurrent builds a fresh fingerprint with AutoMixFingerprint and
 * compares it with the one kept in the estimate. AppendTrackFingerprint adds one track's state to
 * a running list and follows sidechain sources from track to track. DictionaryEquals,
 * ListeningScores and HasAutomationLane are small lookups over the same session.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Static and settable, so a new value applies to every DawSession at once; it defaults to two
    /// seconds.
    /// </summary>
    public static TimeSpan IsolatedStateTimeout { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Lowercase device type names; the HashSet uses the default string comparer, so a lookup with
    /// different casing does not match.
    /// </summary>
    private static readonly HashSet<string> AutoMixSpaceDevices =
        ["delay", "reverb", "echo", "multitap", "graindelay", "convolution", "doubler"];
    /// <summary>
    /// Each of the thirteen roles appears in exactly one group here, so every role maps to a single
    /// stem. The list order is the group order.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, AutoMixRole[] Roles)> StemGroups =
    [
        ("Drums", [AutoMixRole.Kick, AutoMixRole.Snare, AutoMixRole.Hats, AutoMixRole.Percussion, AutoMixRole.Drums]),
        ("Bass", [AutoMixRole.Bass]),
        ("Music", [AutoMixRole.Music, AutoMixRole.Pad, AutoMixRole.Lead, AutoMixRole.Atmos]),
        ("Vocals", [AutoMixRole.Vocal]),
        ("FX", [AutoMixRole.FX, AutoMixRole.Other]),
    ];

    /// <summary>
    /// Splits band indices 0 to 5 into three ranges, {0,1}, {2,3,4} and {5}; each index belongs to
    /// exactly one range.
    /// </summary>
    private static readonly int[][] MixSpaceBandGroups = [[0, 1], [2, 3, 4], [5]];
    /// <summary>The three range boundaries: 100 Hz, 1 kHz, 6 kHz.</summary>
    private static readonly double[] MaskingBandHz = [100, 1000, 6000];
    /// <summary>
    /// Four entries, each 2.0.
    /// </summary>
    public static readonly double[] GenreCurveSpread = [2.0, 2.0, 2.0, 2.0];

    /// <summary>
    /// Matches a whole name made of digits, a hyphen and exactly one of the three words, with case
    /// kept. "12-MIDI" matches; "12-midi" and "3-Audio 2" do not.
    /// </summary>
    private static readonly Regex DefaultTrackNamePattern =
        new(@"^\d+-(Audio|MIDI|Group)$", RegexOptions.CultureInvariant);
    private static readonly MidiSource ControllerRenderSource = MidiSource.ControlChange(15, 127);

    // Krumhansl-Schmuckler key profiles (major, minor), tonic first.
    private static readonly double[] MajorProfile =
        [6.35, 2.23, 3.48, 2.33, 4.38, 4.09, 2.52, 5.19, 2.39, 3.66, 2.29, 2.88];
    /// <summary>
    /// Both profiles have twelve entries, one per pitch class, counted in semitones above the
    /// tonic.
    /// </summary>
    private static readonly double[] MinorProfile =
        [6.33, 2.68, 3.52, 5.38, 2.6, 3.53, 2.54, 4.75, 3.98, 2.69, 3.34, 3.17];

    // Loop lengths, smallest to largest.
    public static readonly IReadOnlyList<double> DjLoopSizes =
        [0.125, 0.25, 0.5, 1, 2, 4, 8, 16, 32];

    // Audio file extensions, lowercase with the dot.
    public static readonly string[] FitAudioExtensions =
        [".wav", ".wave", ".aif", ".aiff", ".flac", ".mp3", ".ogg"];

    /// <summary>
    /// Static, so all sessions in the process share this one lock.
    /// </summary>
    private static readonly Lock KeyStepClaimLock = new();
    /// <summary>
    /// Static and settable, defaulting to true, so one switch covers every session.
    /// </summary>
    public static bool KeyStepAutoScan { get; set; } = true;
    /// <summary>
    /// Stopwatch.Frequency is ticks per second, so this gap is one second in Stopwatch ticks. On a
    /// 10 MHz timer that is 10,000,000 ticks.
    /// </summary>
    private static readonly long MidiBurstGap = Stopwatch.Frequency;

    /// <summary>
    /// Holds one sentence per listed finding kind, fifteen in all. Reading a kind that is not
    /// listed through the indexer throws KeyNotFoundException; TryGetValue returns false instead.
    /// </summary>
    public static readonly IReadOnlyDictionary<AutoMixFindingKind, string> KindHelp =
        new Dictionary<AutoMixFindingKind, string>
        {
            [AutoMixFindingKind.Headroom] =
                "Headroom: how close the mix and its limiter run to full scale, and whether the Master keeps its peaks safe without flattening the music.",
            [AutoMixFindingKind.LowEnd] =
                "Low end: the kick and the bass — how they share the bottom octaves, whether they are in tune and in time, and whether the lows stay in the middle.",
            [AutoMixFindingKind.Conflict] =
                "Conflicts: two tracks that sound in the same band at the same place and time, so the ear cannot tell them apart.",
            [AutoMixFindingKind.Balance] =
                "Balance: a role louder or quieter against the others than the genre's template keeps it.",
            [AutoMixFindingKind.Depth] =
                "Depth: what stands in front and what behind — a near part that is too quiet, a far part that is too bright.",
            [AutoMixFindingKind.LowCut] =
                "Low cut: lows a part does not need, which only muddy the bottom of the mix.",
            [AutoMixFindingKind.WideLows] =
                "Wide lows: stereo under 150 Hz, which cancels in mono and on a club system.",
            [AutoMixFindingKind.Space] =
                "Space: reverbs and delays — how wet, how long, in time with the song, and whether a voice is too dry.",
            [AutoMixFindingKind.Section] =
                "Sections: the balance in one part of the song falling away from the rest, or a chorus that does not lift.",
            [AutoMixFindingKind.Tone] =
                "Tone: the mix's spectrum against the reference or the genre's curve, mud, a sharp vocal, rumble.",
            [AutoMixFindingKind.Return] =
                "Returns: the reverb and delay tracks — their tone, their level, esses that reach them.",
            [AutoMixFindingKind.Image] =
                "Image: width, mono compatibility, a mix that leans to one side, phase between tracks.",
            [AutoMixFindingKind.Sibilance] =
                "Sibilance: esses and harsh cymbals — the 5–9 kHz that cuts on headphones.",
            [AutoMixFindingKind.Bus] =
                "Buses: parts that belong together without a group to glue them, or a group that runs hot.",
            [AutoMixFindingKind.Edit] =
                "Edits: clicks, rides that jump, mutes and solos left on, the ending, leftovers — the clean-up before export.",
        };

    /// <summary>The render outputs, as the project stores their keys.</summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Deliverables =
    [
        ("main", "Main"),
        ("instrumental", "Instrumental"),
        ("acappella", "A cappella"),
        ("vocalup", "Vocal Up"),
        ("vocaldown", "Vocal Down"),
        ("tv", "TV Mix"),
    ];

    /// <summary>
    /// Every preset carries the same six setting keys, so a reader of one key can handle any
    /// preset. From dry through club and hall to cathedral, size and decay rise while damping and
    /// low_cut fall. Plate sits outside that scale, with the highest damping and low_cut.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Label, IReadOnlyDictionary<string, double> Settings)> RoomPresets =
        new Dictionary<string, (string, IReadOnlyDictionary<string, double>)>
        {
            // size, decay, damping; low_cut, width; level
            ["dry"] = ("Dry Studio", new Dictionary<string, double>
            {
                ["size"] = 0.2, ["decay"] = 0.4, ["damping"] = 9000,
                ["low_cut"] = 200, ["width"] = 0.8, ["level"] = -6,
            }),
            ["club"] = ("Small Club", new Dictionary<string, double>
            {
                ["size"] = 0.4, ["decay"] = 0.9, ["damping"] = 6000,
                ["low_cut"] = 150, ["width"] = 1.0, ["level"] = -2,
            }),
            ["hall"] = ("Hall", new Dictionary<string, double>
            {
                ["size"] = 0.75, ["decay"] = 2.2, ["damping"] = 5000,
                ["low_cut"] = 120, ["width"] = 1.3, ["level"] = 0,
            }),
            ["cathedral"] = ("Cathedral", new Dictionary<string, double>
            {
                ["size"] = 1.0, ["decay"] = 5.5, ["damping"] = 3500,
                ["low_cut"] = 100, ["width"] = 1.6, ["level"] = 0,
            }),
            ["plate"] = ("Plate", new Dictionary<string, double>
            {
                ["size"] = 0.35, ["decay"] = 1.6, ["damping"] = 11000,
                ["low_cut"] = 250, ["width"] = 1.2, ["level"] = -1,
            }),
        };

    /// <summary>
    /// Gives a "#RRGGBB" colour for each of the thirteen roles used in StemGroups.
    /// </summary>
    public static readonly IReadOnlyDictionary<AutoMixRole, string> RoleColors =
        new Dictionary<AutoMixRole, string>
        {
            [AutoMixRole.Kick] = "#E5534B",
            [AutoMixRole.Snare] = "#F07E4F",
            [AutoMixRole.Hats] = "#F2C14E",
            [AutoMixRole.Percussion] = "#D9A441",
            [AutoMixRole.Drums] = "#E06C5A",
            [AutoMixRole.Bass] = "#9B6BE0",
            [AutoMixRole.Lead] = "#4F9BE8",
            [AutoMixRole.Vocal] = "#E86FB0",
            [AutoMixRole.Music] = "#5BBF7A",
            [AutoMixRole.Pad] = "#4FB3A9",
            [AutoMixRole.Atmos] = "#7FA8C9",
            [AutoMixRole.FX] = "#B3B34F",
            [AutoMixRole.Other] = "#999999",
        };

    /// <summary>
    /// The first four ids match the TiltGroups keys. "other" and "mix" have no TiltGroups entry, so
    /// a lookup there needs TryGetValue.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Label)> ScoreGroups =
    [
        ("vocals", "Vocals"), ("drums", "Drums"), ("bass", "Bass"),
        ("music", "Music"), ("other", "Other tracks"), ("mix", "The whole mix"),
    ];

    /// <summary>
    /// FX and Other belong to no group here, unlike in StemGroups.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AutoMixRole[]>
        TiltGroups = new Dictionary<string, AutoMixRole[]>
        {
            ["vocals"] = [AutoMixRole.Vocal],
            ["drums"] = [AutoMixRole.Kick, AutoMixRole.Snare, AutoMixRole.Hats,
                AutoMixRole.Percussion, AutoMixRole.Drums],
            ["bass"] = [AutoMixRole.Bass],
            ["music"] = [AutoMixRole.Music, AutoMixRole.Pad, AutoMixRole.Lead, AutoMixRole.Atmos],
        };

    public static readonly string[] AlternativeNames = ["Alt 1 More Air", "Alt 2 Tighter", "Alt 3 Mirrored Untangled"];
    /// <summary>
    /// Each tuple is a label followed by the four values in PlaceParams order. Its distances (1.5,
    /// 4, 10) are the same steps used in MixSpaceStages.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Label, double Azimuth, double Distance, double Height, double Width)> PlacePresets =
        new Dictionary<string, (string, double, double, double, double)>
        {
            // azimuth, distance, height, width
            ["lead"] = ("Lead vocal", 0, 1.5, 0.2, 0.6),
            ["backing"] = ("Backing", 40, 4, 0.3, 1.2),
            ["bass"] = ("Bass", 0, 1.5, -0.3, 0.6),
            ["drums"] = ("Drums", 0, 4, 0, 1.2),
            ["pad"] = ("Wide pad", 0, 10, 0.8, 1.8),
            ["fx"] = ("Far FX", 60, 10, 1.2, 1.2),
        };

    /// <summary>
    /// Each stage maps a role to azimuth, distance, height and width in PlaceParams order. Club,
    /// band and orchestra cover all thirteen roles. Podcast covers only seven and has no Kick,
    /// Snare, Hats, Percussion, Drums or Bass. For those roles the indexer throws on podcast, so
    /// lookups must allow for a missing role.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<AutoMixRole, (double Azimuth, double Distance, double Height, double Width)>>
        MixSpaceStages =
            new Dictionary<string, IReadOnlyDictionary<AutoMixRole, (double, double, double, double)>>
            {
                // Kick and bass share azimuth 0 and distance 1.5, the nearest distance used. Bass
                // sits slightly lower, at height -0.3.
                ["club"] = new Dictionary<AutoMixRole, (double, double, double, double)>
                {
                    [AutoMixRole.Kick] = (0, 1.5, 0, 0.6), [AutoMixRole.Bass] = (0, 1.5, -0.3, 0.6),
                    [AutoMixRole.Snare] = (0, 2, 0.1, 0.8), [AutoMixRole.Drums] = (0, 2, 0, 1),
                    [AutoMixRole.Hats] = (25, 4, 0.8, 0.8), [AutoMixRole.Percussion] = (-35, 4, 0.4, 0.8),
                    [AutoMixRole.Lead] = (-20, 2.5, 0.5, 1), [AutoMixRole.Vocal] = (0, 1.5, 0.3, 0.8),
                    [AutoMixRole.Music] = (35, 4, 0.5, 1.2), [AutoMixRole.Pad] = (-50, 10, 0.8, 1.6),
                    [AutoMixRole.Atmos] = (60, 10, 1.2, 1.8), [AutoMixRole.FX] = (-70, 10, 1, 1.2),
                    [AutoMixRole.Other] = (40, 4, 0.3, 1),
                },
                ["band"] = new Dictionary<AutoMixRole, (double, double, double, double)>
                {
                    // In this stage only the vocal is at distance 1.5. Every drum role sits at 4,
                    // behind it.
                    [AutoMixRole.Kick] = (0, 4, -0.2, 0.6), [AutoMixRole.Snare] = (5, 4, 0, 0.6),
                    [AutoMixRole.Hats] = (20, 4, 0.8, 0.6), [AutoMixRole.Drums] = (0, 4, 0.2, 1.2),
                    [AutoMixRole.Percussion] = (-45, 4, 0.3, 0.8), [AutoMixRole.Bass] = (-15, 3, -0.2, 0.6),
                    [AutoMixRole.Lead] = (30, 3, 0.3, 0.8), [AutoMixRole.Music] = (-35, 3, 0.3, 0.8),
                    [AutoMixRole.Vocal] = (0, 1.5, 0.2, 0.6), [AutoMixRole.Pad] = (45, 10, 0.6, 1.4),
                    [AutoMixRole.Atmos] = (-55, 10, 1, 1.6), [AutoMixRole.FX] = (60, 10, 0.8, 1),
                    [AutoMixRole.Other] = (-25, 4, 0.2, 1),
                },
                ["orchestra"] = new Dictionary<AutoMixRole, (double, double, double, double)>
                {
                    // Here every drum role is at distance 10, while the vocal stays at 1.5, so the
                    // rhythm section is pushed furthest back.
                    [AutoMixRole.Music] = (-40, 4, 0.2, 1.2), [AutoMixRole.Pad] = (-25, 4, 0.2, 1.4),
                    [AutoMixRole.Lead] = (20, 4, 0.3, 1), [AutoMixRole.Bass] = (50, 6, 0, 1),
                    [AutoMixRole.Drums] = (0, 10, 0.5, 1.4), [AutoMixRole.Percussion] = (15, 10, 0.5, 1),
                    [AutoMixRole.Kick] = (0, 10, 0.3, 1), [AutoMixRole.Snare] = (-10, 10, 0.4, 1),
                    [AutoMixRole.Hats] = (10, 10, 0.8, 1), [AutoMixRole.Vocal] = (0, 1.5, 0.2, 0.6),
                    [AutoMixRole.Atmos] = (0, 10, 1.2, 2), [AutoMixRole.FX] = (-60, 10, 1, 1.2),
                    [AutoMixRole.Other] = (30, 4, 0.2, 1),
                },
                ["podcast"] = new Dictionary<AutoMixRole, (double, double, double, double)>
                {
                    // Vocal and lead share one narrow centre spot (width 0.4). Music, pad and
                    // atmos stay centred but at distance 10.
                    [AutoMixRole.Vocal] = (0, 1.5, 0, 0.4), [AutoMixRole.Lead] = (0, 1.5, 0, 0.4),
                    [AutoMixRole.Music] = (0, 10, 0, 1.6), [AutoMixRole.Pad] = (0, 10, 0.3, 1.8),
                    [AutoMixRole.Atmos] = (0, 10, 0.5, 2), [AutoMixRole.FX] = (40, 4, 0.2, 1),
                    [AutoMixRole.Other] = (-40, 4, 0.2, 1),
                },
            };

    /// <summary>
    /// Each speaker gets a label, a flag, a list of five-number tuples and six trailing numbers.
    /// The flag is set only for phone and club. The club key here is separate from the club entries
    /// in RoomPresets and MixSpaceStages.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, MixSpeaker> MixSpeakers =
        new Dictionary<string, MixSpeaker>
        {
            ["phone"] = new("Phone", true,
                [(1, 0, 350, 0, 0.71), (3, 3, 1500, 3, 1), (8, 7, 7000, 0, 0.71)],
                [-40, -18, -3, 2, 1, -12]),
            ["laptop"] = new("Laptop", false,
                [(1, 0, 200, 0, 0.71), (3, 3, 1000, 2, 0.8), (8, 6, 12000, 0, 0.71)],
                [-30, -10, -1, 1, 0, -3]),
            ["earbuds"] = new("Earbuds", false,
                [(1, 1, 40, 0, 0.71), (2, 2, 100, 3, 0.71), (7, 5, 8000, 2, 0.71)],
                [-6, 2, 0, 0, 0, 1]),
            ["car"] = new("Car", false,
                [(1, 1, 30, 0, 0.71), (2, 2, 80, 5, 0.71), (3, 3, 300, -2, 1), (7, 5, 10000, -3, 0.71)],
                [3, 4, -2, 0, 0, -3]),
            ["club"] = new("Club (mono)", true,
                [(2, 2, 70, 4, 0.71), (8, 6, 14000, 0, 0.71)],
                [3, 3, 0, 0, 0, -1]),
        };

    /// <summary>
    /// Same order as the tuple fields of PlacePresets and MixSpaceStages, so index i names field i.
    /// </summary>
    private static readonly string[] PlaceParams = ["azimuth", "distance", "height", "width"];
    public static readonly string[] MixSpaceEases = ["linear", "smooth", "hold"];
    public static readonly string[] MixSpacePatterns = ["orbit", "pendulum", "approach", "drift"];
    /// <summary>
    /// ConditionalWeakTable keys by array reference, not by contents, so two equal byte arrays get
    /// separate entries. An entry is dropped once its array is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], IReadOnlyList<DeviceParamInfo>>
        ModularParamCache = new();

    /// <summary>
    /// All four checks must pass: the token is not cancelled, no automix run is active, the
    /// generation is unchanged and the fingerprints are equal. The &amp;&amp; operator
    /// short-circuits, so the costly fresh fingerprint is built only when the cheap checks already
    /// pass.
    /// </summary>
    private bool IsAutoMixEstimateCurrent(ref AutoMixEstimateState a) =>
        !a.token.IsCancellationRequested && !IsAutoMixRunning &&
        a.generation == ProjectGeneration && AutoMixFingerprintEquals(
            AutoMixFingerprint(Project, true, null), a.estimated.Fingerprint);

    /// <summary>
    /// The seen set stops each track from being added twice and stops loops through sidechains. If
    /// a group or return is reached after the first track, the whole project fingerprint is added
    /// in its place and the walk ends there. Sidechain sources are visited only after all of this
    /// track's own parts, so each track's parts stay together.
    /// </summary>
    private static void AppendTrackFingerprint(TrackModel t, ref FingerprintState a)
    {
        // Add returns false for a track that is already present. If A sidechains from B and B from
        // A, starting at A adds A, then B, and the return to A stops here.
        if (!a.seen.Add(t.Id)) return;
        // The count is taken after this track was added, so above one means this is not the
        // starting track.
        if (a.seen.Count > 1 && (t.IsGroup || t.IsReturn))
        {
            a.parts.AddRange(AutoMixFingerprint(a.project, true, null));
            return;
        }
        a.parts.Add(t.Id); a.parts.Add(t.VolumeDb); a.parts.Add(t.Pan);
        a.parts.Add(t.Mute); a.parts.Add(t.Disabled); a.parts.Add(t.Clips);
        // A null instrument becomes "" so the entry still takes its place and later parts keep
        // their positions; the same holds for Sidechain and State below.
        a.parts.Add(t.Automation); a.parts.Add((object?)t.Instrument ?? "");
        a.parts.Add(t.Channel); a.parts.Add(t.ClipEffects); a.parts.Add(t.TuningRetune);
        foreach (var dv in t.Devices)
        {
            a.parts.Add(dv.Id); a.parts.Add(dv.Type); a.parts.Add(dv.Bypass);
            a.parts.Add(dv.Params); a.parts.Add((object?)dv.Sidechain ?? "");
            a.parts.Add((object?)dv.State ?? "");
        }
        foreach (var r in t.Racks)
        { a.parts.Add(r.Id); a.parts.Add(r.Bypass); }
        // A second pass over the devices, so that recursion into sources only starts after the
        // racks are added.
        foreach (var dv in t.Devices)
        {
            var sc = dv.Sidechain;
            // Source ids that FindTrack does not resolve are skipped without adding anything.
            if (sc is not null && a.project.FindTrack(sc.SourceTrackId) is { } src)
                AppendTrackFingerprint(src, ref a);
        }
    }
    /// <summary>
    /// Same reference is equal at once. Otherwise the counts must match and each key of x must be
    /// in y with a value that object.Equals accepts. With matching counts, that makes the key sets
    /// the same, assuming both dictionaries use the same key comparer. For example, {a:1} against
    /// {a:1,b:2} fails on count.
    /// </summary>
    internal static bool DictionaryEquals<TK, TV>(
        IReadOnlyDictionary<TK, TV> x, IReadOnlyDictionary<TK, TV> y)
        where TK : notnull =>
        ReferenceEquals(x, y) || x.Count == y.Count && x.All(kv =>
            y.TryGetValue(kv.Key, out var b) && Equals(b, kv.Value));
    /// <summary>
    /// Looks up the listening at index i, and an index out of range throws. A listening with no
    /// stored score gives (null, null); otherwise the first two score items are returned.
    /// </summary>
    private (int?, int?) ListeningScores(int i) =>
        _autoMixScores.TryGetValue(_autoMixListenings[i], out var s)
            ? (s.Item1, s.Item2) : (null, null);
    /// <summary>
    /// Track id 0 means the master, which is checked only through its own lanes. For any other
    /// track, a lane on the track or in any of its session clips counts. An unknown track id gives
    /// false.
    /// </summary>
    private bool HasAutomationLane((ulong Track, AutomationTarget Target) key) =>
        key.Track == 0
            ? Project.Master.Automation.Any(l => l.Target == key.Target)
            : Project.FindTrack(key.Track) is { } track
              && (track.FindLane(key.Target) is not null
                  || track.SessionClips.Values.Any(c => c.Automation.Any(
                      l => l.Target == key.Target)));
}
