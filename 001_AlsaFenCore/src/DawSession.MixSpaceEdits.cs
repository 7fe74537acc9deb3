using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Reverse, stretch or repeat the keyframes between two beats. One document move:
    /// an undo is enough to take it back.
    /// </summary>
    public IReadOnlyList<MixSpaceKeyframe> TransformMixSpaceMotion(
        ulong trackId, string op, double? from = null, double? to = null,
        double factor = 2.0, int times = 1)
    {
        RequireMixSpaceTrack(trackId);
        var all = MixSpaceKeyframesOf(trackId).ToList();
        // A transform needs at least two keys. Otherwise the default lo and hi would coincide, and
        // the check below would reject them.
        if (all.Count < 2)
            throw new ArgumentException("The track moves through fewer than two keyframes: nothing to transform.");
        var lo = from ?? all[0].Beat;
        var hi = to ?? all[^1].Beat;
        if (!double.IsFinite(lo) || !double.IsFinite(hi) || hi <= lo)
            throw new ArgumentException("A stretch runs from a beat to a later one.");
        // The bounds are inclusive, so keys sitting exactly on lo or hi are transformed too.
        var inside = all.Where(k => k.Beat >= lo && k.Beat <= hi).ToList();
        if (inside.Count == 0)
            throw new ArgumentException("No keyframe in that stretch.");
        var length = hi - lo;
        List<MixSpaceKeyframe> next;
        switch (op)
        {
            case "reverse":
                var reversed = new List<MixSpaceKeyframe>();
                reversed.AddRange(all.Where(k => k.Beat < lo || k.Beat > hi));
                // Mirrors each key inside the stretch about its midpoint. With lo 4 and hi 12, a
                // key at 5 lands on 11 and one at 12 lands on 4. Keys outside the stretch keep
                // their beats.
                reversed.AddRange(inside.Select(k => k with { Beat = hi + lo - k.Beat }));
                next = reversed;
                break;
            case "stretch":
                if (!double.IsFinite(factor) || factor < 0.25 || factor > 4.0)
                    throw new ArgumentException("Stretch by 0.25 to 4 times.");
                // Keys after the stretch move by however much it grows or shrinks, so their
                // spacing stays the same. With lo 4, hi 12 and factor 1.5, the length 8 becomes 12
                // and the shift is 4. A key at 6 moves to 7, and a key at 14 moves to 18.
                var shift = length * (factor - 1.0);
                var stretched = new List<MixSpaceKeyframe>();
                stretched.AddRange(all.Where(k => k.Beat < lo));
                stretched.AddRange(inside.Select(k => k with { Beat = lo + (k.Beat - lo) * factor }));
                stretched.AddRange(all.Where(k => k.Beat > hi).Select(k => k with { Beat = k.Beat + shift }));
                next = stretched;
                break;
            case "repeat":
                if (times < 1 || times > 16) throw new ArgumentException("Repeat 1 to 16 times.");
                // Copy i starts i lengths after lo. With lo 4, hi 8 and times 2, a key at 5 is
                // copied to 9 and 13. A key at lo is copied onto hi's beat, and the dedup below
                // keeps the copy, because copies come later in the list.
                var copies = Enumerable.Range(1, times).SelectMany(i => inside.Select(
                    k => k with { Beat = lo + length * i + (k.Beat - lo) }));
                var repeated = new List<MixSpaceKeyframe>();
                // This keeps every original key up to and including hi. Only the copies and the
                // keys after hi are new beats.
                repeated.AddRange(all.Where(k => k.Beat <= hi));
                repeated.AddRange(copies);
                // Keys after the stretch make room for all the copies. With length 4 and times 2,
                // they move 8 beats later.
                repeated.AddRange(all.Where(k => k.Beat > hi).Select(k => k with { Beat = k.Beat + length * times }));
                next = repeated;
                break;
            default:
                throw new ArgumentException($"Unknown transform '{op}': reverse, stretch or repeat.");
        }
        // Two keyframes on one beat is one keyframe; the last one in the list wins.
        next = next.GroupBy(k => Math.Round(k.Beat, 4)).Select(g => g.Last()).OrderBy(k => k.Beat).ToList();
        // The undo group wraps the whole rewrite, so a single undo restores the keys as they were
        // before.
        using (BeginUndoGroup(TransformMotionLabel))
            return AutomateMixSpacePlace(trackId, next);
    }

    /// <summary>
    /// One room for the whole scene: the room device's parameters are set at once, into one
    /// undo.
    /// </summary>
    public void ApplyMixSpaceRoomPreset(string preset)
    {
        if (!RoomPresets.TryGetValue(preset, out var p))
            throw new ArgumentException($"Unknown room '{preset}': {string.Join(", ", RoomPresets.Keys)}.");
        var room = MixSpaceRoomTrack;
        var device = room?.Devices.FirstOrDefault(d => d.Type == "spaceroom");
        if (room is null || device is null)
            throw new InvalidOperationException("Place a track in Mix Space first: the room comes with it.");
        // All preset parameters are written inside this one group, so a single undo restores the
        // earlier room.
        using var undo = BeginUndoGroup(RoomPresetLabel);
        foreach (var (name, value) in p.Settings)
            SetDeviceParam(room.Id, device.Id, name, value);
    }

    #region Confirming the decisions
    #region References, strengths, colours, and the pair
    /// <summary>
    /// When preferences exist, this is their own list, so edits here change the preferences in
    /// place. That is why the callers raise PreferencesChanged.
    /// </summary>
    private List<string> References => Preferences?.AutoMixReferences ?? _ownReferences;

    /// <summary>The remembered references, newest first, each with whether its file still
    /// exists.</summary>
    public IReadOnlyList<(string Path, string Name, bool Exists)> AutoMixReferenceLibrary
    {
        get
        {
            var r = new List<(string, string, bool)>();
            r.AddRange(References.Select(p => (p, Path.GetFileNameWithoutExtension(p), File.Exists(p))));
            return r;
        }
    }

    private void RememberReference(string path)
    {
        var refs = References;
        // Matching is ordinal and case-sensitive, so a path that differs only in case is
        // remembered as a separate entry.
        refs.RemoveAll(p => string.Equals(p, path, StringComparison.Ordinal));
        refs.Insert(0, path);
        // The library keeps only the 12 most recent paths. Older ones drop off the end.
        if (refs.Count > 12) refs.RemoveRange(12, refs.Count - 12);
        PreferencesChanged?.Invoke();
    }

    /// <summary>Re-point the reference meter at a library reference, in one undo. Without
    /// a meter, the last loudness meter on the Master is used, or one is added there.</summary>
    public void UseAutoMixReference(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Reference file not found: " + path, path);
        using var undo = BeginUndoGroup(UseReferenceLabel);
        var spot = AutoMixReferenceMeter();
        // An existing reference meter wins. Otherwise track 0, the Master, is used, with its last
        // loudness meter or a new one. The new meter is added inside the same undo group.
        var (track, device) = spot ?? (0UL,
            Project.Master.Devices.LastOrDefault(d => d.Type == "loudnessmeter") is { } exists
                ? exists.Id
                : AddDevice(0, "loudnessmeter"));
        SetLoudnessReference(track, device, path);
    }

    /// <summary>Drop a reference from the library.</summary>
    public void ForgetAutoMixReference(string path)
    {
        if (References.RemoveAll(p => string.Equals(p, path, StringComparison.Ordinal)) == 0)
            throw new ArgumentException("That reference is not in the library.");
        PreferencesChanged?.Invoke();
        RaiseChanged();
    }

    /// <summary>The user's strength for one suggested step, 50…150 %, remembered per
    /// finding for the current project. Not an edit of the mix: no undo.</summary>
    public double AutoMixFixStrength(string findingId)
    {
        // Strengths set under an earlier project generation read as 100 %. They are not cleared
        // until the next set.
        if (_fixStrengthGeneration != ProjectGeneration) return 1.0;
        return _fixStrength.GetValueOrDefault(findingId, 1.0);
    }

    public void SetAutoMixFixStrength(string findingId, double strength)
    {
        if (!double.IsFinite(strength) || strength < 0.5 || strength > 1.5)
            throw new ArgumentException("A strength is 50…150 %.");
        // Leftovers from an earlier project are dropped the first time a strength is set in the
        // new one.
        if (_fixStrengthGeneration != ProjectGeneration)
        { _fixStrength.Clear(); _fixStrengthGeneration = ProjectGeneration; }
        // 100 % is stored as no entry at all, so the map only holds real changes. Other values are
        // kept to two decimals, for example 1.234 becomes 1.23.
        if (Math.Abs(strength - 1.0) < 1e-6) _fixStrength.Remove(findingId);
        else _fixStrength[findingId] = Math.Round(strength, 2);
    }

    /// <summary>The fix scaled by the finding's strength; at 100 % it is the fix itself.</summary>
    private AutoMixFix WithStrength(string findingId, AutoMixFix fix)
    {
        var strength = AutoMixFixStrength(findingId);
        return Math.Abs(strength - 1.0) < 1e-6 ? fix
            : AutoMixStrength.Scale(fix, strength, id => Project.FindTrack(id)?.VolumeDb ?? 0,
                (t, d, p) => { try { return GetDeviceParam(t, d, p); } catch (ArgumentException) { return null; } });
    }

    /// <summary>Paint every track with a mix space role that role's colour, one undo.
    /// Returns how many tracks changed colour.</summary>
    public int ColorTracksByRole()
    {
        var wrote = 0;
        using (BeginUndoGroup(ColorByRoleLabel))
            foreach (var t in Project.Tracks.ToList())
                if (MixSpaceRoleOf(t.Id) is { } role
                    && !string.Equals(t.Color, RoleColors[role], StringComparison.OrdinalIgnoreCase))
                { SetTrackColor(t.Id, RoleColors[role]); wrote++; }
        return wrote;
    }

    /// <summary>The track's mix space pair, if its save names one that links back; a name
    /// pointing at a deleted track reads as no link.</summary>
    public ulong? MixSpaceLinkOf(ulong trackId)
    {
        var other = Project.FindTrack(trackId)?.SpaceLink;
        if (other is not { } o) return null;
        // A link only counts if both sides name each other. A one-way or dangling SpaceLink reads
        // as null.
        return Project.FindTrack(o)?.SpaceLink == trackId ? o : null;
    }

    /// <summary>Pair two tracks, or unpair. The old links of both sides are taken down
    /// first, so nothing orphaned is left behind.</summary>
    public void SetMixSpaceLink(ulong trackId, ulong? other)
    {
        RequireMixSpaceTrack(trackId);
        if (other is { } o)
        {
            RequireMixSpaceTrack(o);
            if (o == trackId) throw new ArgumentException("A track cannot be linked with itself.");
        }
        // This set holds both tracks and whatever each was paired with before. OfType drops the
        // nulls when a side had no partner or when unpairing.
        var unlink = new HashSet<ulong>(new ulong?[] { trackId, MixSpaceLinkOf(trackId), other, other is { } x ? MixSpaceLinkOf(x) : null }.OfType<ulong>());
        Update(p => p with { Tracks = MapTracks(p.Tracks, t =>
        {
            // The new pair is written before the unlink test, so the two tracks are not cleared
            // even though they are in the unlink set.
            if (t.Id == trackId) return t with { SpaceLink = other };
            if (other is { } partner && t.Id == partner) return t with { SpaceLink = trackId };
            return unlink.Contains(t.Id) ? t with { SpaceLink = null } : t;
        }) }, LinkPairLabel);
    }

    /// <summary>A placement seen from the other speaker: the azimuth negates, the
    /// distance, height and width do not.</summary>
    public static (double Azimuth, double Distance, double Height, double Width) MirroredPlace(
        MixSpacePlacement p) => (-p.Azimuth, p.Distance, p.Height, p.Width);

    /// <summary>What the track's chain comes to at the mix's ear: its level, plus the
    /// direct gain unless the device sits on the channel.</summary>
    public double? MixSpaceLevelAtListener(ulong trackId)
    {
        var track = Project.FindTrack(trackId);
        if (track is null || MixSpaceDevice(trackId) is not { } d) return null;
        var p = MixSpacePlacementOf(trackId);
        // A missing on_channel parameter reads as 0, which means off, so the direct gain is added.
        var onChannel = (d.Param("on_channel") ?? 0) >= 0.5;
        return Math.Round(track.VolumeDb + (onChannel ? 0 : MixSpaceLayout.DirectGainDb(MixSpaceLayout.SlantDistance(p))), 1);
    }

    /// <summary>Move the keyframes at the given beats by a number of beats, one undo.</summary>
    public IReadOnlyList<MixSpaceKeyframe> ShiftMixSpaceKeyframes(ulong trackId, IReadOnlyCollection<double> beats, double by)
    {
        RequireMixSpaceTrack(trackId);
        if (!double.IsFinite(by) || by == 0)
            throw new ArgumentException("Nudge by a number of beats.");
        var all = MixSpaceKeyframesOf(trackId).ToList();
        // A key counts as picked when it lies within TransitionBeatTolerance of any given beat,
        // not only on an exact match.
        bool Picked(MixSpaceKeyframe k) => beats.Any(b => Math.Abs(b - k.Beat) < TransitionBeatTolerance);
        if (!all.Any(Picked))
            throw new ArgumentException("No keyframe at those beats.");
        var moved = all
            .Select(k => Picked(k) ? k with { Beat = Math.Max(0, k.Beat + by) } : k)
            .OrderBy(k => k.Beat)
            .ToList();
        using (BeginUndoGroup(ShiftKeysLabel))
            return AutomateMixSpacePlace(trackId, moved, true, null);
    }

    /// <summary>Paste copied keyframes so the first lands at the given beat, one undo.</summary>
    public IReadOnlyList<MixSpaceKeyframe> PasteMixSpaceKeyframes(ulong trackId, IReadOnlyList<MixSpaceKeyframe> keys, double at)
    {
        RequireMixSpaceTrack(trackId);
        if (keys.Count == 0)
            throw new ArgumentException("Nothing to paste.");
        if (!double.IsFinite(at) || at < 0)
            throw new ArgumentException("Paste at a beat ≥ 0.");
        // The earliest beat is used, not the first key in the list, so an unordered copy still
        // pastes at the right place.
        var first = keys.Min(k => k.Beat);
        using (BeginUndoGroup(PasteKeysLabel))
            return AutomateMixSpacePlace(trackId,
                keys.Select(k => k with { Beat = Math.Round(at + k.Beat - first, 6) }).ToList(), false, null);
    }

    /// <summary>A scene's placed tracks, in the pad's own space: the distance sets the
    /// radius, the azimuth the angle.</summary>
    public IReadOnlyList<DawSession.MixSpaceDot> MixSpaceSceneDots(string name)
    {
        var scene = Scene(name);
        var dots = new List<DawSession.MixSpaceDot>();
        dots.AddRange(scene.Places
            .Where(kv => Project.FindTrack(kv.Key) is not null)
            .Select(kv => {
                var t = Project.FindTrack(kv.Key)!;
                var d = MixSpaceTopShare(kv.Value.Distance);
                // An azimuth of JumpDegrees maps to a quarter turn. Using sin for x and cos for y
                // puts azimuth 0 straight ahead, at the top of the pad.
                double r = d, a = kv.Value.Azimuth / JumpDegrees * Math.PI / 2;
                return new DawSession.MixSpaceDot(t.Id, t.Name, t.Color, r * Math.Sin(a), r * Math.Cos(a));
            }));
        return dots;
    }
    #endregion
    #region Going out time checks
    /// <summary>
    /// The printable going-out-time answers, as plain questions. A dialog or a banner
    /// can offer a Fix button from these, since each names the finding it came from.
    /// </summary>
    public IReadOnlyList<DawSession.PreflightCheck> AutoMixPreflight()
    {
        var checks = new List<DawSession.PreflightCheck>();
        var analysis = AutoMix;
        // Every other check reads this analysis, so freshness is reported first.
        checks.Add(analysis is not null && !analysis.Stale
            ? new("fresh", "Analyzed as it is now", true, "The analysis is of the mix as it stands.")
            : new("fresh", "Analyzed as it is now", false,
                analysis is null ? "Analyze first: the other checks need it." : "The project changed since the analysis: analyze again."));
        var mix = analysis?.Listening.Mix;
        // With nothing analysed, the peak is NaN and the check fails with "Not heard yet."
        var peak = mix?.TruePeakDb ?? double.NaN;
        checks.Add(new("peak", "True peak under −1 dBTP",
            double.IsFinite(peak) && peak <= -1.0,
            !double.IsFinite(peak) ? "Not heard yet." : $"{peak:0.0} dBTP{(peak > -1.0 ? ": lossy encoding can clip it." : ".")}"));
        var mono = analysis?.Findings.FirstOrDefault(f => f.Id.StartsWith("monomix", StringComparison.Ordinal) || f.Id.StartsWith("mono:", StringComparison.Ordinal));
        // A Fix is offered only when the mono finding carries fixes.
        checks.Add(new("mono", "Holds up in mono", analysis is not null && mono is null,
            mono?.Title ?? (analysis is null ? "Not heard yet." : $"Correlation {analysis.Listening.MixCorrelation:0.00}."), mono?.Fixes.Count > 0 ? mono.Id : null));
        var sm = AutoMixPolishCards.MuteSolo(Project);
        checks.Add(new DawSession.PreflightCheck("mutesolo", "No forgotten mute or solo", sm is null,
            sm?.Title ?? "Every part plays.", sm is null ? null : FixFor("mutesolo", ref analysis)));
        var be = AutoMixFinishCards.Ending(Project);
        checks.Add(new DawSession.PreflightCheck("tail", "The export keeps the tails", be is null,
            be?.Title ?? $"An export runs {Project.ExportTail ?? 1.0:0.#} s past the last clip.",
            be is null ? null : FixFor("ending", ref analysis)));
        // Serious findings are read only from a fresh analysis. A stale one contributes an empty
        // list here.
        var serious = analysis is not null && !analysis.Stale
            ? analysis.Findings.Where(f => f.Severity >= SeriousSeverity).ToList()
            : new List<AutoMixFinding>();
        checks.Add(new("serious", "No serious suggestion open", analysis is not null && serious.Count == 0,
            serious.Count == 0 ? "Nothing serious on the list."
                : string.Join("; ", serious.Take(3).Select(f => f.Title)),
            serious.FirstOrDefault(f => f.Fixes.Count > 0)?.Id));
        var mb = AutoMixMasterCards.MasterOrder(Project.Master);
        checks.Add(new DawSession.PreflightCheck("limiter", "The limiter is last on the Master", mb is null,
            mb?.Title ?? "Nothing after it changes the level.", mb is null ? null : FixFor("masterorder", ref analysis)));
        return checks;
    }
    #endregion
    #endregion
}
