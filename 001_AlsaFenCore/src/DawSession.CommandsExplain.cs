using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>
/// Explain Chain and Explain Band: offline renders of a few bars, compared device by device
/// (or, on the Master, track by track). The project never changes.
/// </summary>
public sealed partial class DawSession
{
    /// <summary>
    /// What each device of a track's chain (trackId 0: the Master's) does. The range is rendered
    /// with the chain cut after each device in turn (the chain method), the whole chain a second
    /// time for the noise threshold, and, when <paramref name="removed"/>, the whole chain with
    /// each device alone bypassed (the card's Removed delta and the Listen match gain).
    /// </summary>
    public Task<ExplainChainResult> ExplainChainAsync(ulong trackId, double? from = null, double? to = null,
        IProgress<double>? progress = null, CancellationToken cancel = default, bool removed = true)
    {
        var (start, end, cut) = ExplainRange(from, to);
        var (name, devices, racks) = ExplainTarget(Project, trackId);
        // A device is off when it or a rack that holds it is bypassed; macro racks make no sound.
        bool Off(DeviceModel d) => d.Bypass || racks.Any(r => r.Bypass && r.Devices.Contains(d.Id));
        var chain = devices.Select((d, i) => (Device: d, Index: i)).Where(x => x.Device.Type != MacroRackType).ToList();
        var measured = chain.Where(x => !Off(x.Device)).Take(ExplainMaxDevices).ToList();
        // With more devices than are measured, the whole chain needs a render of its own.
        bool allMeasured = measured.Count == chain.Count(x => !Off(x.Device));
        int renders = (allMeasured && measured.Count > 0 ? 2 : 3) + measured.Count + (removed ? measured.Count : 0);

        return ExplainAsync(start, end, renders, progress, cancel, async (project, run) =>
        {
            var on = measured.Select(x => x.Device.Id).ToHashSet();
            var position = devices.Select((d, i) => (d.Id, i)).ToDictionary(x => x.Id, x => x.i);
            // The chain cut after chain position `last`: every device after it is bypassed.
            Project Cut(int last) => ExplainView(project, trackId,
                d => position.TryGetValue(d.Id, out var i) && i > last ? d with { Bypass = true } : d);
            Project Without(ulong id) => ExplainView(project, trackId, d => d.Id == id ? d with { Bypass = true } : d);

            var (dry, _) = await run.RenderAsync(Cut(-1), trackId);
            var steps = new List<ExplainFeatures>();
            foreach (var x in measured)
                steps.Add((await run.RenderAsync(Cut(x.Index), trackId)).neutral);
            var full = allMeasured && steps.Count > 0 ? steps[^1] : (await run.RenderAsync(Cut(int.MaxValue), trackId)).neutral;
            var (again, _) = await run.RenderAsync(Cut(int.MaxValue), trackId);
            var threshold = ExplainThreshold.From(full, again);

            var cards = new List<ExplainCard>();
            var trims = new Dictionary<ulong, double>();
            for (int k = 0; k < measured.Count; k++)
            {
                var (device, index) = measured[k];
                var card = ExplainCards.Card(device.Id, device.Name, device.Type, index, steps[k], k == 0 ? dry : steps[k - 1], threshold);
                if (removed)
                {
                    var (without, _) = await run.RenderAsync(Without(device.Id), trackId);
                    // What the whole chain loses with this device alone bypassed.
                    var delta = ExplainDelta.Between(without, full);
                    // Listen bypasses the device; the match gain keeps the loudness where the chain had it.
                    double? match = double.IsFinite(delta.LevelLu) && !full.IsSilent && !without.IsSilent
                        ? Math.Round(Math.Clamp(-delta.LevelLu, -ExplainMaxMatchDb, ExplainMaxMatchDb), 2) : null;
                    if (match is { } m) trims[device.Id] = m;
                    card = card with { Removed = delta, MatchDb = match };
                }
                cards.Add(card);
            }
            foreach (var x in chain.Where(x => !on.Contains(x.Device.Id)))
                cards.Add(new ExplainCard(x.Device.Id, x.Device.Name, x.Device.Type, x.Index,
                    Off(x.Device) ? ExplainCardState.Off : ExplainCardState.Skipped, ExplainDelta.Zero, [], 0));
            if (removed)
                // Kept against the chain as rendered (after the plug-in states were captured): Listen
                // applies it only while that very list is the track's.
                _explainMatch[trackId] = (ExplainTarget(project, trackId).Devices, trims);

            var notes = new List<string>();
            if (cut) notes.Add($"Only the first {ExplainMaxBars} bars were heard ({ExplainBars(project, start, end)}).");
            if (chain.Count(x => !Off(x.Device)) > measured.Count)
                notes.Add($"Only the first {ExplainMaxDevices} devices were measured.");
            if (full.IsSilent) notes.Add($"{name} is silent in {ExplainBars(project, start, end)}.");
            return new ExplainChainResult(trackId, name, start, end, ExplainCards.MethodChain, full, threshold,
                ExplainCards.Rank(cards), run.Done, run.Watch.Elapsed.TotalSeconds, notes);
        });
    }

