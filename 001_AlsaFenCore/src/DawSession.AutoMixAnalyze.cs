using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>The headless DAW. All edits go through here; all state is immutable and undoable.</summary>
public sealed partial class DawSession : IDisposable
{
    /// <summary>Per finding id, what changed since the findings shown before: an id not shown before is
    /// «new», one whose severity rose is «worse», one whose severity fell is «better». Nothing when there
    /// is nothing of this project to compare with. Also the titles of the findings that have gone.</summary>
    private (Dictionary<string, AutoMixChange> Changes, List<string> Gone) AutoMixChangesSince(
        AutoMixListening listening, IReadOnlyList<AutoMixFinding> findings)
    {
        // When findings share an id, the first one's severity and title stand for all of them.
        var cards = findings.GroupBy(f => f.Id)
            .ToDictionary(g => g.Key, g => (g.First().Severity, g.First().Title));

        // The earlier findings change only when a different listening arrives. Showing the same
        // listening again keeps the same comparison, and a new project generation drops it.
        if (_autoMixShown is (var shownListening, var shownFor, var shownCards) && shownFor == ProjectGeneration)
        {
            // What was shown for another listening of this project becomes what the new one is compared with.
            if (!ReferenceEquals(shownListening, listening)) _autoMixShownBefore = shownCards;
        }
        else _autoMixShownBefore = null;
        // This is recorded only after the earlier findings have been chosen, so a listening is
        // never compared with itself.
        _autoMixShown = (listening, ProjectGeneration, cards);

        var changes = new Dictionary<string, AutoMixChange>();
        var before = _autoMixShownBefore;
        // With nothing to compare with, every finding goes unmarked and nothing is reported as
        // gone.
        if (before is null) return (changes, new List<string>());

        foreach (var (id, card) in cards)
            if (!before.TryGetValue(id, out var old))
                changes[id] = AutoMixChange.New;
            else if (card.Severity > old.Severity + 0.05)
                changes[id] = AutoMixChange.Worse;
            else if (card.Severity < old.Severity - 0.05)
                changes[id] = AutoMixChange.Better;

        // A finding counts as gone when its id no longer appears, whatever its severity was.
        var gone = before.Where(b => !cards.ContainsKey(b.Key)).Select(b => b.Value.Title).ToList();
        return (changes, gone);
    }

    /// <summary>Whether a track throws to the Auto Mix delay return: its send to that return is
    /// automated with at least one point.</summary>
    private bool AutoMixThrowing(ulong trackId)
    {
        var delay = Project.Returns.FirstOrDefault(r => r.Name == "Auto Mix Delay");
        if (delay is null) return false;
        var curve = Project.FindTrack(trackId)?.FindLane(AutomationTarget.Send(delay.Id));
        return curve is { Points.Count: > 0 };
    }

    /// <summary>10 ms in beats at the project's tempo.</summary>
    private double AutoMixClickFadeBeats => Math.Round(0.01 * Project.Tempo / 60.0, 4);

