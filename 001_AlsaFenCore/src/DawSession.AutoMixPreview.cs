using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    private async Task<AutoMixListening> ListenAutoMixAsync(IProgress<double> report, double from, double to, CancellationToken token)
    {
        var (selected, skipped) = AutoMixTracks(Project);
        // Plugin states are captured before the project is read, so the fingerprints include them.
        CapturePluginStates(null, true);
        var project = Project;
        var fingerprint = AutoMixFingerprint(project);

        // A sample rate that is missing or not positive falls back to 48000, so FrameSeconds below
        // stays finite: 4096 / 48000 gives about 0.085 s per frame.
        var rate = Engine.SampleRate is > 0 ? (int)Engine.SampleRate : 48000;
        // Every track's fingerprint as read, kept on the listening that reads it.
        var prints = selected.ToDictionary(t => t.Id, AutoMixFingerprint);
        var kept = new List<AutoMixStem>();
        // Reuse only happens within the same project generation. After the generation changes,
        // every selected track is rendered again.
        if (_autoMixGeneration == ProjectGeneration)
        {
            foreach (var track in selected)
            {
                // Listenings are searched newest first, and only the first matching stem is
                // reused. An older listening never overrides a newer one for the same track.
                for (var i = _autoMixListenings.Count - 1; i >= 0; i--)
                {
                    // The Dj balance's span rides on the fingerprints, so a listening states the one it was read under.
                    if (_autoMixListenings[i].Range != _autoMixRange || !SameAutoMixParts(_autoMixListenings[i].Parts))
                    {
                        continue;
                    }

                    // A part change is stated through the fingerprints: the track itself changes through its own, and its parents through theirs — the part rides into every print, which is what ties a track to the exact part of the arrangement it was rendered for.
                    if (_autoMixListenings[i].TrackPrints.TryGetValue(track.Id, out var print) && AutoMixFingerprintEquals(print, prints[track.Id])
                        && _autoMixListenings[i].Stems.FirstOrDefault(s => s.TrackId == track.Id) is { } stem)
                    {
                        // The reused stem takes the track's current name and its parents' summed
                        // volume. Its returns are reset to 0, so nothing carries over from the
                        // earlier mix.
                        kept.Add(stem with { Name = track.Name, ParentGainDb = AutoMixParents(project, track).Sum(p => p.VolumeDb), ReturnsDb = 0 });
                        break;
                    }
                }
            }
        }

        // Only tracks without a reused stem are rendered. Reused ones are passed as kept so the
        // mix still includes them.
        var rendered = selected.Select(t => t.Id).Where(id => !kept.Any(s => s.TrackId == id)).ToList();
        StemFeatures? mixFeatures = null;
        IReadOnlyDictionary<ulong, double[]>? returnSpectra = null;
        IReadOnlyDictionary<ulong, double>? groupPeaks = null;
        (var mix, var stems) = await RenderAutoMixAsync(
            ForAutoMixRender(project), rendered, report, from, to, token,
            AutoMixRangeStart, AutoMixRangeEnd,
            heardBefore: kept,
            mixFeatures: f => mixFeatures = f,
            returnSpectra: s => returnSpectra = s,
            groupPeaks: p => groupPeaks = p);
        // This only throws when the mix and every stem are silent. A single silent track is
        // recorded as skipped instead.
        if (mix.IsSilent && stems.All(s => s.Features.IsSilent))
        {
            throw new InvalidOperationException("The arrangement is silent: nothing to mix.");
        }

        var heard = new List<AutoMixStem>();
        // The guess beside each read goes with the listening exactly as the levels do.
        var guesses = new Dictionary<ulong, AutoMixRoleGuess>();
        foreach (var stem in stems)
        {
            // A silent track goes on the listening's ledger rather than into the candidate set.
            if (stem.Features.IsSilent)
            {
                skipped.Add(new AutoMixSkipped(stem.TrackId, stem.Name, "silent in the arrangement"));
                continue;
            }

            heard.Add(stem);
            if (Project.FindTrack(stem.TrackId) is { } track)
            {
                guesses[stem.TrackId] = AutoMixRoleDetector.Detect(track, stem.Features);
            }
        }

        var reference = await Task.Run(() => MeasureAutoMixReference(token), token);
        // Input peaks: from the latest listening that heard a track, otherwise rendered with the track's devices bypassed.
        var inputs = new Dictionary<ulong, double>();
        var missing = new List<ulong>();
        // The loop takes the heard track ids (kept ones among them) and the kept ones that came out
        // silent, limited to tracks fingerprinted in this pass.
        foreach (ulong id in heard.Concat(stems.Where(s => s.Features.IsSilent && kept.Any(k => k.TrackId == s.TrackId))).Where(s => prints.ContainsKey(s.TrackId)).Select(st => st.TrackId).ToList())
        {
            // If the generation changed, or no listening of the same range and parts holds an input
            // peak for this track under its current print, its input peak must be rendered anew.
            if (_autoMixGeneration != ProjectGeneration || _autoMixListenings.LastOrDefault(l => l.Range == _autoMixRange && SameAutoMixParts(l.Parts)
                && l.InputPeaks is { } ip && ip.ContainsKey(id)
                && l.TrackPrints.TryGetValue(id, out var tp) && AutoMixFingerprintEquals(tp, prints[id])) is not { } previous)
            {
                missing.Add(id);
                continue;
            }

            // The newest listening found above holds an InputPeaks entry for the track under the
            // same range, parts and print.
            inputs[id] = previous.InputPeaks[id];
        }

        if (missing.Count > 0)
        {
            var bypass = missing.ToHashSet();
            // The second render bypasses every device on the missing tracks only, so their peak
            // reflects the signal before processing.
            var peaks = await RenderAutoMixAsync(ForAutoMixRender(project) with
            {
                Tracks = ForAutoMixRender(project).Tracks.Select(t => bypass.Contains(t.Id) ? t with { Devices = t.Devices.Select(d => d with { Bypass = true }).ToImmutableList() } : t).ToImmutableList(),
            }, missing, new Progress<double>(), 0, 1, token, AutoMixRangeStart, AutoMixRangeEnd);
            // Silent stems from the bypassed render get no input peak entry.
            foreach (var stem in peaks.Item2.Where(x => !x.Features.IsSilent))
            {
                // The fader is taken back out of the peak. For example, a peak of -6 dB with the
                // fader at -4 dB gives an input peak of -2 dB.
                inputs[stem.TrackId] = stem.Features.PeakDb - stem.FaderDb;
            }
        }

        // The mastered spectrum is read only when the reference sits at least 3 dB above the mix.
        var spectrum = reference is { } r && double.IsFinite(r.Lufs) && r.Lufs - mix.IntegratedLufs >= 3d
            ? await MasteredSpectrumAsync(ForAutoMixRender(project), r.Lufs - mix.IntegratedLufs, token) : null;
        var listening = new AutoMixListening(fingerprint, AutoMixMixStats.Of(mix), heard, skipped, guesses)
        {
            TrackPrints = prints,
            FrameSeconds = 4096d / rate,
            MixSpectrumDb = mix.SpectrumDb,
            Reference = reference,
            MasteredSpectrumDb = spectrum,
            MixFeatures = mixFeatures,
            MixCorrelation = mix.Correlation,
            MixBandCorrelations = mix.BandCorrelations,
            Range = _autoMixRange,
            Parts = _autoMixParts,
            ReturnSpectra = returnSpectra,
            GroupPeaks = groupPeaks,
            InputPeaks = inputs,
        };
        // A new generation drops earlier listenings, accepted and dismissed suggestions before
        // this listening is added.
        if (_autoMixGeneration != ProjectGeneration)
        {
            _autoMixListenings.Clear();
            _autoMixAccepted.Clear();
            _autoMixDismissed.Clear();
            KeepDismissedOpened();
        }

        _autoMixGeneration = ProjectGeneration;
        _autoMixListenings.Add(listening);
        // At most 16 listenings are kept, and the oldest is dropped first.
        if (_autoMixListenings.Count > 16)
        {
            _autoMixListenings.RemoveAt(0);
        }

        _autoMixHeard++;
        return listening;
    }

    /// <summary>Hides a suggestion from <see cref="AutoMix"/> (and from what <see cref="AcceptAutoMixFindingsAsync"/> will apply).</summary>
    public void DismissAutoMixFinding(string id)
    {
        // An unknown id, or no report at all, is rejected before anything is counted.
        if (AutoMix?.Findings.Any(f => f.Id == id) != true)
        {
            throw new ArgumentException($"No such suggestion: {id}.");
        }

        // What the member turns away is counted — the count that decides whether it starts being asked at all.
        CountChoice(AutoMix.Findings.First(f => f.Id == id).Kind, true);
        _autoMixDismissed.Add(id);
        RaiseChanged();
    }

    /// <summary>Unhides every dismissed suggestion.</summary>
    public void RestoreAutoMixFindings()
    {
        _autoMixDismissed.Clear();
        RaiseChanged();
    }

    /// <summary>What <see cref="PreviewAutoMixFix"/> is trying right now — the suggestion and its fix — or null.</summary>
    public (string Id, string FixId)? AutoMixPreviewing => _autoMixPreview is { } p ? (p.Item1, p.Item2) : null;

    /// <summary>Tries a suggestion by applying its fix — <paramref name="fixId"/>, or the first one — everything it would change to the arrangement, with no listening and nothing recorded as accepted: the arrangement as the member hears it is the thing to judge, and the report holds until <see cref="EndAutoMixPreview"/> puts it back.</summary>
    public void PreviewAutoMixFix(string id, string? fixId = null)
    {
        // Only one preview runs at a time, so a running one is put back before the next is
        // applied.
        if (_autoMixPreview is not null)
        {
            EndAutoMixPreview();
        }

        var report = AutoMix ?? throw new InvalidOperationException("Analyze the arrangement first.");
        if (report.Stale)
        {
            throw new InvalidOperationException("The project has changed since the analysis: analyze again.");
        }

        if (IsAutoMixRunning)
        {
            throw new InvalidOperationException("Auto Mix is working.");
        }

        var finding = report.Findings.FirstOrDefault(f => f.Id == id)
            ?? throw new ArgumentException($"No such suggestion: {id}.");
        if (finding.Fixes.Count == 0)
        {
            throw new ArgumentException($"Suggestion {id} is advice: there is nothing to hear.");
        }

        var fix = fixId is null ? finding.Fixes[0] : finding.Fixes.FirstOrDefault(f => f.Id == fixId)
            ?? throw new ArgumentException($"Suggestion {id} has no fix {fixId}.");
        // The preview is recorded before any action runs, together with the report it was judged
        // against.
        _autoMixPreview = (finding.Id, fix.Id, report);
        var before = Project;
        // Every action goes into one undo group under the preview label. Ending the preview then
        // undoes it in one step.
        using (BeginUndoGroup(AutoMixPreviewLabel))
        {
            foreach (var action in WithStrength(finding.Id, fix).Actions)
            {
                ApplyAutoMixAction(action);
            }
        }

        MatchAutoMixPreview(report, before);
        RaiseChanged();
    }

    /// <summary>Puts the arrangement back from <see cref="PreviewAutoMixFix"/>. False when nothing was being tried.</summary>
    public bool EndAutoMixPreview()
    {
        if (_autoMixPreview is null)
        {
            return false;
        }

        _autoMixPreview = null;
        AutoMixPreviewMatchDb = 0;
        _previewView = null;
        // The undo only runs while the preview's group is still the top undo entry. After any
        // later edit, nothing is undone and false is returned.
        var undone = UndoLabel == AutoMixPreviewLabel && Undo();
        _autoMixCache = null;
        RaiseChanged();
        return undone;
    }

    /// <summary>True while there is a balance from before Auto Mix to put back in the current project.</summary>
    public bool CanCompareBeforeAutoMix => _autoMixBefore is { } stored && stored.Item3 == ProjectGeneration;

    /// <summary>True while the arrangement from before Auto Mix is being compared.</summary>
    public bool ComparingBeforeAutoMix => _autoMixCompare is not null;

    private void RememberBeforeAutoMix()
    {
        // The first snapshot in a generation is kept, so repeated accepts still compare against
        // the balance from before the first one.
        if (CanCompareBeforeAutoMix)
        {
            return;
        }

        var mixLufs = AutoMix?.Listening.Mix.Lufs ?? double.NaN;
        _autoMixBefore = (Project, mixLufs, ProjectGeneration);
    }

    /// <summary>Turns the comparison with the balance from before Auto Mix on or off. Its own undoable edit, and a second request while it is on or off does nothing — the session edits once, not Auto Mix's history.</summary>
    public void CompareBeforeAutoMix(bool on)
    {
        if (!on)
        {
            EndAutoMixCompare();
            return;
        }

        if (_autoMixCompare is not null)
        {
            return;
        }

        // Any preview is put back first, so the comparison starts from the arrangement as
        // accepted.
        EndAutoMixPreview();
        if (!CanCompareBeforeAutoMix || _autoMixBefore is not (var before, var beforeLufs, _))
        {
            throw new InvalidOperationException("Auto Mix has not changed this project yet.");
        }

        if (IsAutoMixRunning)
        {
            throw new InvalidOperationException("Auto Mix is working.");
        }

        var report = AutoMix;
        var mixLufs = report?.Listening.Mix.Lufs ?? double.NaN;
        // The earlier arrangement is level-matched to the current mix, within DjAutoGainTargetDb
        // and 12 dB. For example, a mix at -14 LUFS against -20 LUFS before gives +6 dB on the old
        // master. Either loudness being unknown gives 0.
        var match = double.IsFinite(mixLufs) && double.IsFinite(beforeLufs)
            ? Math.Clamp(mixLufs - beforeLufs, DjAutoGainTargetDb, 12) : 0;
        _autoMixCompare = report;
        // The whole earlier project replaces the current one as a single labelled edit, with only
        // the master volume adjusted.
        Update(_ => before with { Master = before.Master with { VolumeDb = Decibels.Clamp(before.Master.VolumeDb + match) } }, CompareBeforeLabel);
        RaiseChanged();
    }

    /// <summary>Puts the arrangement back from <see cref="CompareBeforeAutoMix"/>. False when nothing was being compared.</summary>
    public bool EndAutoMixCompare()
    {
        if (_autoMixCompare is null)
        {
            return false;
        }

        _autoMixCompare = null;
        // The group comes back whole: its label stops owning edits made since, so the undo leaves them be.
        var undone = UndoLabel == CompareBeforeLabel && Undo();
        _autoMixCache = null;
        RaiseChanged();
        return undone;
    }

    /// <summary>Accepts the suggestion that <see cref="PreviewAutoMixFix"/> is trying, as the report read it: what it heard is kept (see <see cref="AcceptAutoMixFindingsAsync"/>).</summary>
    public async Task<IReadOnlyList<AutoMixAccepted>> AcceptAutoMixPreviewAsync(IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        if (_autoMixPreview is not (var id, var fixId, _))
        {
            throw new InvalidOperationException("No suggestion is being heard.");
        }

        // Accepting fails when the preview could not be undone cleanly, since the arrangement no
        // longer matches what was heard.
        if (!EndAutoMixPreview())
        {
            throw new InvalidOperationException("The project changed while the fix was heard: accept it from its card.");
        }

        return await AcceptAutoMixFindingsAsync([(id, fixId)], progress, cancel);
    }

    /// <summary>Accepts one suggestion as the report read it.</summary>
    public async Task<AutoMixAccepted> AcceptAutoMixFindingAsync(string id, string? fixId = null, IProgress<double>? progress = null, CancellationToken cancel = default)
        => (await AcceptAutoMixFindingsAsync([(id, fixId)], progress, cancel))[0];

}
