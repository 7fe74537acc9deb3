using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Generators.WandAi;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    public IReadOnlyList<SectionEnergy> SectionEnergy(bool loudness = false)
    {
        var measured = MeasuredSong;
        var sections = ArrangementEnergy.Compute(Project,
            track => ArrangeRole(track).Role,
            // Clips are weighed by their gain only when no measured song is open.
            loudness && measured == null ? c => Math.Pow(10.0, c.GainDb / 20.0)
                                         : null);
        var targets = EnergyTargets.Compute(Project, track => ArrangeRole(track).Role,
            EnergyProfile);
        if (targets.Any(t => t.Target is not null))
            sections = sections.Select(s => TargetedTell(s, targets)).ToList();
        if (measured == null) return sections;
        // Only sections the measurement heard with a finite loudness are ranked; the loudest
        // of them is the 1 the others' perceived loudness is read against.
        var heard = measured.Sections.Where(s => s.MarkerId is not null && double.IsFinite(s.Lufs))
                            .GroupBy(s => s.MarkerId!.Value).ToDictionary(g => g.Key, g => g.First());
        double loudest = heard.Values.Select(s => s.Lufs).DefaultIfEmpty(double.NaN).Max();
        return sections.Select(s => heard.TryGetValue(s.MarkerId, out var h) && double.IsFinite(loudest)
            ? s with
            {
                Measured = true,
                Lufs = h.Lufs,
                // An amplitude ratio to the loudest section, as the unmeasured loudness is.
                Loudness = Math.Clamp(Math.Pow(10.0, (h.Lufs - loudest) / 20.0), 0, 1),
            }
            : s).ToList();
    }

    /// <summary>A section with the energy target it should sit at, when one applies to it.</summary>
    private static SectionEnergy TargetedTell(SectionEnergy section, IReadOnlyList<SectionTarget> targets) =>
        targets.FirstOrDefault(t => t.MarkerId == section.MarkerId) is { Target: { } target } aim
            ? section with { Target = target, TargetSource = aim.Source }
            : section;

    private TrackModel ReverbReturn() =>
        Project.Tracks.FirstOrDefault(t => t.IsReturn && t.Devices.Any(d => d.Type is "reverb" or "hybridreverb" or "convolution"))
        ?? Project.Tracks.FirstOrDefault(t => t.IsReturn && t.Devices.Count > 0);
    // For every build that leads into a drop: the track filter opens over the
    // last bars before the drop, and melodic layers throw their reverb send up.
    private void AddBuildUps(AutoArrangePlan plan, bool sends)
    {
        // Drops the points inside [start, end] and returns the value the lane held at end.
        double Clear(List<AutomationPoint> points, double start, double end, double rest, bool stepped)
        {
            if (points.Count == 0) return rest;
            double held = new AutomationLane(AutomationTarget.Volume, AutomationLane.Sort(points))
                .ValueAt(end, stepped, false).GetValueOrDefault(rest);
            points.RemoveAll(p => p.Beat >= start - 1e-9 && p.Beat <= end + 1e-9);
            return held;
        }
        double bpb = plan.BeatsPerBar;
        var throwReturn = sends ? ReverbReturn() : null;
        // Lanes are collected per track and target across all builds and written once at the end,
        // so each later build edits the points an earlier build left.
        var lanes = new Dictionary<(ulong, AutomationTarget), List<AutomationPoint>>();
        List<AutomationPoint> Lane(ulong track, AutomationTarget target)
        {
            if (!lanes.TryGetValue((track, target), out var merged))
                lanes[(track, target)] = merged = (FindLane(track, target)?.Points ?? ImmutableList<AutomationPoint>.Empty).ToList();
            return merged;
        }
        for (int s = 0; s + 1 < plan.Sections.Count; s++)
        {
            var section = plan.Sections[s];
            var next = plan.Sections[s + 1];
            if (!(section.Kind == SectionKind.Build && next.Kind == SectionKind.Drop)) continue;
            // At most the last 16 bars, never before the build itself starts.
            double start = Math.Max(section.Start, next.Start - 16 * bpb);
            foreach (var layer in plan.Layers.Where(l => l.Plays[s]))
            {
                if (Project.FindTrack(layer.TrackId) is not { } track) continue;
                bool rhythmic = AutoArranger.IsRhythmic(layer.Role);
                // Rhythmic layers sweep the highpass, everything else the lowpass.
                bool hpf = rhythmic;
                string onParam = hpf ? "hpf_on" : "lpf_on";
                string freqParam = hpf ? "hpf_freq" : "lpf_freq";
                // All builds write to this one fixed device id, so every layer's filter sweep
                // targets the same per-track filter device.
                const ulong filterId = ulong.MaxValue - 1;
                var lane = AutomationTarget.Device(filterId, onParam);
                double rest0 = GetDeviceParam(layer.TrackId, filterId, onParam);
                double freqRest = GetDeviceParam(layer.TrackId, filterId, freqParam);
                double depth = hpf ? 30.0 : 1000.0, fullSpan = hpf ? 400.0 : 20000.0;
                // A filter that is already on is never narrowed further.
                if (rest0 >= 0.5) depth = hpf ? Math.Max(depth, freqRest) : Math.Min(depth, freqRest);
                // An already-on highpass above 400 Hz would leave nothing to sweep, so the open
                // value becomes twice the depth, capped at 2000 Hz; 300 Hz opens to 600 Hz.
                if (hpf && fullSpan <= depth) fullSpan = Math.Min(depth * 2.0, 2000.0);
                // A lowpass that is already at or below the open frequency gives no sweep, so
                // neither filter lane is written.
                bool filtered = fullSpan > depth + TransitionBeatTolerance;
                if (filtered)
                {
                    var points = Lane(layer.TrackId, lane);
                    // Clear reads the held value before removing points, so a lane written by an
                    // earlier build keeps its level after this drop instead of falling back to the
                    // rest value.
                    double rest = Clear(points, start, next.Start, rest0, stepped: true);
                    if (points.Count == 0)
                        points.Add(new AutomationPoint(0, rest0));          // rest before the write, like every other lane
                    points.Add(new AutomationPoint(start, 1.0));
                    points.Add(new AutomationPoint(next.Start, rest));

                    var freq = AutomationTarget.Device(filterId, freqParam);
                    var freqPoints = Lane(layer.TrackId, freq);
                    double freqHigh = Clear(freqPoints, start, next.Start, freqRest, stepped: false);
                    if (freqPoints.Count == 0)
                        freqPoints.Add(new AutomationPoint(0, freqRest));
                    // The frequency sweeps from the closed depth at the build start to the open
                    // span at the drop, then two points on the same beat snap it back to the value
                    // the lane held there.
                    freqPoints.Add(new AutomationPoint(start, depth, 0.5));
                    freqPoints.Add(new AutomationPoint(next.Start, fullSpan));
                    freqPoints.Add(new AutomationPoint(next.Start, freqHigh));
                }
                // Melodic layers throw their reverb send up to -8 dB at the drop.
                if (throwReturn != null && !rhythmic)
                {
                    double send0 = track.Sends.TryGetValue(throwReturn.Id, out var sent) ? sent : -70.0;
                    if (send0 < -8.0)
                    {
                        const double throwHigh = -8.0;
                        var throwLane = Lane(layer.TrackId, AutomationTarget.Send(throwReturn.Id));
                        double restSend = Clear(throwLane, start, next.Start, send0, stepped: false);
                        if (throwLane.Count == 0)
                            throwLane.Add(new AutomationPoint(0, send0));
                        throwLane.Add(new AutomationPoint(start, send0, 0.5));
                        throwLane.Add(new AutomationPoint(next.Start, throwHigh));
                        // The throw rises from the resting level at the build start to -8 dB at
                        // the drop, then drops back to the level the lane held there on the same
                        // beat, so the return is a step.
                        throwLane.Add(new AutomationPoint(next.Start, restSend));
                    }
                }
            }
        }
        foreach (var ((track, target), merged) in lanes)
            SetAutomationPoints(track, target, merged, "Auto-Arrange");
    }
    // Every drop after the first gets its second half varied: MIDI clips
    // through the wand, audio clips split at the half and sliced.
    private void VaryLaterDrops(AutoArrangePlan plan, double strength)
    {
        double bpb = plan.BeatsPerBar;
        strength = Math.Clamp(strength, 0.0, 1.0);
        int first = plan.Sections.ToList().FindIndex(x => x.Kind == SectionKind.Drop);
        // The seed rises with every varied clip, so repeated drops get different variations; MIDI
        // clips cycle through four seeds.
        var seed = 0;
        for (int s = 0; s < plan.Sections.Count; s++)
        {
            var section = plan.Sections[s];
            if (section.Kind != SectionKind.Drop || s == first) continue;
            foreach (var layer in plan.Layers.Where(l => l.Plays[s]))
            {
                if (Project.FindTrack(layer.TrackId) is not { } track) continue;
                foreach (var clip in track.Clips.ToList()
                    .Where(c => c.Start >= section.Start - 1e-9 && c.End <= section.End + 1e-9))
                {
                    // The split point is the largest whole number of bars in the first half; an
                    // 18-beat clip in 4/4 splits at 8. Clips shorter than two bars on either side
                    // are skipped.
                    double half = Math.Floor(clip.Length / 2 / bpb) * bpb;
                    if (half < bpb || clip.Length - half < bpb)
                        continue;
                    try
                    {
                        switch (clip)
                        {
                            case MidiClipModel midi when midi.Pattern != null
                                                      || midi.Notes.Any(n => n.Start < half):
                                MagicWand(layer.TrackId, clip.Id, half, clip.Length,
                                    1 + seed++ % 4, strength, false, WandAiMode.Algorithm);
                                break;
                            case AudioClipModel audio:
                                var options = AudioVariation(layer.Role, audio, bpb, strength, 1 + seed++);
                                if (options != null && SplitClip(layer.TrackId, clip.Id, clip.Start + half) is { } right)
                                    SliceAndShuffle(layer.TrackId, right, options);
                                break;
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
        }
    }
    // The last bar before every section boundary becomes a fill on the
    // layers whose role takes fills.
    private void AddFills(AutoArrangePlan plan)
    {
        double bar = plan.BeatsPerBar;
        int seed = 100;
        for (int s = 0; s + 1 < plan.Sections.Count; s++)
        {
            double boundary = plan.Sections[s].End;
            foreach (var layer in plan.Layers.Where(l => l.Plays[s] && IsFillRole(l.Role)))
            {
                if (Project.FindTrack(layer.TrackId) is not { } track) continue;
                // The fill takes the clip that covers the whole last bar before the boundary, and
                // only if that clip is at least two bars long.
                if (track.Clips.FirstOrDefault(c => c.Start <= boundary - bar + 1e-9 && c.End >= boundary - 1e-9) is not { } clip
                    || clip.Length < 2 * bar) continue;
                // The fill offset is clip-relative: the last bar before the boundary, measured
                // from the clip start.
                double from = boundary - bar - clip.Start;
                try
                {
                    switch (clip)
                    {
                        case MidiClipModel midi:
                            if (midi.Pattern != null || midi.Notes.Any(n => n.Start < from))
                                MagicWand(layer.TrackId, clip.Id, from, clip.Length,
                                    1 + seed++ % 4, LearnShare, false, WandAiMode.Algorithm);
                            break;
                        default:
                            if (SplitClip(layer.TrackId, clip.Id, boundary - bar) is { } tail)
                                SliceAndShuffle(layer.TrackId, tail, new SliceShuffleOptions
                                {
                                    Mode = SliceMode.Grid, GridBeats = 0.5,
                                    Order = ShuffleOrder.Random, Amount = 1.0,
                                    AnchorEvery = 0, RepeatChance = 0.5, Seed = seed++,
                                });
                            break;
                    }
                }
                catch (ArgumentException) { }
            }
        }
    }
    // Bass lines and melodic hooks are the fill family.
    internal static bool IsFillRole(TrackRole role) =>
        role is TrackRole.Bass or TrackRole.BassSub or TrackRole.BassSupport or
                TrackRole.Lead or TrackRole.Vocal or TrackRole.Arpeggio or TrackRole.Pluck or TrackRole.Chop;
    // Slice options for varying an audio clip: rhythmic roles are shuffled on
    // a one-beat grid, sustained roles by whole bars; other roles stay as they are.
    internal static SliceShuffleOptions AudioVariation(TrackRole role, AudioClipModel clip,
        double beatsPerBar, double strength, int seed)
    {
        if (strength <= 0) return null;
        // Slices are reversed only on clips that are neither warped nor repitched.
        bool mayReverse = !clip.IsWarped && !clip.Repitch;
        if (AutoArranger.IsRhythmic(role))
            // One beat per slice, one slice per bar kept as the anchor.
            return new SliceShuffleOptions { Mode = SliceMode.Grid, GridBeats = 1.0,
                Order = ShuffleOrder.Random, Amount = Math.Min(1.0, 0.25 + strength * 0.75),
                AnchorEvery = Math.Max(1, (int)Math.Round(beatsPerBar)),
                RepeatChance = strength * 0.3,
                ReverseChance = mayReverse ? strength * 0.15 : 0.0, Seed = seed };
        if (role is TrackRole.Pad or TrackRole.Bed or TrackRole.BedCounter or TrackRole.Strings
                 or TrackRole.Ambience or TrackRole.Texture or TrackRole.Keys)
            // Whole bars, every fourth bar anchored.
            return new SliceShuffleOptions { Mode = SliceMode.Bars, Bars = 1,
                Order = ShuffleOrder.Random, Amount = Math.Min(1.0, 0.25 + strength * 0.75),
                AnchorEvery = 4, RepeatChance = strength * 0.2, Seed = seed };
        return null;
    }
    public bool IsAutoMixRunning { get;private set; }
    public double? AutoMixProgress {get;private set;} 
    public string AutoMixTemplateId
    {
        get
        {
            string? requested = Project.MixTemplate;
            // An unset or unknown template falls back to "psytrance".
            return requested != null && AutoMixTemplateOf(requested) != null ? requested : "psytrance";
        }
    }
    // The last run's result, only while the project still has the shape it was computed from.
    public AutoMixResult? AutoMixLastResult
    {
        get
        {
            var fingerprint = _autoMixResultFingerprint;
            // A change of generation or of the project fingerprint hides the stored result,
            // without clearing it.
            if (fingerprint == null || _autoMixGeneration != ProjectGeneration
                || !AutoMixFingerprintEquals(fingerprint, AutoMixFingerprint(Project, false)))
                return null;
            return _autoMixResult;
        }
    }
    internal int AutoMixStemsRendered { get;private set; }
    public AlsaFen.Core.AutoMix.AutoMixAnalysis? AutoMix
    {
        get
        {
            // Only an analysis of the current project generation is shown.
            if (_autoMixListenings.Count == 0 || _autoMixGeneration != ProjectGeneration) return null;
            // A template preview wins, then a comparison, then the cached analysis.
            if (_autoMixPreview is { } preview) return preview.Item3;
            if (_autoMixCompare is { } pair) return pair;
            // The cache key includes the project and the dismissal count, so a dismissal or a
            // project edit rebuilds the analysis.
            var key = (AutoMixTemplateId, Project, _autoMixHeard, _autoMixDismissed.Count);
            if (_autoMixCache is { } held && _autoMixCacheKey is { } heldKey && heldKey == key)
                return held;
            _autoMixCacheKey = key;
            return _autoMixCache = BuildAutoMixAnalysis();
        }
    }
    public IReadOnlyList<AlsaFen.Core.AutoMix.AutoMixAccepted> AutoMixAcceptedNow
    {
        get
        {
            if (_autoMixAccepted.Count == 0 || _autoMixGeneration != ProjectGeneration)
                return [];
            var now = AutoMixFingerprint(Project, true);
            // Accepted entries up to the last one whose fingerprint matches the current project
            // are returned; with no match the list is empty.
            var answering = _autoMixAccepted.FindLastIndex(a
                => AutoMixFingerprintEquals(a.Fingerprint, now));
            return _autoMixAccepted.Take(answering + 1).ToList();
        }
    }
}