    /// <summary>The clips on a track that start or end on a loud sample without a fade, which clicks.
    /// Whether a sample is loud is read once per file and frame and kept.</summary>
    private List<AutoMixCleanCards.ClipEdge> AutoMixClickEdges(TrackModel track)
    {
        bool Loud(ulong sample, string path, long frames, int channels, long at)
        {
            if (at < 0 || at >= frames) return false;
            // Loud samples are kept by file path and frame, so clips of the same file share what
            // has been read.
            if (_clickSamples.TryGetValue((path, at), out var loud)) return loud;
            Span<float> one = stackalloc float[1];
            bool any = false;
            // At least one channel is read, even when the count is zero, and the loop stops at the
            // first loud channel.
            for (int c = 0; c < Math.Max(1, channels) && !any; c++)
                any = Samples.Engine.ReadFrames(sample, c, at, one) == 1
                    && Math.Abs(one[0]) >= 0.02;
            return _clickSamples[(path, at)] = any;
        }

        var edges = new List<AutoMixCleanCards.ClipEdge>();
        foreach (var clip in track.Clips.OfType<AudioClipModel>())
        {
            // Warped, reversed and repitched clips are skipped, and so are disabled ones.
            if (!clip.Enabled || clip.IsWarped || clip.Reverse || clip.Repitch) continue;
            if (!Samples.TryGet(clip.FilePath, out var loaded)) continue;
            int rate = loaded.Info.SampleRate;
            long frames = (long)loaded.Info.Frames;
            // The first and the last source frame the clip plays.
            long source = (long)Math.Round(clip.SourceStart * rate);
            // This is the last frame the clip plays, one before the end. When it lies past the end
            // of the file, Loud returns false.
            long last = (long)Math.Round(clip.PlaybackSourceSeconds(clip.Length, Project.Tempo) * rate) - 1;
            // A clip that starts at the file's first frame is not checked on its way in.
            bool onIn = clip.FadeIn <= TransitionBeatTolerance && source > 0
                && Loud(loaded.Item1, clip.FilePath, frames, loaded.Info.Channels, source);
            bool onOut = clip.FadeOut <= TransitionBeatTolerance
                && Loud(loaded.Item1, clip.FilePath, frames, loaded.Info.Channels, last);
            if (onIn || onOut) edges.Add(new AutoMixCleanCards.ClipEdge(clip.Id, onIn, onOut));
        }
        return edges;
    }

    /// <summary>Whether a track is dry: every send at -60 dB or below and no space device running on it.</summary>
    private bool AutoMixDry(ulong trackId)
    {
        if (Project.FindTrack(trackId) is not { } track) return false;
        // A track with no sends counts as dry as long as no space device is running on it.
        return track.Sends.Values.All(db => db <= -60)
            && !track.Devices.Any(d => !d.Bypass && AutoMixSpaceDevices.Contains(d.Type));
    }

    // ── Auto Mix: listening to the result ────────────────────────────────────────

    /// <summary>A kept listening brought up to date with the faders moved since it was heard, as long as
    /// nothing else about the project differs from what was heard. Each moved stem is shifted by its
    /// change, and the mix's loudness by the power the changes added. Null when no kept listening fits
    /// or a moved fader is automated.</summary>
    private AutoMixListening? AutoMixFaderMoved(object[] now)
    {
        var project = Project;
        var sends = project.Tracks
            .SelectMany(t => t.Devices)
            .Concat(project.Master.Devices)
            .Where(d => d.Sidechain is { Point: SidechainPoint.PostMixer })
            .Select(d => d.Sidechain!.SourceTrackId)
            .ToHashSet();

        // The newest kept listening is tried first.
        for (var i = _autoMixListenings.Count - 1; i >= 0; i--)
        {
            var j = _autoMixListenings[i];
            // A listening without stems can not say what a gain would do.
            if (j.Stems.Count == 0) continue;
            var faders = j.Stems.ToDictionary(s => s.TrackId, s => s.FaderDb);
            // The fingerprint is taken with this listening's own fader values, so only fader moves
            // may differ; any other change in the project makes the listening unusable.
            if (!AutoMixFingerprintEquals(j.Fingerprint, AutoMixFingerprint(project, true, faders)))
                continue;

            var stems = new List<AutoMixStem>(j.Stems.Count);
            double addedPower = 0;
            bool pastSends = false;
            foreach (var stem in j.Stems)
            {
                var back = project.FindTrack(stem.TrackId)!;
                // A positive change means the fader was raised since this listening was heard.
                var change = back.VolumeDb - stem.FaderDb;
                // Exact equality is enough here, because an unmoved fader keeps the same stored
                // value.
                if (change == 0) { stems.Add(stem); continue; }
                // A fader moved by automation has to be heard again.
                if (stem.FaderAutomated) return null;

                var track = project.FindTrack(stem.TrackId)!;
                // A track feeding a sidechain after the mixer, or a pre-fader return, changes more than
                // its own stem: the stems are then only estimated.
                if (sends.Contains(stem.TrackId)
                    || (stem.ReturnsDb > 0 && project.Tracks.Any(r => r is { IsReturn: true, PreFader: true }
                        && ReturnWeight(track, r) > 0)))
                    pastSends = true;

                // The stem's measures shift by the change.
                var moved_ = stem with
                {
                    Audio = stem.Audio.Shifted(change),
                    Features = stem.Features.Shifted(change),
                    FaderDb = stem.FaderDb + change,
                };
                // Loudness adds as power, not in decibels, so each moved stem adds the difference
                // of its powers before and after the move.
                addedPower += Math.Pow(10, moved_.LevelLufs / 10.0) - Math.Pow(10, stem.LevelLufs / 10.0);
                stems.Add(moved_);
            }

            // The mix's loudness moves by the power the changes added, without a render.
            var measured = Math.Pow(10, j.Mix.Lufs / 10.0);
            // The floor at a millionth of the measured power, 60 dB down, keeps the logarithm
            // finite when lowered faders remove more power than the mix had. For example, a mix at
            // -14 LUFS with one stem at -20 raised by 6 dB adds about 0.0298 of power to 0.0398,
            // so the mix rises by about 2.4 dB.
            var delta = 10 * Math.Log10(Math.Max(measured + addedPower, measured * 1e-6) / measured);
            // A mix measured as silent gives a delta that is not finite, so the heard mix is kept
            // as it was.
            var mix = !double.IsFinite(delta)
                ? j.Mix
                : j.Mix with { Lufs = j.Mix.Lufs + delta, TruePeakDb = j.Mix.TruePeakDb + delta };
            // The mix is always marked as estimated here, and the stems only when a move reaches
            // past its own stem.
            return j with { Fingerprint = now, Mix = mix, Stems = stems, MixEstimated = true, StemsEstimated = pastSends };
        }
        return null;
    }

