/*
 * Renders tracks to temporary WAV stems, analyses them, and shifts already-heard stems when a
 * track's change is only a gain change. RenderAutoMixAsync renders the requested tracks in
 * batches. The first batch also carries the master, the return buses and the groups that the heard
 * tracks feed. Master features, return spectra and group peaks go out through callbacks, and dry
 * group inputs are rendered layer by layer before WithGroupGains and WithReturnShares finish the
 * stems. AutoMixGainStep reuses heard stems where gains alone explain the change and hands back
 * the tracks that still need rendering.
 */
using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>Renders the given tracks as stems in batches sized to the free disk space, together with the master,
    /// the return buses they feed and the groups they belong to. Analyses each rendering, then measures each
    /// shaping group's dry input level, layer by layer. Temporary files are removed afterwards.</summary>
    private async Task<(MixAnalysis Mix, List<AutoMixStem> Stems)> RenderAutoMixAsync(Project project, IReadOnlyList<ulong> trackIds,
        IProgress<double> progress, double from, double to, CancellationToken cancel, double rangeStart = 0, double? rangeEnd = null,
        double tailSeconds = 1, IMixAnalysisListener? master = null, IReadOnlyList<AutoMixStem>? heardBefore = null,
        Action<StemFeatures>? mixFeatures = null, Action<IReadOnlyDictionary<ulong, double[]>>? returnSpectra = null,
        Action<IReadOnlyDictionary<ulong, double>>? groupPeaks = null)
    {
        var folder = Path.Combine(Path.GetTempPath(), $"gas-automix-{Guid.NewGuid():N}");
        // Falls back to 48000 Hz when the engine reports no sample rate.
        var rate = Engine.SampleRate > 0 ? Engine.SampleRate : 48000u;
        var options = new AudioExportOptions(rangeStart, rangeEnd ?? MasteringEnd, rate, AudioExportFormat.Wav, AudioExportEncoding.Float32,
            false, tailSeconds, false, AudioNormalization.None, -14, -1, false);
        var frames = options.FrameCount(project);
        Directory.CreateDirectory(folder);
        // Previously heard tracks count here, so returns and groups fed only by tracks that aren't
        // re-rendered are still rendered.
        var heardIds = trackIds.Concat(heardBefore?.Select(h => h.TrackId) ?? Array.Empty<ulong>()).ToHashSet();
        // A return is kept when any heard track sends to it above -70 dB, capped at one less than
        // the stem limit; with a limit of 8, at most 7 returns are rendered.
        var returns = project.Tracks
            .Where(r => r.IsReturn && project.Tracks.Any(t => heardIds.Contains(t.Id) && t.Sends.TryGetValue(r.Id, out var send) && send > -70))
            .Take(Math.Max(0, AutoMixStemLimit - 1))
            .ToList();
        var returnLufs = new Dictionary<ulong, double>();
        // A group is kept when it is a parent of a heard track, within the budget the returns
        // leave; with a limit of 8 and 3 returns, at most 4 groups.
        var groups = project.Tracks
            .Where(g => g.IsGroup && project.Tracks.Any(t => heardIds.Contains(t.Id) && AutoMixParents(project, t).Any(p => p.Id == g.Id)))
            .Take(Math.Max(0, AutoMixStemLimit - 1 - returns.Count))
            .ToList();
        var groupFeatures = new Dictionary<ulong, StemFeatures>();
        try
        {
            // Each stem is estimated at frames * 8 bytes, and the per-batch track cap is whatever
            // the stem limit leaves after returns and groups, never below 1.
            var batchSize = AutoMixStemBatch(trackIds.Count, frames * 8, new DriveInfo(folder).AvailableFreeSpace,
                Math.Max(1, AutoMixStemLimit - returns.Count - groups.Count));
            var batches = trackIds.Chunk(batchSize).ToList();
            // With no tracks there is still one empty batch, so the master, returns and groups are
            // rendered and the mix is assigned.
            if (batches.Count == 0) batches.Add([]);
            var stems = new List<AutoMixStem>();
            MixAnalysis? mix = null;
            for (var b = 0; b < batches.Count; b++)
            {
                var batch = batches[b];
                // Each batch owns an equal slice of the from–to progress range; with from 0, to 1
                // and 4 batches, batch 2 starts at 0.5 and spans 0.25.
                var start = from + (to - from) * b / batches.Count;
                var span = (to - from) / batches.Count;
                var masterPath = Path.Combine(folder, "master.wav");
                var outputs = batch.Select(id => new RenderOutput(id, Path.Combine(folder, $"stem-{id}.wav"))).ToList();
                if (b == 0)
                {
                    outputs.Add(new RenderOutput(null, masterPath));
                    outputs.AddRange(returns.Select(r => new RenderOutput(r.Id, Path.Combine(folder, $"return-{r.Id}.wav"))));
                    outputs.AddRange(groups.Select(g => new RenderOutput(g.Id, Path.Combine(folder, $"group-{g.Id}.wav"))));
                }
                // Rendering fills the first 75% of the batch's slice, and the report at the end of
                // the batch completes it.
                var batchProgress = new Progress<double>(v => progress.Report(start + span * 0.75 * Math.Clamp(v, 0, 1)));
                await RenderAutoMixOutputsAsync(project, outputs, options, batchProgress, cancel);
                AutoMixStemsRendered += batch.Length;

                var analyzed = await Task.Run(() =>
                {
                    var results = new (MixAnalysis Audio, StemFeatures Features, float[] LowWave)[batch.Length];
                    // Half the processor count, clamped to 1–4 workers; 16 cores give 4, and 2
                    // cores give 1.
                    var parallel = new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4), CancellationToken = cancel };
                    Parallel.For(0, batch.Length, parallel, i =>
                    {
                        var path = Path.Combine(folder, $"stem-{batch[i]}.wav");
                        var (audio, features) = StemFeatures.FromWav(path, rate, cancel);
                        results[i] = (audio, features, AutoMixPhase.LowWave(path));
                    });
                    return results;
                }, cancel);
                for (var i = 0; i < batch.Length; i++)
                {
                    // Assumes every requested id exists in the project.
                    var track = project.FindTrack(batch[i])!;
                    var volumeLane = track.FindLane(AutomationTarget.Volume);
                    var panLane = track.FindLane(AutomationTarget.Pan);
                    // The parents' fader levels are summed into the stem's bus gain, and a lane
                    // counts as automated only when it is enabled.
                    stems.Add(new AutoMixStem(track.Id, track.Name, analyzed[i].Audio, analyzed[i].Features, track.VolumeDb,
                        AutoMixParents(project, track).Sum(p => p.VolumeDb), volumeLane is { Enabled: true }, panLane is { Enabled: true })
                        { LowWave = analyzed[i].LowWave });
                }

                // Master features are extracted only when a callback wants them and no master
                // listener is given; otherwise the listener receives the master analysis.
                if (b == 0 && mixFeatures is not null && master is null)
                {
                    var (masterMix, masterFeatures) = await Task.Run(() => StemFeatures.FromWav(masterPath, rate, cancel), cancel);
                    mix = masterMix;
                    mixFeatures(masterFeatures);
                }
                else if (b == 0)
                    mix = await Task.Run(() => MixAnalysis.FromWav(masterPath, cancel, master), cancel);

                if (b == 0)
                {
                    var spectra = new Dictionary<ulong, double[]>();
                    foreach (var r in returns)
                    {
                        // Every return's integrated loudness is recorded, but only non-silent
                        // returns contribute a spectrum.
                        var analysis = await Task.Run(() => MixAnalysis.FromWav(Path.Combine(folder, $"return-{r.Id}.wav"), cancel, null), cancel);
                        returnLufs[r.Id] = analysis.IntegratedLufs;
                        if (!analysis.IsSilent) spectra[r.Id] = analysis.SpectrumDb;
                    }
                    returnSpectra?.Invoke(spectra);

                    foreach (var g in groups)
                    {
                        var (_, features) = await Task.Run(() => StemFeatures.FromWav(Path.Combine(folder, $"group-{g.Id}.wav"), rate, cancel), cancel);
                        groupFeatures[g.Id] = features;
                    }
                    // Peaks are reported only for groups whose rendering isn't silent.
                    groupPeaks?.Invoke(groupFeatures.Where(x => !x.Value.IsSilent).ToDictionary(x => x.Key, x => x.Value.PeakDb));
                }
                // Files are removed after each batch, so later batches have the disk space that
                // the batch size was computed from.
                foreach (var output in outputs) File.Delete(output.Path);
                progress.Report(start + span);
            }

            if (heardBefore is { Count: > 0 })
            {
                var order = project.Tracks.Select((t, i) => (t.Id, Index: i)).ToDictionary(x => x.Id, x => x.Index);
                // Heard stems are merged in project track order, and ids no longer in the project
                // sort last.
                stems = heardBefore.Concat(stems).OrderBy(s => order.GetValueOrDefault(s.TrackId, int.MaxValue)).ToList();
            }

            // Each shaping group's input is rendered dry (devices bypassed, channel, fader, pan and their automation
            // neutral), shallowest groups first.
            var shapingGroups = groups.Where(g => groupFeatures.ContainsKey(g.Id) && AutoMixGroupShapes(g)).ToList();
            var groupInputs = new Dictionary<ulong, double>();
            // Layers are keyed by the number of parents, so groups at the same depth render
            // together.
            foreach (var layer in shapingGroups.GroupBy(g => AutoMixParents(project, g).Count()).OrderBy(l => l.Key))
            {
                var ids = layer.Select(g => g.Id).ToHashSet();
                // Only this layer's groups are neutralised in the copy; all other tracks keep
                // their settings.
                var dry = project with
                {
                    Tracks = project.Tracks.Select(t => ids.Contains(t.Id)
                        ? t with
                        {
                            Devices = t.Devices.Select(d => d with { Bypass = true }).ToImmutableList(),
                            Channel = ChannelModel.Default,
                            VolumeDb = 0,
                            Pan = 0,
                            Automation = t.Automation
                                .Select(l => l.Target == AutomationTarget.Volume || l.Target == AutomationTarget.Pan ? l with { Enabled = false } : l)
                                .ToImmutableList(),
                        }
                        : t).ToImmutableList(),
                };
                var inputs = layer.Select(g => new RenderOutput(g.Id, Path.Combine(folder, $"input-{g.Id}.wav"))).ToList();
                await RenderAutoMixOutputsAsync(dry, inputs, options, new Progress<double>(), cancel);
                foreach (var g in layer)
                {
                    var (_, features) = await Task.Run(() => StemFeatures.FromWav(Path.Combine(folder, $"input-{g.Id}.wav"), rate, cancel), cancel);
                    // Only the dry input loudness is kept for each group.
                    groupInputs[g.Id] = features.LevelLufs;
                }
                foreach (var output in inputs) File.Delete(output.Path);
            }
            stems = WithGroupGains(project, groupFeatures, stems, groupInputs);
            // The mix is assigned in the first batch, which always exists.
            return (mix!, WithReturnShares(project, returnLufs, stems));
        }
        finally
        {
            try
            {
                // IO and permission failures during cleanup are swallowed, so they don't replace
                // the result or an exception already in flight.
                Directory.Delete(folder, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Shifts the heard stems of tracks whose change from <paramref name="before"/> to <paramref name="after"/>
    /// is a plain gain change, so they needn't be rendered again. A track whose active sidechain is keyed by a
    /// track that changed audibly at the tapped point, or that isn't covered, still needs rendering. Returns the
    /// shifted stems and the tracks that still need rendering.</summary>
    internal static (List<AutoMixStem> Stems, List<ulong> Unresolved) AutoMixGainStep(Project before, Project after,
        IReadOnlyList<AutoMixStem> heard, IReadOnlyList<ulong> trackIds)
    {
        // Maps a track id to the pair of dB values from AutoMixGains: a post-FX tap hears only the
        // first value, and any other non-pre-FX tap hears their sum.
        var gains = new Dictionary<ulong, (double, double)>();
        // A track qualifies only if it exists in both projects, has a heard stem, and AutoMixGains
        // finds a pair for it.
        foreach (var id in trackIds)
            if (before.FindTrack(id) is { } old && after.FindTrack(id) is { } changed && heard.Any(s => s.TrackId == id)
                && AutoMixGains(old, changed) is { } found)
                gains[id] = found;

        // Repeats until nothing is removed, because dropping one track can make sidechains keyed
        // by it count as changed; if A is keyed by B and B is keyed by C, dropping C drops B on
        // the next pass and A on the one after.
        for (var removed = true; removed;)
        {
            removed = false;
            foreach (var id in gains.Keys.ToList())
                foreach (var device in after.FindTrack(id)!.Devices)
                {
                    if (device.Bypass || device.Sidechain is not { } sidechain) continue;
                    // A key track outside the gains map counts as changed if it still exists, and
                    // a key that no longer exists counts as unchanged; a pre-FX tap never counts
                    // as changed.
                    var keyChanged = gains.TryGetValue(sidechain.SourceTrackId, out var key)
                        ? sidechain.Point switch
                        {
                            SidechainPoint.PreFx => false,
                            SidechainPoint.PostFx => key.Item1 != 0,
                            _ => key.Item1 + key.Item2 != 0,
                        }
                        : after.FindTrack(sidechain.SourceTrackId) is not null;
                    // A sidechain keyed by its own track is ignored.
                    if (keyChanged && sidechain.SourceTrackId != id)
                    {
                        gains.Remove(id);
                        removed = true;
                        break;
                    }
                }
        }

        var stems = new List<AutoMixStem>();
        foreach (var stem in heard)
            if (gains.TryGetValue(stem.TrackId, out var gain))
            {
                // Audio and features are shifted by the total gain, the fader is taken from the
                // new project, and the return contribution is reset to 0.
                var shift = gain.Item1 + gain.Item2;
                stems.Add(stem with
                {
                    Audio = stem.Audio.Shifted(shift),
                    Features = stem.Features.Shifted(shift),
                    FaderDb = after.FindTrack(stem.TrackId)!.VolumeDb,
                    ReturnsDb = 0,
                });
            }
        // Unresolved tracks keep their order from trackIds.
        return (stems, trackIds.Where(id => !gains.ContainsKey(id)).ToList());
    }
}
