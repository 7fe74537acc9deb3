using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ─── 1.8: Mix Space scenes (positions only) ─────────────────────────────

    /// <summary>
    /// Imports scenes from a scenes file, matched onto this project's Mix Space
    /// tracks. Per place: a track of the same name not yet placed, else a track
    /// of the same role not yet placed; a place without a match is dropped, and
    /// a scene left without placed tracks is skipped. A scene replaces one of the
    /// same name, and the whole import is one undoable change. Returns one
    /// (scene name, tracks placed) pair per scene taken over, and throws
    /// <see cref="ArgumentException"/> when the file isn't a scenes file, or holds
    /// no scene this project can take up.
    /// </summary>
    public IReadOnlyList<(string Scene, int Tracks)> ImportMixSpaceScenes(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new ArgumentException("No such file.");
        // Files above 256 KiB are refused before reading.
        if (info.Length > 256 * 1024) throw new ArgumentException("The file is too large for a scenes file.");
        System.Text.Json.Nodes.JsonObject root;
        try
        {
            root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)) as System.Text.Json.Nodes.JsonObject
                   ?? throw new FormatException();
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException)
        {
            throw new ArgumentException("Not a Mix Space scenes file.");
        }

        if (root["format"]?.GetValue<string>() != ScenesFormat) throw new ArgumentException("Not a Mix Space scenes file.");
        // A missing version reads as 0 and is accepted; only versions above 1 are refused.
        if ((root["version"]?.GetValue<int>() ?? 0) > 1) throw new ArgumentException("The file was written by a newer version.");
        if (root["scenes"] is not System.Text.Json.Nodes.JsonArray arr || arr.Count == 0 || arr.Count > 64)
            throw new ArgumentException("The file holds no scenes (or too many).");

        var tracks = MixSpaceTracks.ToList();
        var taken = new List<(string Scene, int Tracks)>();
        var scenes = Project.MixSpaceScenes;
        // A number from the file, or the default where it is missing or not a number.
        static double D(System.Text.Json.Nodes.JsonNode? node, double fallback) =>
            node is System.Text.Json.Nodes.JsonValue value && value.TryGetValue(out double number) && double.IsFinite(number)
                ? number : fallback;
        foreach (var s in arr.OfType<System.Text.Json.Nodes.JsonObject>())
        {
            var name = (s["name"]?.GetValue<string>() ?? "").Trim();
            if (name.Length < 1 || name.Length > 60) continue;
            var places = ImmutableDictionary.CreateBuilder<ulong, MixSpaceScenePlace>();
            var ps = s["places"] as System.Text.Json.Nodes.JsonArray ?? [];
            foreach (var p in ps.OfType<System.Text.Json.Nodes.JsonObject>())
            {
                var trackName = p["track"]?.GetValue<string>();
                AutoMixRole? role = AutoMixRoles.TryParse(p["role"]?.GetValue<string>(), out var r) ? r : null;
                // Name matches are taken first, then role matches; excluding tracks already placed
                // means two places never land on one track, and the later place falls to the next
                // free track.
                var track = tracks.FirstOrDefault(t => t.Name == trackName && !places.ContainsKey(t.Id)) // same name, not yet placed
                            ?? (role is { } wanted ? tracks.FirstOrDefault(t => MixSpaceRoleOf(t.Id) == wanted && !places.ContainsKey(t.Id)) : null); // the rest by role
                if (track is null) continue;
                // Out-of-range values are clamped rather than rejected, and a missing value takes
                // its default: azimuth 0, distance 1.5, height 0, width 1.
                places[track.Id] = new MixSpaceScenePlace(
                    Math.Clamp(D(p["azimuth"], 0), -90, 90),
                    Math.Clamp(D(p["distance"], 1.5), 0.5, 40),
                    Math.Clamp(D(p["height"], 0), -2, 4),
                    Math.Clamp(D(p["width"], 1), 0, 2));
            }
            if (places.Count == 0) continue;
            // A later scene of the same name in the file replaces an earlier one, and each scene
            // also replaces the project's scene of that name.
            scenes = scenes.RemoveAll(x => x.Name == name).Add(new MixSpaceScene(name, places.ToImmutable()));
            taken.Add((name, places.Count));
        }
        if (taken.Count == 0) throw new ArgumentException("No scene in the file fits a track of this project.");

        // Every scene taken is written in this single update, so the whole import undoes as one
        // step; nothing is written when the import throws.
        Update(p => p with { MixSpaceScenes = scenes }, ImportScenesLabel);
        return taken;
    }

    /// <summary>1.15: the streaming service the mix is heard as, for the current
    /// project — held aside from the history. Null when off.</summary>
    public string? AutoMixStreaming
    {
        // The heard-as service is tied to the generation it was chosen in, so it reads as off once
        // another project is loaded, without being cleared.
        get => _streaming is var (p, g) && g == ProjectGeneration ? p : null;
    }

    /// <summary>The gain, in dB, the heard-as level puts the master fader by;
    /// 0 when off or without an analysis of this project. Never reads the file.</summary>
    public double AutoMixStreamingGainDb
    {
        get
        {
            var platform = AutoMixStreaming;
            // The gain needs an analysis from this project's generation; the last listening stands
            // in when no current analysis is held.
            if (platform is null || _autoMixListenings.Count == 0 || _autoMixGeneration != ProjectGeneration) return 0;
            return AutoMixMasterCards.StreamingGain(platform, (AutoMix?.Listening ?? _autoMixListenings[^1]).Mix.Lufs,
                (AutoMix?.Listening ?? _autoMixListenings[^1]).Mix.TruePeakDb);
        }
    }

    /// <summary>Hears the mix as a service plays it — held aside, never in
    /// history. Null turns it off. An unknown service throws ArgumentException.</summary>
    public void HearAsStreaming(string? platform)
    {
        if (platform is not null && !AutoMixMasterCards.Streaming.ContainsKey(platform))
            throw new ArgumentException($"Unknown service '{platform}': {string.Join(", ", AutoMixMasterCards.Streaming.Keys)}.");
        // Choosing the service already heard changes nothing and raises no change.
        if (AutoMixStreaming == platform) return;
        _streaming = platform is null ? null : (platform, ProjectGeneration);
        // The cached view belongs to the old service's gain, so it is dropped before the engine is
        // synced again.
        _streamingView = null;
        _sync.Apply(Project);
        RaiseChanged();
    }

    /// <summary>The project as the engine plays it while heard as a service: the
    /// master faders moved by the gain. Never the project's own — the file, the
    /// history and the analysis hold the real levels.</summary>
    private Project StreamingPlaybackView(Project project)
    {
        if (AutoMixStreaming is null) return project;
        var gain = AutoMixStreamingGainDb;
        // A zero gain plays the project itself, with no copy made.
        if (Math.Abs(gain) < 1e-9) return project;
        // Reuses the held view only for the same project instance and gain, so repeated reads hand
        // the engine the same object until either changes.
        if (_streamingView is var (p, g, view) && ReferenceEquals(p, project) && g == gain) return view;
        var played = project with { Master = project.Master with { VolumeDb = Decibels.Clamp(project.Master.VolumeDb + gain) } };
        _streamingView = (project, gain, played);
        return played;
    }

    // ─── 1.14': Mix Space — each track its own position ─────────────────────

    /// <summary>Resets every Mix Space track's position at once — one change, one
    /// undo step. Tracks without a Mix Space device are skipped; a track's motion
    /// is cleared before its position is reset.</summary>
    public int ResetAllMixSpace()
    {
        var ids = MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null).Select(t => t.Id).ToList();
        using (BeginUndoGroup(ResetAllLabel))
            foreach (var id in ids)
            {
                // Motion is cleared first so the reset position isn't overridden by keyframes; the
                // undo group keeps every track's clear and reset as one step.
                if (MixSpaceKeyframesOf(id).Count > 0) ClearMixSpaceMotion(id);
                ResetMixSpacePosition(id);
            }
        return ids.Count;
    }

    // ─── 1.14: automix from the arrangement — parts, not stems ──────────────

    /// <summary>The stretches, in beats, where every stem of a finding is flagged:
    /// single-frame gaps are bridged, stretches shorter than half a second are
    /// dropped. Empty without a fresh analysis or a stem of the finding's tracks.</summary>
    public IReadOnlyList<(double Start, double End)> AutoMixFindingStretches(AutoMixFinding finding)
    {
        if (AutoMix is not { Stale: false } a) return [];
        var stems = finding.Tracks.Select(id => a.Listening.Stems.FirstOrDefault(s => s.TrackId == id))
            .OfType<AutoMixStem>().ToList();
        if (stems.Count == 0) return [];
        // A stem is flagged in a frame when the finding's band (any band for a finding without
        // one) is active there.
        bool[] FindingMask(StemFeatures f)
        {
            var bands = finding.Band >= 0 && finding.Band < f.BandFrames.Length
                ? [finding.Band] : Enumerable.Range(0, f.BandFrames.Length).ToArray();
            var frames = f.BandFrames.Length == 0 ? 0 : f.BandFrames.Min(b => b.Length);
            return Enumerable.Range(0, frames)
                .Select(i => bands.Any(b => StemFeatures.Active(f.BandFrames[b][i], f.BandLevelDb[b]))).ToArray();
        }
        var masks = stems.Select(s => FindingMask(s.Features)).ToList();
        var n = masks.Min(m => m.Length);
        // A frame counts only when every stem of the finding is flagged there, and stems of
        // different frame counts are cut to the shortest.
        var union = Enumerable.Range(0, n).Select(i => masks.All(m => m[i])).ToArray();
        var at = AutoMixSecondsToBeat(a.Listening);
        var spans = new List<(double, double)>();
        for (var i = 0; i < n; i++)
        {
            if (!union[i]) continue;
            var j = i;
            while (j + 1 < n && (union[j + 1] || (j + 2 < n && union[j + 2]))) j++;
            var start = i * a.Listening.FrameSeconds;
            var end = (j + 1) * a.Listening.FrameSeconds;
            // Stretches are kept by their length in seconds, then turned into beats; with 0.1 s
            // frames, five flagged frames make the shortest kept stretch.
            if (end - start >= 0.5) spans.Add((at(start), at(end)));
            // Resumes after the stretch, so a bridged gap is never the start of a stretch of its
            // own.
            i = j;
        }
        return spans;
    }

    /// <summary>The held analysed parts, or null when there are none.</summary>
    public IReadOnlyList<(double Start, double End)>? AutoMixParts => _autoMixParts;

    private bool SameAutoMixParts(IReadOnlyList<(double Start, double End)>? parts) =>
        parts is null ? _autoMixParts is null :
        _autoMixParts is not null && parts.SequenceEqual(_autoMixParts);

    /// <summary>1.14': sections, not details, are the parts Auto Mix listens to —
    /// unless the user picked some of them. Null: none chosen, every section
    /// counts.</summary>
    public IReadOnlySet<int>? AutoMixPartSections { get; private set; }

    /// <summary>The arrangement's sections' names, by index — what a pick names.</summary>
    public IReadOnlyList<string> AutoMixSectionNames() =>
        [.. AutoMixSectionsOf(Project).Select(s => s.Name)];

    /// <summary>The parts table's knobs set at once. Null leaves a knob as it is;
    /// allSections clears the picked sections. An unknown section index, or an
    /// empty pick, throws ArgumentException.</summary>
    public void SetAutoMixPartsOptions(double? bars = null, IReadOnlyCollection<int>? sections = null, bool allSections = false)
    {
        if (bars is { } b && b is not (4 or 8 or 16)) throw new ArgumentException("4, 8 or 16 bars.");
        var count = AutoMixSectionsOf(Project).Length;
        if (sections is not null && (sections.Count == 0 || sections.Any(i => i < 0 || i >= count)))
            throw new ArgumentException($"Sections are 0…{count - 1}, at least one.");
        if (bars is { } v) AutoMixPartBars = v;
        // allSections wins over a pick passed in the same call.
        if (allSections) AutoMixPartSections = null;
        else if (sections is not null) AutoMixPartSections = sections.ToHashSet();
    }

    /// <summary>
    /// The parts Auto Mix should listen to for this project, in beats — up to
    /// eight of them, spread across the song. From the arrangement
    /// (AutoMixSectionsOf): each picked section of at least four beats, each at
    /// most the configured length long (but at least four beats), and — of a
    /// sectionless song only — four equal quarters when the song is longer than
    /// four parts, else the whole song. Never longer than the project up to its
    /// mastering end; a project that doesn't reach past four beats gets no parts.
    /// </summary>
    public IReadOnlyList<(double Start, double End)> AutoMixPartsPlan()
    {
        var end = MasteringEnd;
        // A time signature with no beats per bar still counts as one beat per bar.
        var length = Math.Max(1, Project.TimeSignature.BeatsPerBar) * AutoMixPartBars;
        // Sections shorter than four beats are never parts; when sections were picked, only picked
        // ones count.
        var sections = AutoMixSectionsOf(Project).Select((s, i) => (s, i)).Where(x => x.s.End - x.s.Start >= 4 && (AutoMixPartSections is null || AutoMixPartSections.Contains(x.i))).Select(x => (x.s.Start, x.s.End)).ToList();
        if (AutoMixSectionsOf(Project).Length == 0)
            sections = end <= length * 4
                ? []
                : [.. Enumerable.Range(0, 4).Select(i => (end * i / 4, end * (i + 1) / 4))];
        if (sections.Count == 0)
            return end <= 4 || (AutoMixSectionsOf(Project).Length > 0 && AutoMixPartSections is not null) ? [] : [(0, end)];
        if (sections.Count > 8)
            sections = [.. Enumerable.Range(0, 8).Select(i => sections[(int)Math.Round(i * (sections.Count - 1) / 7.0)]).Distinct()];
        return
        [
            .. sections
                .Select(s => (s.Start, Math.Max(Math.Min(s.End, s.Start + length), s.Start + 4)))
                .Select(s => (s.Start, Math.Min(s.Item2, Math.Max(end, s.Start + 4))))
        ];
    }

    /// <summary>
    /// A row per analysed part: its range, the name of the section it starts in
    /// (or its bar number), its level, its distance in dB from the loudest part
    /// and its band balances. Empty without an analysis over several parts.
    /// </summary>
    public IReadOnlyList<PartRow> AutoMixPartsTable()
    {
        if (AutoMix is not { } analysis || analysis.Listening.Parts is not { Count: > 1 } parts || analysis.Listening.MixFeatures is not { } mix) return [];
        var frame = analysis.Listening.FrameSeconds;
        var levels = mix.BandFrames;
        var cells = levels.Length == 0 ? 0 : levels.Min(b => b.Length);
        var sections = AutoMixSectionsOf(Project);
        var rows = new List<PartRow>(parts.Count);
        foreach (var (part, time) in parts.Zip(AutoMixPartTimes(parts)))
        {
            var (start, end) = part;
            var (_, heard, length) = time;
            // The part's frames are located in heard time, as the parts are laid end to end in the
            // analysed audio, not at their song positions.
            var first = (int)Math.Floor(heard / frame);
            var last = Math.Min(cells, (int)Math.Ceiling((heard + length) / frame));
            var power = new double[levels.Length];
            for (var i = Math.Max(0, first); i < last; i++)
            for (var b = 0; b < levels.Length; b++)
                power[b] += Math.Pow(10, levels[b][i] / 10.0);
            var total = power.Sum();
            var count = Math.Max(1, last - first);
            // Each balance is the share of the part's power in those bands, in dB; the small
            // offsets keep a silent part from dividing by zero.
            double Mud(int[] bands) => Math.Round(10 * Math.Log10((power.Where((_, b) => bands.Contains(b)).Sum() + 1e-12) / (total + 1e-12)), 1);
            var names = sections.Where(s => start >= s.Start && start < s.End).Select(s => s.Name).ToList();
            var display = names.FirstOrDefault() ?? $"Bar {start / Math.Max(1, Project.TimeSignature.BeatsPerBar) + 1:0}";
            rows.Add(new(start, end, display, total <= 0 ? double.NegativeInfinity : Math.Round(10 * Math.Log10(total / count), 1), 0, Mud([0, 1]), Mud([2, 3]), Mud([4, 5])));
        }
        // A silent part has no level: it's left out of the loudest, and its
        // distance from it stays -infinity.
        var loudest = rows.Where(r => double.IsFinite(r.LevelDb)).Select(r => r.LevelDb).DefaultIfEmpty(0).Max();
        var loudnesses = rows.Select(row => row with { FromLoudestDb = double.IsFinite(row.LevelDb) ? Math.Round(row.LevelDb - loudest, 1) : double.NegativeInfinity })
            .ToList();
        return loudnesses;
    }

    /// <summary>
    /// Auto Mix's analysis over the parts plan (AutoMixPartsPlan): a single part
    /// is analysed as a range, several as parts. Throws
    /// InvalidOperationException when the plan is empty.
    /// </summary>
    public Task<AutoMixAnalysis> AnalyzeAutoMixPartsAsync(IProgress<double>? progress = null, System.Threading.CancellationToken cancel = default)
    {
        var plan = AutoMixPartsPlan();
        if (plan.Count == 0) throw new InvalidOperationException("The arrangement is empty: Auto Mix listens to the arrangement.");
        return plan.Count == 1
            ? AnalyzeAutoMixAsync(range: plan[0], progress: progress, cancel: cancel)
            : AnalyzeAutoMixAsync(progress: progress, cancel: cancel, parts: plan);
    }

    // ─── song seconds ↔ Heard seconds ───────────────────────────────────────
    // The parts are heard end to end: a song second lands in the part it lies
    // in, at the same offset into that part's heard audio.

    private IEnumerable<(double Start, double Heard, double Length)> AutoMixPartTimes(
        IReadOnlyList<(double, double)> parts)
    {
        double second = 0; // the audio already laid out for the parts taken
        foreach (var (start, end) in parts)
        {
            var s = Project.TempoMap.SecondsAt(start, Project.Tempo);
            var e = Project.TempoMap.SecondsAt(end, Project.Tempo);
            // Start is in song seconds and Heard in analysed seconds: parts of 10 s and 6 s give
            // heard starts 0 and 10.
            yield return (s, second, e - s);
            second += e - s;
        }
    }

    /// <summary>A listening run's Heard second, as a song second: the part it's in,
    /// at the same offset.</summary>
    private double AutoMixSongSeconds(AutoMixListening listening, double heard)
    {
        var parts = listening.Parts;
        if (parts is null or { Count: <= 1 })
            return heard + (listening.Range is { } r ? Project.TempoMap.SecondsAt(r.Item1, Project.Tempo) : 0);
        var times = AutoMixPartTimes(parts).ToList();
        // A heard second before every part, or past the last, falls to the first or last part, and
        // so always maps to a song second.
        var hit = times.LastOrDefault(t => heard >= t.Heard, times[0]);
        return hit.Start + heard - hit.Heard;
    }

    /// <summary>A song second, as the part's second that plays it — null outside
    /// every part.</summary>
    private double? AutoMixHeardSeconds(AutoMixListening listening, double song)
    {
        var parts = listening.Parts;
        if (parts is null or { Count: <= 1 })
            return song - (listening.Range is { } r ? Project.TempoMap.SecondsAt(r.Item1, Project.Tempo) : 0);
        foreach (var (start, heard, length) in AutoMixPartTimes(parts))
            if (song >= start && song < start + length) return heard + song - start;
        return null;
    }
}
