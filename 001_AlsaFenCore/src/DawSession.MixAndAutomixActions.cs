using System.Collections.Immutable;
using System.Globalization;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Core.Modular;

namespace AlsaFen.Core;

/// <summary>
/// The mix-space, auto-mix and modular-patch actions. Every edit here is one undo gesture.
/// </summary>
public sealed partial class DawSession
{
    /// <summary>
    /// Move every stem in the mix space a little: azimuth, distance and height each by a random amount scaled by
    /// <paramref name="amount"/> (0…3). One undo gesture. Returns how many stems were moved.
    /// </summary>
    /// <remarks>
    /// A given seed replays the same draw; without one, the draw is seeded from the clock.
    /// </remarks>
    public int HumanizeMixSpace(IReadOnlyCollection<ulong>? trackIds = null, double amount = 1, int? seed = null)
    {
        // Every other action here asserts through ArgumentException, so this one does too.
        if (!double.IsFinite(amount) || amount <= 0 || amount > 3) throw new ArgumentException("An amount is 0…3.");
        // Only stems already in the mix space are candidates; an id in trackIds with no mix-space
        // stem is ignored, so the count returned can be smaller than the set passed in.
        var ids = MixSpaceTracks.Where(t => trackIds is null || trackIds.Contains(t.Id)).Select(t => t.Id).ToList();
        if (ids.Count == 0) return 0;

        // Environment.TickCount can be negative; Random accepts any int seed, so an unseeded call
        // never throws here.
        var dice = new Random(seed ?? Environment.TickCount);
        // Next draws uniformly in [-1, 1), so each axis moves both ways around where the stem
        // sits.
        double Next() => dice.NextDouble() * 2 - 1;
        // The undo group is opened only after the empty check, so a call that moves nothing leaves
        // no empty undo step.
        using var _ = BeginUndoGroup(HumanizeLabel);
        foreach (var id in ids)
        {
            // "Humanizing" is the assistant guessing where a stem should sit relative to where it sits.
            var placement = MixSpacePlacementOf(id);
            // At amount 1, azimuth moves by up to ±3 and height by up to ±0.2, and distance is
            // scaled by 0.9…1.1. At amount 3 these become ±9, ±0.6 and 0.7…1.3. Distance is scaled
            // rather than offset, so a positive distance stays positive at any allowed amount.
            SetMixSpacePosition(id,
                Math.Round(placement.Azimuth + 3 * amount * Next(), 1),
                Math.Round(placement.Distance * (1 + 0.1 * amount * Next()), 3),
                Math.Round(placement.Height + 0.2 * amount * Next(), 2));
        }

        return ids.Count;
    }

