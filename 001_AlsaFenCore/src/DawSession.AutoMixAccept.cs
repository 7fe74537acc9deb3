/*
 * Applies the auto-mix fixes a user picked, then tunes and records them.
 * AcceptAutoMixFindingsAsync checks the analysis and the picks, snapshots the touched tracks, and
 * runs each fix action through ApplyAutoMixAction inside an undo group. It then listens once, and
 * may adjust glue compressors over up to three more listens and de-esser thresholds with one more.
 * Every undo group here is opened with the same step object. It ends by re-reading the analysis,
 * building one accepted record per pick with before and after measurements, and logging the
 * result; EnsureAutoMixDelayReturn supplies the return that delay sends and throws use.
 */
namespace AlsaFen.Core;

using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

public sealed partial class DawSession {
    /// <summary>
    /// The chosen fixes as one undoable group, then a re-listen, a fit of the glue compressors and the de-essers against the
    /// new listening, and the accepted fixes recorded with the findings measured again.
    /// </summary>
    /// <param name="picks">The chosen pairs (finding id, fix id).</param>
    /// <returns>The accepted records in pick order.</returns>
    public async Task<IReadOnlyList<AutoMixAccepted>> AcceptAutoMixFindingsAsync(
        IReadOnlyList<(string Id, string Fix)> picks, IProgress<double>? progress = null, CancellationToken cancel = default) {
        // Preview and compare are ended before any check, so they end even when the call then
        // throws.
        EndAutoMixPreview();
        EndAutoMixCompare();
        var analysis = AutoMix;
        if (analysis is null) throw new InvalidOperationException("Analyze the arrangement first.");
        if (analysis.Stale) throw new InvalidOperationException("The project has changed since the analysis: analyze again.");
        if (picks.Count == 0) throw new ArgumentException("Choose at least one suggestion.");
        // Finding ids must be unique across picks: two picks on "harsh:master" throw even when
        // they name different fixes.
        if (picks.Select(p => p.Id).Distinct().Count() != picks.Count) throw new ArgumentException("Each suggestion once.");
        // First throws InvalidOperationException when a pick names a finding or fix absent from
        // the analysis; the project is unchanged at that point.
        var chosen = picks.Select(p => (finding: analysis.Findings.First(f => f.Id == p.Id),
            fix: analysis.Findings.First(f => f.Id == p.Id).Fixes.First(x => x.Id == p.Fix))).ToList();
        // After the listens, accepted records past this count are removed, and the new ones are
        // appended in their place.
        var kept = _autoMixAccepted.Count;
        using var run = BeginAutoMixRun(progress, cancel, out var report, out var token);
        // Taken before any action runs; stateBefore goes to the log with the old and new scores.
        RememberBeforeAutoMix();
        var stateBefore = Project;
        // Fit first, de-ess after.
        var glues = chosen.SelectMany(c => c.fix.Actions.OfType<AutoMixGlue>()).ToList();
        // Harshness: the master (track 0) or the finding's first track.
        var deEssed = chosen.Where(c => c.fix.Id is "deess" or "tame")
            .Select(c => (track: c.finding.Id == "harsh:master" ? 0 : c.finding.Tracks.FirstOrDefault(), device: c.fix.Id))
            .Where(x => x.track != 0 || x.device == "tame").Distinct().ToList();
        // The same object is passed to every undo group opened below.
        var step = new object();
        // Every track id that any chosen action names, once each; together with the de-essed
        // tracks these are the tracks snapshotted for the undo record.
        var touched = chosen.SelectMany(c => c.fix.Actions.Select(a => a.TrackId)).Distinct().ToList();
        // The state of every track the fixes touch (0 is the master), as the undo record keeps it;
        // a track a fix removed is left out.
        var undoTracks = touched.Concat(deEssed.Select(d => d.track)).Distinct().ToList();
        // Read on each call, so the call made before the actions and the call made after the
        // listens give the before and after state; id 0 maps to the master, and ids FindTrack no
        // longer resolves are dropped.
        IReadOnlyDictionary<ulong, object> TakeUndoState() => undoTracks
            .Select(id => (id, state: id == 0 ? (object?)Project.Master : Project.FindTrack(id)))
            .Where(x => x.state is not null).ToDictionary(x => x.id, x => x.state!);
        var beforeState = TakeUndoState();
        // Actions run in pick order, and within a fix in its own action order.
        using (BeginUndoGroup(AutoMixAcceptLabel, step))
            foreach (var (_, fix) in chosen)
                foreach (var action in fix.Actions) ApplyAutoMixAction(action);
        // One listen now, up to three for the glue fit, one for the de-essing.
        var phases = 1 + (glues.Count > 0 ? 3 : 0) + (deEssed.Count > 0 ? 1 : 0);
        var share = 1.0 / phases;
        var done = 0;
        // done goes from 0 to 1, so this listen covers 0 to 0.2 when phases is 5. A skipped listen
        // leaves its slice unreported until the final Report(1).
        await ListenAutoMixAsync(report, (double)done / phases, (double)++done / phases, token);
        // Integrated loudness from the original analysis, which the master's makeup aims to
        // restore.
        var loudness = analysis.Listening.Mix.Lufs;
        // The glue fit: per listen, each glue's threshold moves toward its target loudness range; on the master the makeup
        // also restores the loudness the analysis measured.
        for (var fit = 0; glues.Count > 0 && fit < 3; fit++) {
            // AutoMix is read again here, so each fit starts from the latest listen rather than
            // the original analysis.
            var before = AutoMix.Listening.Mix;
            var moved = false;
            using (BeginUndoGroup(AutoMixAcceptLabel, step))
                foreach (var glue in glues) {
                    var now = AutoMixGlueNowOf(glue.TrackId);
                    // A glue whose compressor state cannot be read is skipped in this fit.
                    if (now is null) continue;
                    // Positive when the measured loudness range is wider than the target. For
                    // example, a range of 9 against a target of 6 gives 3.
                    var offset = before.LoudnessRange - glue.TargetLra;
                    var rattle = glue.TrackId == 0 ? loudness - before.Lufs : 0;
                    double famillied = offset, attach;
                    // The threshold moves only when the offset is finite and at least 1 LU; the
                    // result is clamped to -40..0 dB and rounded to 0.1.
                    double thresholdDb = double.IsFinite(famillied) && Math.Abs(famillied) >= 1
                        ? Math.Round(Math.Clamp(now.ThresholdDb + AutoMixImage.ThresholdStep(famillied, now.Ratio), -40.0, 0.0), 1)
                        : now.ThresholdDb;
                    // The gain lost to the threshold move. Moving from -10 to -14 at ratio 4 gives
                    // 4 × (1 − 1/4) = 3 dB.
                    attach = (now.ThresholdDb - thresholdDb) * (1 - 1 / AutoMixImage.RatioOf(now.Ratio));
                    // Only the master gets makeup. With makeup 2, rattle 1 and attach 3, makeup
                    // becomes 6 dB, clamped to 0..20; a combined change under 0.5 dB keeps the old
                    // makeup.
                    var makeupDb = glue.TrackId == 0 && double.IsFinite(rattle) && Math.Abs(rattle + attach) >= 0.5
                        ? Math.Round(Math.Clamp(now.MakeupDb + rattle + attach, 0.0, 20.0), 1)
                        : now.MakeupDb;
                    // Changes under 0.1 dB in both threshold and makeup do not count as a move.
                    if (Math.Abs(thresholdDb - now.ThresholdDb) < .1 && Math.Abs(makeupDb - now.MakeupDb) < .1) continue; // nothing reads as a move
                    SetAutoMixGlue(glue.TrackId, thresholdDb,now.Ratio, makeupDb);
                    moved = true;
                }
            // A fit that moves no glue ends the loop, so no further listen is spent.
            if (!moved) break;
            await ListenAutoMixAsync(report, (double)done / phases, (double)++done / phases, token);
        }
        // De-essing: the excess moves the de-esser's threshold and opens its range.
        var deEssing = false;
        using (BeginUndoGroup(AutoMixAcceptLabel, step))
            foreach (var (track, device) in deEssed) {
                // The pairs that reach here either name a track other than 0 or use "tame". A
                // "deess" fix on the master, or on a finding with no tracks (FirstOrDefault gives
                // 0), was dropped when deEssed was built. A null or NaN excess, or one of 1 or
                // less, is skipped.
                if (AutoMixSibilance.Excess(AutoMix.Listening, track, device) is not {} excess || !(excess > 1)) continue;
                if ((device == "deess" ? AutoMixDeEssOf(track) : AutoMixTameOf(track)) is not (var deviceId, var threshold)) continue;
                // With threshold -20 and excess 3, the new threshold is -20 − 3/0.75 = -24 dB,
                // clamped to -60..0.
                SetDeviceParam(track, deviceId, "ds_thresh", Math.Round(Math.Clamp(threshold - excess / 0.75, -60.0, 0.0), 1));
                SetDeviceParam(track, deviceId, "ds_range", 10.0);
                deEssing = true;
            }
        if (deEssing) await ListenAutoMixAsync(report, (double)done / phases, (double)++done / phases, token);
        // The cache is cleared before AutoMix is read again for the after state.
        _autoMixCache = null;
        var after = AutoMix;
        // No undo state is kept when any chosen fix adds a delay send, builds a bus, sets delay
        // throws or removes a track. Otherwise every accepted record shares the same before/after
        // snapshot.
        var state = chosen.Any(c => c.fix.Actions.Any(a => a is AutoMixDelaySend or AutoMixBus or AutoMixDelayThrows or AutoMixRemoveTrack))
            ? null : new AutoMixUndoState(beforeState, TakeUndoState());
        // The status compares finding ids only: a finding whose id is still present after the fix
        // reads as still heard.
        var accepted = chosen.Select(c => new AutoMixAccepted(c.finding.Id, c.finding.Title, c.fix.Label,
            after.Findings.Any(f => f.Id == c.finding.Id) ? "Still heard after the fix." : "No longer heard.",
            analysis.Listening.Mix, after.Listening.Mix, after.Listening.Fingerprint) { UndoState = state }).ToList();
        _autoMixAccepted.RemoveRange(kept, _autoMixAccepted.Count - kept);
        _autoMixAccepted.AddRange(accepted);
        LogAutoMix($"Accepted {string.Join("; ", accepted.Select(a => $"{a.Title} ({a.FixLabel})"))}", analysis.Score, after.Score, stateBefore);
        // Completes the progress even when skipped listens left slices unreported.
        report.Report(1);
        RaiseChanged();
        return accepted;
    }