    /// <summary>
    /// Who fills one band. On a track: its devices, from an Explain Chain with the devices
    /// removed in turn. On the Master (trackId 0): the <paramref name="maxTracks"/> tracks
    /// loudest in the band, each muted in turn in an offline render of the Master; the rest are
    /// listed as skipped. Culprit LowersDb is how much the band falls without it (positive: it
    /// fills the band).
    /// </summary>
    public async Task<ExplainBandResult> ExplainBandAsync(int band, ulong trackId, double? from = null, double? to = null,
        int maxTracks = ExplainDefaultTracks, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        if (band < 0 || band >= AutoMixBands.Count)
            throw new ArgumentException($"band must be 0…{AutoMixBands.Count - 1} or a band name.");
        if (trackId != 0)
        {
            var chain = await ExplainChainAsync(trackId, from, to, progress, cancel, true);
            var skipped = chain.Cards.Where(c => c.Removed is null)
                .Select(c => new ExplainSkipped(c.DeviceId, c.Name, c.State == ExplainCardState.Off ? "off" : "not measured")).ToList();
            return new ExplainBandResult(trackId, chain.TrackName, band, chain.From, chain.To, chain.Full.BandDb[band],
                ExplainCards.Culprits(chain, band), skipped, chain.Renders, chain.RenderSeconds, chain.Notes);
        }

        maxTracks = Math.Clamp(maxTracks, 1, ExplainMaxTracks);
        var (start, end, cut) = ExplainRange(from, to);
        var playing = Project.Tracks.Where(t => !t.Mute).ToList();
        return await ExplainAsync(start, end, 2 + Math.Min(maxTracks, playing.Count), progress, cancel, async (project, run) =>
        {
            var neutralView = ExplainView(project, 0);
            var (full, stems) = await run.RenderAsync(neutralView, 0, playing.Select(t => t.Id).ToList());
            var (again, _) = await run.RenderAsync(neutralView, 0);
            var threshold = ExplainThreshold.From(full, again);

            var skipped = new List<ExplainSkipped>();
            var candidates = new List<TrackModel>();
            foreach (var t in playing.OrderByDescending(t => stems.TryGetValue(t.Id, out var f) ? f.BandDb[band] : double.NegativeInfinity))
            {
                if (!stems.TryGetValue(t.Id, out var f) || f.IsSilent)
                    skipped.Add(new ExplainSkipped(t.Id, t.Name, "silent"));
                else if (candidates.Count >= maxTracks)
                    skipped.Add(new ExplainSkipped(t.Id, t.Name, "quieter in this band"));
                else
                    candidates.Add(t);
            }
            skipped.AddRange(project.Tracks.Where(t => t.Mute).Select(t => new ExplainSkipped(t.Id, t.Name, "muted")));

            var culprits = new List<ExplainCulprit>();
            foreach (var t in candidates)
            {
                var (muted, _) = await run.RenderAsync(ExplainView(project, 0, muted: t.Id), 0);
                var lowers = ExplainDelta.Between(full, muted).BandDb[band];
                culprits.Add(new ExplainCulprit(t.Id, t.Name, Math.Round(lowers, 2), Math.Abs(lowers) >= threshold.BandDb[band]));
            }

            var notes = new List<string>();
            if (cut) notes.Add($"Only the first {ExplainMaxBars} bars were heard ({ExplainBars(project, start, end)}).");
            if (full.IsSilent) notes.Add($"The Master is silent in {ExplainBars(project, start, end)}.");
            return new ExplainBandResult(0, "Master", band, start, end, full.BandDb[band], ExplainCards.RankCulprits(culprits),
                skipped, run.Done, run.Watch.Elapsed.TotalSeconds, notes);
        });
    }
}