    // ── Auto Mix: measuring an estimated mix ─────────────────────────────────────

    /// <summary>Whether the master shapes the sound: a device not bypassed, or its strip with the gate,
    /// compressor, saturation or limiter on.</summary>
    internal static bool AutoMixMasterShapes(Project project)
    {
        var master = ForAutoMixRender(project).Master;
        var strip = master.Channel.Strip;
        return master.Devices.Any(d => !d.Bypass)
            || (!strip.Bypass && new[] { "gate_on", "comp_on", "sat_on", "lim_on" }
                .Any(t => strip.Param(t) >= 0.5));
    }

    /// <summary>The measure of an estimated mix still running.</summary>
    internal Task? AutoMixEstimateTask { get; private set; }

    /// <summary>Measures an estimated mix later by hearing it, once per fingerprint; a newer request
    /// cancels the one before.</summary>
    private void MeasureAutoMixMixLater(AutoMixListening estimated)
    {
        // A request for the fingerprint already being measured starts nothing new.
        if (_autoMixEstimateFor is { } last && AutoMixFingerprintEquals(last, estimated.Fingerprint)) return;
        _autoMixEstimate?.Cancel();
        var cancel = _autoMixEstimate = new CancellationTokenSource();
        _autoMixEstimateFor = estimated.Fingerprint;
        AutoMixEstimateTask = MeasureAutoMixMixAsync(estimated, ProjectGeneration, cancel.Token);
    }