    /// <summary>
    /// Glide every track's level, pan and send levels from one mix snapshot to another between two beats: nine points
    /// over the span with an S-curve ease. One undo gesture. Returns how many lanes were written.
    /// </summary>
    public int GlideMixSnapshots(string from, string to, double start, double end)
    {
        // Both snapshots are looked up before the beats are checked, so a bad name fails first.
        var a = FindSnapshot(from);
        var b = FindSnapshot(to);
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end <= start)
            throw new ArgumentException("A glide runs from a beat to a later one.");
        var written = 0;
        using var _ = BeginUndoGroup(SnapshotGlideLabel);
        foreach (var track in Project.Tracks.ToList())
        {
            // A track is glided only when both snapshots recorded it; a track added after either
            // snapshot is left alone.
            if (!a.Tracks.TryGetValue(track.Id, out var from0) || !b.Tracks.TryGetValue(track.Id, out var to0)) continue;
            var lanes = new List<(AutomationTarget Target, double From, double To)>
            {
                (AutomationTarget.Volume, from0.VolumeDb, to0.VolumeDb),
                (AutomationTarget.Pan, from0.Pan, to0.Pan),
            };
            // A send the track does not have is skipped; one it has but the snapshot does not reads as at the floor (-70 dB).
            foreach (var sendId in track.Sends.Keys)
                lanes.Add((AutomationTarget.Send(sendId),
                    from0.Sends.GetValueOrDefault(sendId, -70.0),
                    to0.Sends.GetValueOrDefault(sendId, -70.0)));
            foreach (var (target, fromDb, toDb) in lanes)
            {
                // A lane whose two ends are within HoldGap is not written at all, and it does not
                // count toward the returned number.
                if (Math.Abs(fromDb - toDb) < HoldGap) continue;
                // The lane is looked up again on each pass rather than taken from the list that
                // was copied at the start, because the writes made for earlier lanes of this track
                // replace the track.
                var lane = Project.FindTrack(track.Id)!.FindLane(target);
                // The span is replaced, not merged. Points outside the span are kept.
                var kept = lane?.Points.Where(p => p.Beat < start - 1e-9 || p.Beat > end + 1e-9).ToList() ?? [];
                // This is the same list as kept. The glide points are appended to it, so the
                // points outside the span and the new points are written together.
                var points = kept;
                // With i running from 0 to 8, both end beats are written exactly, so nine points
                // lie on the span. Any old points at start or end were dropped above, so the new
                // end points do not double up.
                for (var i = 0; i <= 8; i++)
                {
                    // For example, a glide over beats 8…16 puts a point every 1 beat. At i = 2, u
                    // is 0.25, e is 0.15625, and the value is 15.625% of the way from the first
                    // snapshot to the second.
                    var u = i / 8.0;
                    // The S-curve ease: zero slope at both ends, so a glide joins the snapshots it leaves and reaches.
                    var e = u * u * (3 - 2 * u);
                    points.Add(new AutomationPoint(start + (end - start) * u, fromDb + (toDb - fromDb) * e));
                }
                // The points are sorted because the kept points come first, even those after the
                // span.
                SetAutomationPoints(track.Id, target, points.OrderBy(p => p.Beat), SnapshotGlideLabel);
                written++;
            }
        }

