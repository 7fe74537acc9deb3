/*
 * Generates MIDI notes into a clip range, drives Auto Mix toward a target score, reports Auto Mix
 * data as JSON or as loudness per beat, and manages spatial placements and named layouts. Each
 * generator checks its parameters, resolves one from/to range with ToolRange, and passes that
 * range and the generated notes to ReplaceRange under an undo label. The auto-fix loop alternates
 * analysis, accepting one safe finding, and undoing any step that lowered the score. Saving and
 * applying layouts group tracks by Auto Mix role with the same filter, and both use the dictionary
 * behind Layouts.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Generators;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    public IReadOnlyList<int> GenerateSeed(ulong trackId, ulong clipId, double? start, double? end, int low, int high,
        double grid, double density, int voices, double minLength, double maxLength, int minVelocity, int maxVelocity,
        int seed)
    {
        // All parameters are checked before ToolRange or ReplaceRange run, so a bad value throws
        // ArgumentException and leaves the clip unchanged.
        if (!NoteModel.IsValidPitch(low) || !NoteModel.IsValidPitch(high))
            throw new ArgumentException("Pitches must be 0..127.");
        ValidateToolNumber(grid, "Grid", 1.0 / 64, 4);
        ValidateToolNumber(density, "Density", 0, 1);
        if (voices is < 1 or > 4)
            throw new ArgumentException("Voices must be 1..4.");
        ValidateToolNumber(minLength, "Minimum length", 0, 16);
        ValidateToolNumber(maxLength, "Maximum length", 0, 16);
        if (minVelocity is < 1 or > 127 || maxVelocity is < 1 or > 127)
            throw new ArgumentException("Velocities must be 1..127.");
        // The same resolved from/to goes to the generator and to ReplaceRange, so the notes that
        // are generated and the span that is replaced agree.
        var (from, to) = ToolRange(trackId, clipId, start, end);
        return ReplaceRange(trackId, clipId, from, to,
            MidiToolsMore.Seed(from, to, low, high, grid, density, voices, minLength, maxLength, minVelocity,
                maxVelocity, Project.RootNote, Project.Scale, seed), "Generate Seed");
    }

    public IReadOnlyList<int> GenerateShape(ulong trackId, ulong clipId, double? start, double? end,
        ContourShape shape, int low, int range, double grid, double density, double gate, int seed)
    {
        if (!NoteModel.IsValidPitch(low) || range is < 0 or > 48)
            throw new ArgumentException("Low pitch 0..127, range 0..48 semitones.");
        ValidateToolNumber(grid, "Grid", 1.0 / 64, 4);
        ValidateToolNumber(density, "Density", 0, 1);
        ValidateToolNumber(gate, "Gate", 0.05, 1);
        var (from, to) = ToolRange(trackId, clipId, start, end);
        // Root note and scale come from the project at call time, so the pitches follow the
        // current key.
        return ReplaceRange(trackId, clipId, from, to,
            MidiToolsMore.Shape(from, to, shape, low, range, grid, density, gate, Project.RootNote, Project.Scale, seed),
            "Generate Shape");
    }

    public IReadOnlyList<int> GenerateStacks(ulong trackId, ulong clipId, double? start, double? end, int progression,
        double chordBeats, StackVoicing voicing, StackRhythm rhythm, bool seventh, int octave)
    {
        // Progression is an index into MidiToolsMore.Progressions; with four entries, for example,
        // only 0 to 3 are valid.
        if (progression < 0 || progression >= MidiToolsMore.Progressions.Count)
            throw new ArgumentException($"Progression must be 0..{MidiToolsMore.Progressions.Count - 1}.");
        ValidateToolNumber(chordBeats, "Chord length", 0.25, 32);
        if (octave is < 0 or > 6)
            throw new ArgumentException("Octave must be 0..6.");
        var (from, to) = ToolRange(trackId, clipId, start, end);
        return ReplaceRange(trackId, clipId, from, to,
            MidiToolsMore.Stacks(from, to, progression, chordBeats, voicing, rhythm, seventh, octave, Project.RootNote,
                Project.Scale), "Generate Chords");
    }

    /// <summary>Applies safe findings, most severe first, until the score reaches
    /// <paramref name="target"/> or nothing safe is left. A step that lowers the score is undone.</summary>
    public async Task<IReadOnlyList<AutoFixStep>> AutoFixToScoreAsync(int target, int steps = 12,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        if (target is < 1 or > 100)
            throw new ArgumentException("The target score is 1…100.");
        if (steps is < 1 or > 12)
            throw new ArgumentException("1…12 steps.");
        var log = new List<AutoFixStep>();
        // Ids already tried are skipped in later steps, so a finding whose fix was undone is not
        // picked again when the next analysis reports it.
        var tried = new HashSet<string>();
        for (var step = 0; step < steps; step++)
        {
            cancel.ThrowIfCancellationRequested();
            // Analysis runs again when none exists or the current one is marked stale, so each
            // step compares against a score for the current project.
            if (AutoMix is null || AutoMix.Stale) await AnalyzeAutoMixAsync(null, null, cancel, null, null);
            var now = AutoMix!;
            // Stops once the target is reached: with a target of 80 and a score of 82, nothing is
            // applied.
            if (now.Score >= target) break;
            // MaxBy returns null when no untried safe finding is left, which ends the loop; among
            // equal severities the first in enumeration order wins.
            var card = now.Findings
                .Where(f => AutoMixCleanCards.IsSafe(f) && !tried.Contains(f.Id))
                .MaxBy(f => f.Severity);
            if (card is null) break;
            tried.Add(card.Id);
            // Progress is reported as the fraction before each step, for example step 3 of 12
            // reports 0.25, and 1 is reported at the end.
            progress?.Report((double)step / steps);
            await AcceptAutoMixFindingAsync(card.Id, null, null, cancel);
            var after = AutoMix!.Score;
            // An equal score counts as kept; only a strictly lower score is undone.
            var kept = after >= now.Score;
            if (!kept)
            {
                Undo();
                // The cache is dropped together with the undo, so the next step does not reuse
                // data from the state that was rolled back.
                _autoMixCache = null;
                LogAutoMix($"Undone, the score fell: {card.Title}", after, now.Score);
            }
            // Every attempted step is logged with its before and after scores, whether it was kept
            // or not.
            log.Add(new AutoFixStep(card.Id, card.Title, now.Score, after, kept));
        }
        progress?.Report(1);
        return log;
    }

    /// <summary>What moving one track's fader by <paramref name="db"/> would do to its level, the
    /// mix and its distance to the planned target; null without an analysis of that track.</summary>
    public AutoMixWhatIf? AutoMixFaderWhatIf(ulong trackId, double db)
    {
        if (!double.IsFinite(db) || Math.Abs(db) > 24)
            throw new ArgumentException("−24…24 dB.");
        var analysis = AutoMix;
        // Returns null when there is no analysis or the track is not among its stems.
        if (analysis?.Listening.Stems.FirstOrDefault(s => s.TrackId == trackId) is not { } stem) return null;
        // Only stems that are not silent and have a finite level feed the mix estimates, both
        // before and after the move.
        var heard = analysis.Listening.Stems
            .Where(s => !s.Features.IsSilent && double.IsFinite(s.LevelLufs)).ToList();
        // Without a planned move, the target falls back to the stem's own level. Example: level
        // −18, target −16, db +3 gives a level after the move of −15 and a distance that goes from
        // −2 to +1.
        var levelTarget = analysis.Plan.Move(trackId)?.LevelTarget ?? stem.LevelLufs;
        return new AutoMixWhatIf(trackId,
            Math.Round(stem.LevelLufs, 1),
            Math.Round(stem.LevelLufs + db, 1),
            Math.Round(levelTarget, 1),
            Math.Round(HeardMixLufs(heard, trackId, 0), 1),
            Math.Round(HeardMixLufs(heard, trackId, db), 1),
            Math.Round(stem.LevelLufs - levelTarget, 1),
            Math.Round(stem.LevelLufs + db - levelTarget, 1));
    }

    public JsonObject AutoMixAnalysisJson()
    {
        // Throws until an analysis exists.
        var analysis = AutoMix ?? throw new InvalidOperationException("Analyze first.");
        var mix = analysis.Listening.Mix;
        return new JsonObject
        {
            ["project"] = ProjectName,
            ["template"] = analysis.TemplateId,
            ["stale"] = analysis.Stale,
            ["score"] = analysis.Stale ? null : JsonValue.Create(analysis.Score),
            ["mix"] = new JsonObject
            {
                ["lufs"] = Math.Round(mix.Lufs, 2),
                ["truePeak"] = Math.Round(mix.TruePeakDb, 2),
                ["range"] = Math.Round(mix.LoudnessRange, 2),
                ["correlation"] = Math.Round(analysis.Listening.MixCorrelation, 3),
            },
            ["tracks"] = new JsonArray([.. analysis.Listening.Stems.Select(s =>
            {
                var track = new JsonObject
                {
                    ["id"] = s.TrackId,
                    ["name"] = s.Name,
                };
                track["role"] = analysis.Roles.TryGetValue(s.TrackId, out var role) ? AutoMixRoles.Id(role) : null;
                // JSON has no value for infinity or NaN, so a level that is not finite is written
                // as null.
                track["lufs"] = double.IsFinite(s.LevelLufs) ? JsonValue.Create(Math.Round(s.LevelLufs, 2)) : null;
                track["fader"] = Math.Round(s.FaderDb, 2);
                track["bands"] = new JsonArray([.. s.Features.BandShares.Select(b => JsonValue.Create(Math.Round(b, 4)))]);
                track["correlation"] = Math.Round(s.Audio.Correlation, 3);
                // Target is null when the plan has no move for this track.
                track["target"] = analysis.Plan.Move(s.TrackId)?.LevelTarget is { } levelTarget
                    ? JsonValue.Create(Math.Round(levelTarget, 2))
                    : null;
                return track;
            })]),
            ["cards"] = new JsonArray([.. analysis.Findings.Select(f => new JsonObject
            {
                ["id"] = f.Id,
                ["kind"] = f.Kind.ToString().ToLowerInvariant(),
                ["severity"] = Math.Round(f.Severity, 3),
                ["title"] = f.Title,
                ["why"] = f.Why,
                ["tracks"] = new JsonArray([.. f.Tracks.Select(t => JsonValue.Create(t))]),
                ["fixes"] = new JsonArray([.. f.Fixes.Select(x => JsonValue.Create(x.Label))]),
            })]),
        };
    }

    /// <summary>
    /// Writes indented JSON and replaces any file at the path; it throws like AutoMixAnalysisJson
    /// when there is no analysis.
    /// </summary>
    public void ExportAutoMixJson(string path) =>
        File.WriteAllText(path, AutoMixAnalysisJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>The loudness of one track per beat over the song, from the newest listening:
    /// 10·log10 of the mean band power of the frames in each beat. Silent frames are dropped.</summary>
    public IReadOnlyList<(double Beat, double Lufs)> AutoMixLoudnessOverSong(ulong trackId)
    {
        // Returns empty when there is no listening or when the listenings belong to an older
        // project generation.
        if (_autoMixListenings.Count == 0 || _autoMixGeneration != ProjectGeneration) return [];
        // Prefers the listening of the current analysis and otherwise uses the newest one.
        var take = AutoMix?.Listening ?? _autoMixListenings[^1];
        var stem = take.Stems.FirstOrDefault(s => s.TrackId == trackId);
        if (stem is null) return [];
        var bands = stem.Features.BandFrames;
        // The frame count is the shortest band's length, so b[k] is in range for every band.
        var bins = bands.Length == 0 ? 0 : bands.Min(b => b.Length);
        var toBeat = AutoMixSecondsToBeat(take);
        var by = new SortedDictionary<int, (double LinSum, int N)>();
        for (var k = 0; k < bins; k++)
        {
            // Each band's dB value becomes linear power and the powers are summed: two bands at
            // −10 dB give 0.1 + 0.1 = 0.2.
            var lin = bands.Sum(b => Math.Pow(10, b[k] / 10.0));
            // Frames whose summed power is at or below 1e-9, which is −90 dB, count as silent and
            // are dropped.
            if (lin <= 1e-9) continue;
            // The frame start time k·FrameSeconds is mapped to a beat and floored, so each frame
            // counts toward one whole beat.
            var beat = (int)Math.Floor(toBeat(k * take.FrameSeconds));
            var (sum, n) = by.GetValueOrDefault(beat);
            by[beat] = (sum + lin, n + 1);
        }
        var row = new List<(double, double)>();
        // The mean power per beat becomes dB again: sums of 0.2 and 0.05 over two frames give
        // 0.125, which is −9.0. Beats without any frame left are missing, and the sorted
        // dictionary yields ascending beats.
        row.AddRange(by.Select(kv => ((double)kv.Key, Math.Round(10.0 * Math.Log10(kv.Value.LinSum / kv.Value.N), 1))));
        return row;
    }

    /// <summary>Spreads the azimuth of the given tracks (all placed ones by default) by
    /// <paramref name="factor"/>, keyframes included, as one undo step. Returns the number spread.</summary>
    public int SpreadMixSpace(double factor, IReadOnlyCollection<ulong>? trackIds = null)
    {
        if (!double.IsFinite(factor) || factor < 0.25 || factor > 2)
            throw new ArgumentException("Spread by 0.25 to 2 times.");
        // By default only tracks with a MixSpace device are used. Duplicates and ids that are not
        // in the project are dropped, and the count returned is taken after this filter.
        var tracks = (trackIds ?? [.. MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null).Select(t => t.Id)])
            .Distinct()
            .Where(id => Project.Tracks.Any(t => t.Id == id)).ToList();
        using (BeginUndoGroup(SpreadLabel))
        {
            foreach (var id in tracks)
            {
                RequireMixSpaceTrack(id);
                var frames = MixSpaceKeyframesOf(id);
                // With keyframes, every keyframe's azimuth is spread and written back; without
                // keyframes, only the static placement is moved.
                if (frames.Count > 0)
                {
                    AutomateMixSpacePlace(id, [.. frames.Select(f => f with
                    {
                        Azimuth = SpreadAzimuth(f.Azimuth, factor),
                    })], true, null);
                }
                else
                {
                    SetMixSpacePosition(id, SpreadAzimuth(MixSpacePlacementOf(id).Azimuth, factor), null, null, null);
                }
            }
        }
        return tracks.Count;
    }

    /// <summary>MixSpaceBalance: per plane the placed tracks and their share of the summed
    /// arrival power.</summary>
    public IReadOnlyList<PlaneShare> MixSpacePlaneBalance()
    {
        var placed = MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null)
            .Select(t => (t.Id, Plane: MixSpaceLayout.PlaneOf(MixSpacePlacementOf(t.Id).Distance))).ToList();
        // Heard levels become linear power, and a track with no heard level contributes 0.
        var power = placed.ToDictionary(p => p.Id,
            p => MixSpaceLevelHeard(p.Id) is { } db ? Math.Pow(10, db / 10) : 0.0);
        var total = power.Values.Sum();
        // One entry per plane, empty planes included. Example: tracks heard at −6 and −12 dB give
        // about 0.251 and 0.063, so shares of 0.8 and 0.2. If the total is 0, every share is 0.
        return [.. Enumerable.Range(0, MixSpaceLayout.Planes.Length).Select(i => new PlaneShare(i,
            MixSpaceLayout.PlaneNames[i],
            placed.Count(p => p.Plane == i),
            total > 0 ? Math.Round(placed.Where(p => p.Plane == i).Sum(p => power[p.Id]) / total, 3) : 0))];
    }

    /// <summary>Session preferences (<see cref="AppSettings"/>) own named layouts. Without a
    /// preferences store the session keeps them.</summary>
    private Dictionary<string, Dictionary<string, List<MixSpaceScenePlace>>> Layouts =>
        Preferences?.MixSpaceLayouts ?? _ownLayouts;

    /// <summary>
    /// Names are sorted ordinally, so upper case sorts before lower case.
    /// </summary>
    public IReadOnlyList<string> MixSpaceLayoutNames => [.. Layouts.Keys.Order(StringComparer.Ordinal)];

    /// <summary>Saves the placements of the placed tracks per role under a name; tracks without a
    /// role are left out. Overwrites. Returns the number of roles saved.</summary>
    public int SaveMixSpaceLayout(string name)
    {
        // The length is checked after trimming, so a name of only spaces is rejected.
        name = name.Trim();
        if (name.Length is 0 or > 40)
            throw new ArgumentException("A layout needs a name of 1 to 40 characters.");
        // Only tracks with an Auto Mix role (stated or heard) are saved, and the same filter
        // picks the tracks when a layout is applied.
        var roles = MixSpaceTracks.Where(t => MixSpaceRoleOf(t.Id) is not null).GroupBy(t => AutoMixRoles.Id(MixSpaceRoleOf(t.Id)!.Value))
            .ToDictionary(g => g.Key, g => g.Select(t => (t, MixSpacePlacementOf(t.Id)))
                .Select(x => new MixSpaceScenePlace(
                    Math.Round(x.Item2.Azimuth, 0), Math.Round(x.Item2.Distance, 2), Math.Round(x.Item2.Height, 2), x.Item2.Width))
                .OrderBy(p => p.Azimuth).ToList());
        // When no track has a role, nothing is stored and an existing layout under that name
        // stays.
        if (roles.Count == 0) throw new InvalidOperationException("No placed track has a role: give roles (Auto Mix) first.");
        // An existing layout with the same name is replaced.
        Layouts[name] = roles;
        PreferencesChanged?.Invoke();
        RaiseChanged();
        return roles.Count;
    }

    /// <summary>Positions placed by role (many per role cycle round-robin), as one undo step.</summary>
    public int ApplyMixSpaceLayout(string name)
    {
        if (!Layouts.TryGetValue(name, out var spots))
            throw new ArgumentException($"No layout '{name}'.");
        var applied = 0;
        using (BeginUndoGroup(ApplyLayoutLabel))
        {
            foreach (var role in MixSpaceTracks.Where(t => MixSpaceRoleOf(t.Id) is not null).GroupBy(t => AutoMixRoles.Id(MixSpaceRoleOf(t.Id)!.Value)))
            {
                // Roles that are missing from the layout or have no saved spots are skipped, and
                // those tracks keep their placement.
                if (!spots.TryGetValue(role.Key, out var spot) || spot.Count == 0) continue;
                // Tracks are ordered by current azimuth to match spots that were saved in azimuth
                // order, so left-to-right order is kept. With three tracks and two spots, they get
                // spots 0, 1, 0.
                var ordered = role.OrderBy(t => MixSpacePlacementOf(t.Id).Azimuth).ToList();
                for (var i = 0; i < ordered.Count; i++)
                {
                    var p = spot[i % spot.Count];
                    SetMixSpacePosition(ordered[i].Id, p.Azimuth, p.Distance, p.Height, p.Width);
                    applied++;
                }
            }
        }
        // Counts each position set, including repeated spots.
        return applied;
    }

    public void DeleteMixSpaceLayout(string name)
    {
        // Remove returns false for an unknown name, which is reported as an ArgumentException.
        if (!Layouts.Remove(name))
            throw new ArgumentException($"No layout '{name}'.");
        PreferencesChanged?.Invoke();
        RaiseChanged();
    }

    /// <summary>
    /// True only when the index is inside AutoMixLog and that log entry has a stored state.
    /// </summary>
    public bool HasAutoMixLogState(int index) => index >= 0 && index < AutoMixLog.Count && _logStates.ContainsKey(AutoMixLog[index]);
}