    private async Task MeasureAutoMixMixAsync(AutoMixListening estimated, long generation, CancellationToken token)
    {
        try
        {
            await Task.Delay(AutoMixEstimateDelay, token);
            // After every wait, an edit to the project in the meantime means the result no longer
            // applies, so it is dropped.
            if (ProjectGeneration != generation) return;
            if (estimated.StemsEstimated)
            {
                // The stems are estimated too: every track is heard again.
                await ListenAutoMixAsync(new Progress<double>(), 0, 1, token);
                if (ProjectGeneration != generation) return;
            }
            else
            {
                // Only the mix is heard again, with no stems, over the analyzed stretch.
                var render = await RenderAutoMixAsync(ForAutoMixRender(Project), Array.Empty<ulong>(),
                    new Progress<double>(), 0, 1, token, AutoMixRangeStart, AutoMixRangeEnd);
                if (ProjectGeneration != generation) return;
                _autoMixListenings.Add(
                    estimated with { Mix = AutoMixMixStats.Of(render.Mix), MixEstimated = false });
                // At most 16 listenings are kept, and the oldest goes first.
                if (_autoMixListenings.Count > 16) _autoMixListenings.RemoveAt(0);
                _autoMixHeard++;
            }
            // The cache is cleared so that the next read of Auto Mix sees the measured mix.
            _autoMixCache = null;
            RaiseChanged();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException) { }
    }

    /// <summary>The planes chosen for the stems' tracks, for those that have one.</summary>
    private Dictionary<ulong, AutoMixPlane> AutoMixChosenPlanes(IReadOnlyList<AutoMixStem> stems)
    {
        var chosen = new Dictionary<ulong, AutoMixPlane>();
        foreach (var stem in stems)
            if (AutoMixPlanes.TryParse(Project.FindTrack(stem.TrackId)?.MixPlane, out var plane))
                chosen[stem.TrackId] = plane;
        return chosen;
    }

    /// <summary>Where a track is placed in the mix space: azimuth, distance, height and width. A track
    /// not found is placed ahead at the farthest distance.</summary>
    private AutoMixPlace AutoMixPlaceOf(ulong trackId)
    {
        // A track that is not found is placed straight ahead, at full distance, with no height and
        // a width of 1.
        if (Project.FindTrack(trackId) is not { } track) return new AutoMixPlace(0, MaxStrength, 0, 1);
        var place = MixSpacePlacementOf(trackId);
        return new AutoMixPlace(place.Azimuth, place.Distance, place.Height, place.Width);
    }

    /// <summary>Uses one of the named templates from now on. The change is made to the project, so it
    /// is saved with it and can be undone.</summary>
    public void SetAutoMixTemplate(string templateId)
    {
        if (AutoMixTemplateOf(templateId) is null)
            throw new ArgumentException($"Unknown template '{templateId}': {string.Join(", ", AutoMixTemplateChoices.Select(t => t.Id))}.");
        // Choosing the template already in use adds no undo step.
        if (templateId == AutoMixTemplateId) return;
        var own = AutoMixUserTemplates.FirstOrDefault(t => t.Id == templateId);
        // A user template is copied into the project so that it is saved and undone with it.
        Update(p => p with { MixTemplate = templateId, MixTemplateCopy = own }, "Set Mix Template");
    }

    /// <summary>Sets a track's role in Auto Mix; <c>null</c> clears it.</summary>
    public void SetAutoMixRole(ulong trackId, string? role)
    {
        var track = Project.FindTrack(trackId)
            ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (track.IsReturn) throw new ArgumentException("Return tracks have no role in Auto Mix.");
        if (role is not null && !AutoMixRoles.TryParse(role, out _))
            throw new ArgumentException($"Unknown role '{role}': {string.Join(", ", AutoMixRoles.All.Select(AutoMixRoles.Id))}.");
        UpdateTrack(trackId, t => t with { MixRole = role }, "Set Mix Role");
    }

    /// <summary>Sets a track's plane in Auto Mix; <c>null</c> clears it.</summary>
    public void SetAutoMixPlane(ulong trackId, string? plane)
    {
        var track = Project.FindTrack(trackId)
            ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (track.IsReturn) throw new ArgumentException("Return tracks have no plane in Auto Mix.");
        if (plane is not null && !AutoMixPlanes.TryParse(plane, out _))
            throw new ArgumentException($"Unknown plane '{plane}': {string.Join(", ", AutoMixPlanes.All.Select(AutoMixPlanes.Id))}.");
        UpdateTrack(trackId, t => t with { MixPlane = plane }, "Set Mix Plane");
    }