        return written;
    }

    /// <summary>
    /// Write a section's worth of width for one track: the given width from the start of the section to just
    /// before its end, leading in from the track's own width just before the section and back at its end.
    /// The keyframes are written unlocked.
    /// </summary>
    private void WidenMixSpaceSection(ulong trackId, double start, double end, double width)
    {
        // A track with no mix-space device gets no section width.
        if (MixSpaceDevice(trackId) is not { }) return;
        // The ramp is at most a quarter beat. On a short section it is a quarter of the section,
        // so the end ramp never starts before the section does. For example, a section of 0.5
        // beats gives a ramp of 0.125.
        var throughMs = Math.Min(0.25, (end - start) / 4);
        List<MixSpaceKeyframe> keyframes = [];
        // Only lead in when there is room before the section: no keyframe is written at a negative beat.
        if (start - throughMs >= 0) keyframes.Add(SectionKeyframe(trackId, start - throughMs, null));
        keyframes.Add(SectionKeyframe(trackId, start, width));
        keyframes.Add(SectionKeyframe(trackId, end - throughMs, width));
        keyframes.Add(SectionKeyframe(trackId, end, null));
        AutomateMixSpacePlace(trackId, keyframes, replace: false);
    }

    // ---------- Auto mix ----------

    /// <summary>
    /// What the track browser shows on one row: what auto mix heard on that stem. The
    /// audio is from the last analysis; the fader is read live, because a fader is an
    /// edit and the measured record says what the audio was before you touched it.
    /// </summary>
    public AutoMixTrackStory? AutoMixTrackStoryOf(ulong trackId)
    {
        var analysis = AutoMix;
        // No analysis, or no stem for this track, leaves nothing to tell.
        if (analysis?.Listening.Stems.FirstOrDefault(s => s.TrackId == trackId) is not { } stem) return null;
        var guess = analysis.Listening.Guesses.GetValueOrDefault(trackId);
        var role = analysis.Roles.GetValueOrDefault(trackId, AutoMixRole.Other);
        var chosen = analysis.RolesByUser.Contains(trackId);
        // A role the user chose is always explained, even with no guess. An automatic role with no
        // guess gets an empty reason.
        var why = chosen
            ? "Chosen by you" + (guess is null ? "" : $" (heard as {AutoMixRoles.Name(guess.Role)})") + "."
            : guess is null ? "" : AutoMixRoleDetector.Sound(stem.Features) ?? "";
        // Findings refer to tracks by their invariant decimal id, so the id is formatted without
        // culture to match them.
        var id = trackId.ToString(CultureInfo.InvariantCulture);
        return new AutoMixTrackStory(
            trackId,
            stem.Name,
            role,
            chosen,
            why,
            stem.LevelLufs,
            FaderDb: Project.FindTrack(trackId)?.VolumeDb ?? stem.FaderDb,
            stem.Features.BandShares.ToArray(),
            stem.Audio.Correlation,
            MixSpaceDevice(trackId) is null ? null : MixSpacePlacementOf(trackId),
            Project.FindTrack(trackId)?.MixLocked == true,
            [.. analysis.Findings.Where(f => f.Tracks.Contains(trackId))],
            [.. AutoMixAcceptedNow.Where(a => a.UndoState?.Before.ContainsKey(trackId) == true)]);
    }

    /// <summary>Apply every finding of one kind, analysing first when there is no analysis or it is stale.</summary>
    /// <remarks>
    /// Every finding of the kind that has fixes is sent in one batch; when there is none, nothing is applied.
    /// </remarks>
    public async Task<IReadOnlyList<AutoMixAccepted>> AcceptAutoMixKindAsync(
        AutoMixFindingKind kind,
        IProgress<double>? progress = null,
        CancellationToken cancel = default)
    {
        // The analysis can replace AutoMix, so the findings are read only after it finishes.
        if (AutoMix is null || AutoMix.Stale)
            await AnalyzeAutoMixAsync(progress: progress, cancel: cancel);
        // A null note goes with every finding, so no note is attached to the batch.
        var ids = AutoMix!.Findings
            .Where(f => f.Kind == kind && f.Fixes.Count > 0)
            .Select(f => (f.Id, (string?)null))
            .ToList();
        return ids.Count == 0
            ? []
            : await AcceptAutoMixFindingsAsync(ids, progress, cancel);
    }

    /// <summary>
    /// The kinds of finding the current analysis can fix, each with how many findings it has, in kind order.
    /// Empty when there is no analysis or it is stale.
    /// </summary>
    public IReadOnlyList<(AutoMixFindingKind Kind, int Count)> AutoMixKindsOnList
    {
        get
        {
            // Stale is checked here rather than at the call site.
            if (AutoMix is not { Stale: false } a) return [];
            List<(AutoMixFindingKind Kind, int Count)> list = [];
            list.AddRange(a.Findings
                .Where(f => f.Fixes.Count > 0)
                .GroupBy(f => f.Kind).OrderBy(g => g.Key).Select(g => (g.Key, g.Count())));
            return list;
        }
    }

    /// <summary>
    /// Write a note on one auto-mix finding, by its id.
    /// </summary>
    /// <remarks>
    /// One undo step. The note is trimmed and cut at 500 characters; an empty note removes it. A note that is what it
    /// was already changes nothing.
    /// </remarks>
    public void SetAutoMixNote(string findingId, string? note)
    {
        // The id must be 1…200 characters. Null and empty ids are rejected.
        if (findingId is not { Length: > 0 and <= 200 }) throw new ArgumentException("A suggestion id.");
        // A note of only whitespace trims to empty and so removes the note.
        note = note?.Trim();
        // The cut is made after trimming, so the 500 characters are all kept content. Trailing
        // whitespace can come back if the cut falls on a space.
        if (note is { Length: > 500 }) note = note[..500];
        var current = Project.MixNotes.GetValueOrDefault(findingId);
        // Nothing to change: the note is what it was.
        if (string.IsNullOrEmpty(note) ? current is null : current == note)
            return;
        Update(p => p with { MixNotes = string.IsNullOrEmpty(note) ? p.MixNotes.Remove(findingId) : p.MixNotes.SetItem(findingId, note) },
            NoteLabel);
    }

    /// <summary>The note on one finding, or null when nothing has been written on it.</summary>
    public string? AutoMixNote(string findingId) => Project.MixNotes.GetValueOrDefault(findingId);

    // ---------- what the device says about the mix space ----------

    /// <summary>
    /// The keyframe at <paramref name="beat"/>, changed: move it to a new beat (which takes the place of any keyframe
    /// already there), change its placement or width, or both.
    /// Returns the keyframes that came out.
    /// throws if there is no keyframe there.
    /// </summary>
    public IReadOnlyList<MixSpaceKeyframe> EditMixSpaceKeyframe(
        ulong trackId, double beat, double? newBeat = null, double? azimuth = null, double? distance = null, double? height = null, double? width = null)
    {
        RequireMixSpaceTrack(trackId);
        var keyframes = MixSpaceKeyframesOf(trackId).ToList();
        // Beats are matched within TransitionBeatTolerance rather than exactly, because the beats
        // come from stored doubles. The first keyframe in range is the one edited.
        var at = keyframes.FindIndex(k => Math.Abs(k.Beat - beat) < TransitionBeatTolerance);
        if (at < 0) throw new ArgumentException($"No keyframe at beat {beat}.");
        var moved = keyframes[at] with
        {
            Beat = newBeat ?? keyframes[at].Beat,
            Azimuth = azimuth ?? keyframes[at].Azimuth,
            Distance = distance ?? keyframes[at].Distance,
            Height = height ?? keyframes[at].Height,
            Width = width ?? keyframes[at].Width
        };
        if (moved.Beat < 0 || !double.IsFinite(moved.Beat)) throw new ArgumentException("A keyframe is at a beat ≥ 0.");
        // Dropped beside its old self, the keyframe keeps its place; dropped on top of another, it wins it.
        keyframes.RemoveAt(at);
        // Any other keyframe within tolerance of the new beat is dropped, so no two keyframes
        // share one beat.
        keyframes.RemoveAll(k => Math.Abs(k.Beat - moved.Beat) < TransitionBeatTolerance);
        keyframes.Add(moved);
        using var _ = BeginUndoGroup(EditKeyframeLabel);
        // The edited motion is written locked.
        return AutomateMixSpacePlace(trackId, [.. keyframes.OrderBy(k => k.Beat)], replace: true);
    }

    /// <summary>
    /// The keyframe at <paramref name="beat"/> removed: what is left of the motion is written back and returned;
    /// removing the last one clears the motion.
    /// </summary>
    public IReadOnlyList<MixSpaceKeyframe> DeleteMixSpaceKeyframe(ulong trackId, double beat)
    {
        RequireMixSpaceTrack(trackId);
        var keyframes = MixSpaceKeyframesOf(trackId).ToList();
        if (keyframes.RemoveAll(k => Math.Abs(k.Beat - beat) < TransitionBeatTolerance) == 0)
            throw new ArgumentException($"No keyframe at beat {beat}.");
        using var _ = BeginUndoGroup(DeleteKeyframeLabel);
        // What is left is in the order it was stored; it is not sorted again here.
        if (keyframes.Count > 0) return AutomateMixSpacePlace(trackId, keyframes, replace: true);
        ClearMixSpaceMotion(trackId);
        return [];
    }

    // ---------- Modular: a patch is a ladder of edits ----------

    public ModularPatch ModularPatchOf(ulong trackId, ulong deviceId)
    {
        var (type, state, _) = ModularDevice(trackId, deviceId);
        // A device with no stored state shows the catalog's default patch for its type.
        return state is null ? ModularCatalog.DefaultPatch(type) : ModularPatch.FromState(state);
    }

    /// <summary>
    /// Replaces the whole patch: the one door every structural module edit uses, so each one is one undo step.</summary>
    /// <remarks>An equal patch is no change at all.</remarks>
    public void SetModularPatch(ulong trackId, ulong deviceId, ModularPatch patch, string label = "Edit Patch")
    {
        var (_, current, _) = ModularDevice(trackId, deviceId);
        // The patch is validated before it is compared, so a patch that validates to the stored
        // state writes nothing and leaves no undo step.
        patch = patch.Validated();
        var bytes = patch.ToState();
        if (current is not null && bytes.AsSpan().SequenceEqual(current)) return;
        // Device id 0 stands for the track's instrument rather than a device in its chain.
        if (deviceId == 0)
            UpdateTrack(trackId, t => t with { Instrument = t.Instrument with { State = bytes } }, label);
        else
            UpdateDevices(trackId, d => MapList(d, x => x.Id == deviceId ? x with { State = bytes } : x), label);
    }

    /// <summary>
    /// Generates a patch for a module-instrument track, in place of what it has.
    /// </summary>
    /// <remarks>
    /// One undo step.
    /// </remarks>
    public GeneratedModularPatch GenerateModularPatch(ulong trackId, ulong deviceId, ModularPatchCategory category, int seed)
    {
        if (ModularDevice(trackId, deviceId).Type != "modular")
            throw new ArgumentException("Generate makes instrument patches: use it on the Modular instrument.");
        var generated = ModularGenerator.Generate(category, seed);
        SetModularPatch(trackId, deviceId, generated.Patch, $"Generate {generated.Name}");
        return generated;
    }

    /// <summary>One module, at a canvas position; returns the new id.</summary>
    public int AddModularModule(ulong trackId, ulong deviceId, string type, double x, double y)
    {
        // The new module's id comes from AddModule. The label looks up the type in the catalog
        // after the module is added.
        var patch = ModularPatchOf(trackId, deviceId).AddModule(type, x, y, out var module);
        SetModularPatch(trackId, deviceId, patch, $"Add {ModularCatalog.Find(type).Name}");
        return module;
    }

    /// <summary>Removes a module; throws when the patch has no such module.</summary>
    public void RemoveModularModule(ulong trackId, ulong deviceId, int moduleId)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        var module = patch.Find(moduleId) ?? throw new ArgumentException($"No module {moduleId}.");
        SetModularPatch(trackId, deviceId, patch.RemoveModule(moduleId), $"Delete {module.Spec.Name}");
    }

    public void MoveModularModule(ulong trackId, ulong deviceId, int moduleId, double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y)) throw new ArgumentException("Position must be finite.");
        // Negative canvas coordinates are clamped to 0.
        SetModularPatch(trackId, deviceId,
            ModularPatchOf(trackId, deviceId).MoveModule(moduleId, Math.Max(0, x), Math.Max(0, y)),
            "Move Module");
    }

    /// <summary>
    /// Sets one of a module's values, however it is shown.
    /// </summary>
    /// <param name="param">A module's parameter; when it is exposed, the value goes to the device parameter it is exposed as.</param>
    /// <param name="value">For an exposed knob, in its <see cref="ModularParamSpec"/> units, converted to a position by the spec.</param>
    public void SetModularParam(ulong trackId, ulong deviceId, int moduleId, string param, double value)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        if (patch.FindExposed(moduleId, param) is { } exposed)
        {
            // An exposed knob's value is stored as a device parameter, not in the patch, so this
            // path does not touch the patch or its undo label.
            if (!double.IsFinite(value)) throw new ArgumentException("Parameter value must be finite.");
            SetDeviceParam(trackId, deviceId, exposed.ParamId, patch.ExposedSpec(exposed).ToPosition(value));
        }
        else SetModularPatch(trackId, deviceId, patch.SetParam(moduleId, param, value), "Change Module Parameter");
    }

    /// <summary>Exposes a module's own parameter as a knob and returns the parameter id it answers on. Exposing what is exposed returns the same id.</summary>
    public string ExposeModularParam(ulong trackId, ulong deviceId, int moduleId, string param)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        var grown = patch.Expose(moduleId, param, out var slot);
        // Expose gives back the same instance when the parameter is already exposed, so nothing is
        // written and no undo step is added.
        if (!ReferenceEquals(grown, patch)) SetModularPatch(trackId, deviceId, grown, $"Expose {ExposedName(grown, grown.FindExposed(moduleId, param))}");
        return ModularExposed.SlotParamId(slot);
    }

    /// <summary>Takes an exposed knob off, writing its current value into the module.</summary>
    public void UnexposeModularParam(ulong trackId, ulong deviceId, int moduleId, string param)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        var exposed = patch.FindExposed(moduleId, param) ?? throw new ArgumentException("The knob is not exposed.");
        // The live device value is read back into spec units before the knob is removed, so
        // unexposing keeps the sound where it was.
        var value = patch.ExposedSpec(exposed).FromPosition(GetDeviceParam(trackId, deviceId, exposed.ParamId));
        SetModularPatch(trackId, deviceId, patch.Unexpose(moduleId, param).SetParam(moduleId, param, value),
            $"Unexpose {ExposedName(patch, exposed)}");
    }

    /// <summary>
    /// The parameter id an exposed knob answers on.
    /// </summary>
    /// <remarks>Null for a module parameter that is not exposed.</remarks>
    public string? ModularParamId(ulong trackId, ulong deviceId, int moduleId, string param)
        => ModularPatchOf(trackId, deviceId).FindExposed(moduleId, param)?.ParamId;

    /// <summary>The patch's exposed knobs, in slot order.</summary>
    public IReadOnlyList<ModularExposedParam> ModularExposedParams(ulong trackId, ulong deviceId)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        List<ModularExposedParam> exposed = [];
        exposed.AddRange(patch.Exposed
            .OrderBy(e => e.Slot)
            .Select(e => new ModularExposedParam(e.ParamId, e.Slot, e.Module, e.Param, ExposedName(patch, e))));
        return exposed;
    }

    public Func<double, string>? DeviceParamFormatter(ulong trackId, ulong deviceId, string paramId)
    {
        // A limiter's ceiling gets its own formatter. Any other "ceiling" falls through to the
        // modular lookup.
        if (paramId == "ceiling" && deviceId != 0) if (LimiterCeilingFormatter(trackId, deviceId) is { } limiter) return limiter;
        // Only slot parameter ids can be exposed knobs, so any other id returns null before a
        // device is looked up.
        if (ModularExposed.SlotOf(paramId) is null) return null;
        try
        {
            if (!ModularCatalog.IsModular(ModularDevice(trackId, deviceId).Type)) return null;
            var patch = ModularPatchOf(trackId, deviceId);
            if (patch.Exposed.FirstOrDefault(e => e.ParamId == paramId) is not { } exposed) return null;
            var spec = patch.ExposedSpec(exposed);
            return v => spec.Format(spec.FromPosition(v));
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// The limiter's ceiling, in dBTP when true-peak detection is on and in dB otherwise.
    /// </summary>
    private Func<double, string>? LimiterCeilingFormatter(ulong trackId, ulong deviceId)
    {
        try { if (DeviceType(trackId, deviceId) != "limiter") return null; }
        catch (ArgumentException) { return null; }
        return v =>
        {
            var truePeak = false;
            // True-peak mode is read each time a value is formatted, so the unit follows the
            // switch. If the device has gone, the unit is plain dB.
            try { truePeak = RequireDevice(trackId, deviceId).Param("true_peak") >= 0.5; }
            catch (ArgumentException) { }
            return v.ToString("0.0", CultureInfo.InvariantCulture) + (truePeak ? " dBTP" : " dB");
        };
    }
}