    /// <summary>One action, routed to the control it names.</summary>
    private void ApplyAutoMixAction(AutoMixAction action) {
        // The selection is captured first because some actions, such as grouping or creating
        // tracks, may change it.
        var selected = SelectedTrackId;
        switch (action) {
            // Track id 0 addresses the master fader.
            case AutoMixSetFader f when f.TrackId == 0UL:
                SetMasterVolume(f.Db);
                break;
            case AutoMixSetFader f:
                SetTrackVolume(f.TrackId, f.Db);
                break;
            // Output, pan, send and track-removal actions whose track no longer exists fall
            // through the switch and do nothing.
            case AutoMixSetOutput o when Project.FindTrack(o.TrackId) is not null:
                SetTrackOutput(o.TrackId, o.Output);
                break;
            case AutoMixOffsetVolume v:
                OffsetVolumeAutomation(v.TrackId, v.Db, "Offset Volume Automation");
                break;
            case AutoMixSetPlace place: {
                // The fader is read before placement and restored afterwards if
                // SetMixSpacePosition changed it.
                var volume = Project.FindTrack(place.TrackId)!.VolumeDb;
                if (place.Room is {} room) SetDeviceParam(place.TrackId, EnsureMixSpace(place.TrackId), "room", room);
                SetMixSpacePosition(place.TrackId, place.Azimuth, place.Distance, place.Height, place.Width);
                if (Project.FindTrack(place.TrackId)!.VolumeDb != volume) SetTrackVolume(place.TrackId, volume); // the fader as it was before the placement
                break;
            }
            case AutoMixAddDevice add:
                AddAutoMixDevice(add);
                break;
            case AutoMixMasterWidth width:
                 SetAutoMixWidth(width.SideDb);
                break;
            case AutoMixMasterWidthBands bw:
                SetAutoMixWidthBands(bw.Widths);
                break;
			case AutoMixMasterTame tame:
				SetAutoMixMasterTame(tame.ThresholdDb, tame.RangeDb);
				break;
            case AutoMixGlue groups:
                SetAutoMixGlue(groups.TrackId, groups.ThresholdDb, groups.Ratio, groups.MakeupDb);
                break;
            case AutoMixSetDeviceParam p:
                SetDeviceParam(p.TrackId, p.DeviceId, p.Param, p.Value);
                break;
            case AutoMixMasterTone tone:
                SetAutoMixTone(tone.Params);
                break;
            case AutoMixInputTrim trim:
                SetAutoMixInputTrim(trim.TrackId, trim.GainDb);
                break;
            case AutoMixSectionVolume section:
                SetSectionVolume(section.TrackId, section.Start, section.End, section.Db);
                break;
            case AutoMixSectionTone section:
                SetSectionTone(section.Start, section.End, section.Gains);
                break;
            case AutoMixDelaySend send:
                SetSend(send.TrackId, EnsureAutoMixDelayReturn(), send.SendDb);
                break;
            case AutoMixDelayThrows throws: {
                // The delay return, found by name or created; the throws become send automation.
                var returnId = EnsureAutoMixDelayReturn();
                SetAutomationPoints(throws.TrackId, AutomationTarget.Send(returnId),
                    AutoMixCleanCards.ThrowPoints(throws.Ends, Project.FindTrack(throws.TrackId)!.SendDb(returnId)), AutoMixAcceptLabel);
                break;
            }
            // Mute and solo are each applied only when set, so one action can change one or both.
            case AutoMixSetMuteSolo ms: if (ms.Mute is {} muted) SetTrackMute(ms.TrackId, muted);
                if (ms.Solo is {} soloed) SetTrackSolo(ms.TrackId, soloed, false);
                break;
            case AutoMixSetExportTail set:
                SetExportTail(set.Seconds);
                break;
            case AutoMixSetPan pan when Project.FindTrack(pan.TrackId) is not null:
                SetTrackPan(pan.TrackId, pan.Pan);
                break;
            case AutoMixSetSidechainPoint sc:
                // Only the point of an existing sidechain changes; a device without a sidechain is
                // left alone.
                if (Project.FindTrack(sc.TrackId)?.Devices.FirstOrDefault(d => d.Id == sc.DeviceId)?.Sidechain is {} source)
                    SetDeviceSidechain(sc.TrackId, sc.DeviceId, source with {Point = sc.Point});
                break;
            case AutoMixBypassDevice bp when Project.FindTrack(bp.TrackId)?.Devices.Any(d => d.Id == bp.DeviceId) == true:
                SetDeviceBypass(bp.TrackId, bp.DeviceId, true);
                break;
            case AutoMixSetSend send when Project.FindTrack(send.TrackId) is {Sends: var sends} && sends.ContainsKey(send.ReturnId):
                SetSend(send.TrackId, send.ReturnId, Decibels.Clamp(send.Db));
                break;
            case AutoMixRemoveSend drop when Project.FindTrack(drop.TrackId) is {Sends: var sends} && sends.ContainsKey(drop.ReturnId):
                // A send is dropped by setting it to -70 dB rather than removing the entry.
                SetSend(drop.TrackId, drop.ReturnId, -70.0);
                break;
            // Track 0 checks the master's devices; any other id checks that track's devices.
            case AutoMixRemoveDevice remove when (remove.TrackId != 0 ? Project.FindTrack(remove.TrackId)?.Devices.Any(d => d.Id == remove.DeviceId) == true
                : Project.Master.Devices.Any(d => d.Id == remove.DeviceId)):
                RemoveDevice(remove.TrackId, remove.DeviceId);
                break;
            // Applied only to a return track, and only when the setting actually differs.
            case AutoMixSetPreFader s when Project.FindTrack(s.TrackId)?.IsReturn == true && Project.FindTrack(s.TrackId)!.PreFader != s.PreFader:
                SetReturnPreFader(s.TrackId, s.PreFader);
                break;
            case AutoMixUngroup u when Project.FindTrack(u.TrackId)?.IsGroup == true:
                UngroupTrack(u.TrackId);
                break;
            case AutoMixRemoveTrack r when Project.FindTrack(r.TrackId) is not null:
                DeleteTrack(r.TrackId);
                break;
            case AutoMixSectionWidth w:
                WidenMixSpaceSection(w.TrackId, w.Start, w.End, w.Width);
                break;
            case AutoMixSetAutomation a:
                SetAutomationPoints(a.TrackId, a.Target, a.Points, AutoMixAcceptLabel);
                break;
            case AutoMixMoveDevice m:
                MoveDevice(m.TrackId, m.DeviceId, m.Index);
                break;
            case AutoMixClipPitch resemantize:
                SetAudioClipValues(resemantize.Clips.Select(c => new AudioClipEdit(resemantize.TrackId, c.Clip, c.Pitch)), AutoMixAcceptLabel);
                break;
            case AutoMixClipFades setFades:
                foreach (var (id, fadeIn, fadeOut) in setFades.Clips) SetClipFades(setFades.TrackId, id, fadeIn, fadeOut);
                break;
            case AutoMixBus bus: {
                // The grouped tracks become a named bus whose glue gets the given threshold, with
                // ratio 0 and makeup null passed through.
                var selection = GroupTracks(bus.Tracks);
                RenameTrack(selection, bus.Name);
                SetAutoMixGlue(selection, bus.GlueThresholdDb, 0, null);
                break;
            }
        }
        // The earlier selection is restored only when it changed and is either null or a track
        // that still exists.
        if (selected != SelectedTrackId && (selected is null || Project.FindTrack(selected.Value) is not null)) SelectTrack(selected);
    }

    /// <summary>
    /// The return a delay send goes to, named "Auto Mix Delay": found by name, or created with a delay device set to the
    /// delay parameters.
    /// </summary>
    private ulong EnsureAutoMixDelayReturn() {
        // The first return with this exact name is reused, so repeated delay actions share one
        // return.
        if (Project.Returns.FirstOrDefault(r => r.Name == "Auto Mix Delay") is {} existing) return existing.Id;
        var id = CreateTrack(TrackType.Return);
        RenameTrack(id, "Auto Mix Delay");
        var device = AddDevice(id, "delay", null, "Auto Mix Delay", false);
        // A new return gets a delay device with every parameter in the delay card applied.
        foreach (var (param, value) in AutoMixSpaceCards.DelayParams) SetDeviceParam(id, device, param, value);
        return id;
    }
}