    /// <summary>Cancels the running analysis, if there is one.</summary>
    public void CancelAutoMix() => _autoMixCancel?.Cancel();

    /// <summary>The stretch the mix was last analyzed over, in beats. <c>null</c> is the whole arrangement.</summary>
    public (double Start, double End)? AutoMixRange => _autoMixRange;
    private double AutoMixRangeStart => _autoMixRange?.Start ?? 0;
    private double? AutoMixRangeEnd => _autoMixRange?.End;

    /// <summary>Renders the project and works out what is wrong with the mix, without moving a fader.</summary>
    public async Task<AutoMixAnalysis> AnalyzeAutoMixAsync(string? templateId = null,
        IProgress<double>? progress = null, CancellationToken cancel = default,
        (double Start, double End)? range = null,
        IReadOnlyList<(double Start, double End)>? parts = null)
    {
        EndAutoMixPreview();
        EndAutoMixCompare();
        // The stretch is checked after the preview and comparison have ended but before any state
        // changes, so a bad stretch leaves the last range in place.
        if (range is { } stretch && (!double.IsFinite(stretch.Start) || !double.IsFinite(stretch.End)
            || stretch.Start < 0 || stretch.End - stretch.Start < 4))
            throw new ArgumentException("A stretch to analyze runs from a beat ≥ 0 at least 4 beats long.");
        // Parts: the stretch runs from the first part's start to the last part's end; a lone part is the stretch.
        if (parts is { Count: > 0 })
        {
            if (range is not null) throw new ArgumentException("A stretch or parts, not both.");
            var set = parts.OrderBy(p => p.Start).ToList();
            if (set.Any(p => !double.IsFinite(p.Start) || !double.IsFinite(p.End) || p.Start < 0
                || p.End - p.Start < 4))
                throw new ArgumentException("Each part runs from a beat ≥ 0 at least 4 beats long.");
            // Parts that only touch, with a tolerance of 1e-9 beats, are allowed.
            if (set.Zip(set.Skip(1)).Any(x => x.Second.Start < x.First.End - 1e-9))
                throw new ArgumentException("Parts do not overlap.");
            if (set.Count > 8)
                throw new ArgumentException("8 parts at most.");
            // A single part is kept as the stretch alone, with no list of parts.
            _autoMixParts = set.Count > 1 ? set : null;
            // Several parts are analyzed as one stretch from the first part's start to the last
            // part's end. For example, parts 0–8 and 16–24 give the stretch 0–24.
            range = set[0] with { End = set[^1].End };
            if (set.Count == 1) range = set[0];
        }
        else _autoMixParts = null;
        // The end is cut back to the arrangement's end, but never to less than 4 beats after the
        // start. For example, a start at 10 with the arrangement ending at 12 gives an end at 14.
        _autoMixRange = range is { } r
            ? (r.Start, Math.Min(r.End, Math.Max(r.Start + 4, MasteringEnd)))
            : null;
        // An unknown template throws here, before a run is begun, though the range has already
        // been set.
        if (templateId is not null) SetAutoMixTemplate(templateId);
        var run = BeginAutoMixRun(progress, cancel, out var report, out var token);

        try
        {
            if (MasteringEnd <= 0) throw new InvalidOperationException(
                "The arrangement is empty: Auto Mix listens to the arrangement.");
            var listen = AutoMixTracks(Project).Tracks;
            if (listen.Count == 0) throw new InvalidOperationException(
                "No track plays in the arrangement: Auto Mix listens to the arrangement.");
            await ListenAutoMixAsync(report, 0, 1, token);
            // The earlier result and cache are cleared only after the listening finishes, so a
            // cancelled run keeps them.
            _autoMixCache = null;
            _autoMixResult = null;
            _autoMixResultFingerprint = null;
            report.Report(1);
            RaiseChanged();
            // The result is read after the caches are cleared, so it is worked out afresh from the
            // new listening.
            return AutoMix;
        }
        finally { run?.Dispose(); }
    }
}
