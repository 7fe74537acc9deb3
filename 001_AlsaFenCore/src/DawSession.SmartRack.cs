using System.Collections.Immutable;
using AlsaFen.Core.Controllers;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Stems;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>The knobs to build: the most used parameters of the devices in scope, spread fairly over them.</summary>
    private IReadOnlyList<SmartMacroPick> PlanSmartMacros(ulong trackId, ulong? deviceId, SmartMacroScope scope, int count, bool includeStepped)
    {
        if (scope.FreeKnobs.Count == 0) throw new ArgumentException("All macro knobs of this rack are automated: clear a knob's envelope to rebuild Smart Macros.");
        // Never more knobs than there are free ones, and always at least one.
        count = Math.Min(Math.Clamp(count, 1, 8), scope.FreeKnobs.Count);
        var devices = scope.Devices;
        var automated = scope.Automated;
        var replaced = scope.Replaced.Select(m => m.Id).ToHashSet();
        // Targets another modulation already drives, other than the ones being replaced.
        var drawn = Project.Modulations.Where(m => m.TargetTrackId == trackId && !replaced.Contains(m.Id)).Select(m => (m.TargetDeviceId, m.Param)).ToHashSet();
        // Which parameters are reachable from a physical control, so the performer learned them on purpose.
        var mapped = Project.MidiMappings.Where(m => m.TrackId == trackId && m.Target.Kind == MidiMapKind.Param && m.Target.Param?.Kind == AutomationKind.DeviceParam)
            .Select(m => (m.Target.Param!.Id, m.Target.Param.Param)).ToHashSet();

        var all = new List<SmartMacroCandidate>();
        foreach (var did in devices)
        {
            IReadOnlyList<DeviceParamInfo> infos;
            string kind;
            // A device that can't be read is left out rather than failing the whole build.
            try { kind = DeviceType(trackId, did); infos = DeviceParameters(trackId, did); }
            catch (ArgumentException) { continue; }
            var entries = ParameterUsage.ForDevice(kind, PresetNameOf(trackId, did, kind));
            foreach (var info in infos)
            {
                // Parameters with an empty or inverted range would divide by zero below.
                if (info.Max <= info.Min || DevicePresetRules.Keeps(info.Id, info.Unit)) continue;
                var stepped = info.Kind != DeviceParamKind.Float;
                if (stepped && !includeStepped) continue;
                if (automated.Contains(AutomationTarget.Device(did, info.Id))) continue;
                if (drawn.Contains((did, info.Id))) continue;
                entries.TryGetValue(info.Id, out var entry);
                var touches = entry?.Touches ?? 0;
                // For a stepped parameter the span is distinct steps used over the whole step
                // count, e.g. 3 steps used of a 0..4 parameter gives 0.5; for a continuous one it
                // is the used band in position space.
                var span = entry == null ? 0.0 : stepped
                    ? (double)Math.Max(0, entry.Steps.Count - 1) / (info.Max - info.Min)
                    : ParamScale.ToPosition(info, entry.Max) - ParamScale.ToPosition(info, entry.Min);
                // Score is touches times the share of the range used, floored at 0.1 so a
                // parameter touched often over a narrow band still ranks; a parameter mapped to a
                // physical control gains 0.5 even if never touched.
                var score = touches * Math.Max(span, 0.1) + (mapped.Contains((did, info.Id)) ? 0.5 : 0.0);
                var (min, max) = SmartMacroRange(info, entry);
                all.Add(new SmartMacroCandidate(all.Count, did, info, touches, score, min, max));
            }
        }
        if (all.Count == 0) throw new ArgumentException(deviceId == null ? "No parameters to map on this track." : "No parameters to map on this device.");
        // Ties go to continuous parameters before stepped ones, then to the order the parameter
        // was found in.
        var ranked = all.OrderByDescending(c => c.Score).ThenBy(c => c.Stepped).ThenBy(c => c.Order).ToList();
        var devicesInPool = all.Select(c => c.DeviceId).Distinct().Count();
        // With knobs from two or more devices, the first pass caps each device at about half the
        // knobs (8 gives 4, 5 gives 3) so one device can't fill the rack; the second pass fills
        // what is left by score alone.
        var perDevice = devicesInPool > 1 ? (count + 1) / 2 : count;
        var chosen = new List<SmartMacroCandidate>();
        var perDeviceUsed = new Dictionary<ulong, int>();
        var switches = 0;
        // A knob per device first, then the rest, best score at each step; at most two stepped
        // parameters overall so a drum kit or an arp can't swallow the rack.
        foreach (var fair in new[] { true, false })
        {
            foreach (var c in ranked)
            {
                if (chosen.Count >= count) break;
                // A candidate left out by the fair pass is reconsidered in the second pass; the
                // contains check keeps a first-pass pick from being added twice.
                if (chosen.Contains(c) || (c.Stepped && switches >= 2) || (fair && perDeviceUsed.GetValueOrDefault(c.DeviceId) >= perDevice)) continue;
                chosen.Add(c);
                perDeviceUsed[c.DeviceId] = perDeviceUsed.GetValueOrDefault(c.DeviceId) + 1;
                if (c.Stepped) switches++;
            }
        }
        // Continuous parameters first, the stepped switches after them.
        chosen = chosen.Where(c => !c.Stepped).Concat(chosen.Where(c => c.Stepped)).ToList();
        var names = SmartMacroNames(trackId, chosen);
        return chosen.Select((c, i) =>
        {
            // The knob's band always takes in where the device currently sits.
            var current = Math.Clamp(SmartMacroCurrent(scope, trackId, c.DeviceId, c.Info.Id), c.Info.Min, c.Info.Max);
            // A stepped parameter's band is widened only to a whole step.
            if (c.Stepped) current = Math.Round(current);
            // The knob's index follows the reordered list, so continuous parameters take the lower
            // free knobs.
            return new SmartMacroPick(c.DeviceId, c.Info, names[i], Math.Min(c.Min, current), Math.Max(c.Max, current), c.Touches, c.Score)
            {
                Macro = scope.FreeKnobs[i]
            };
        }).ToList();
    }

    /// <summary>The display range of a knob: what the musician actually uses, padded so the head
    /// and heel can be reached; a parameter never moved keeps its full range.</summary>
    private static (double Min, double Max) SmartMacroRange(DeviceParamInfo info, ParameterUsageEntry? entry)
    {
        if (entry == null || entry.Touches == 0 || !double.IsFinite(entry.Min) || !double.IsFinite(entry.Max)) return (info.Min, info.Max);
        var low = ParamScale.ToPosition(info, entry.Min);
        var high = ParamScale.ToPosition(info, entry.Max);
        var span = high - low;
        // A band narrower than 5% of the travel is too small to be a useful knob, so the full
        // range is used.
        if (span < 0.05) return (info.Min, info.Max);
        // Ten percent of the used span on each side, e.g. 0.4..0.6 becomes 0.38..0.62, clamped to
        // the ends of the travel.
        low = Math.Clamp(low - span * 0.1, 0, 1);
        high = Math.Clamp(high + span * 0.1, 0, 1);
        // Padded in position space, then back into plain units.
        var min = Math.Clamp(ParamScale.FromPosition(info, low), info.Min, info.Max);
        var max = Math.Clamp(ParamScale.FromPosition(info, high), info.Min, info.Max);
        // Converting back can collapse the band to one value; the full range is the fallback.
        return max > min ? (min, max) : (info.Min, info.Max);
    }

    /// <summary>Knob names: the parameter's own, with its device's name where two would read the
    /// same, and numbered where they still do.</summary>
    private List<string> SmartMacroNames(ulong trackId, List<SmartMacroCandidate> picks)
    {
        var names = picks.Select(c => Clip(c.Info.Name, "")).ToList();
        var repeated = names.GroupBy(n => n, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.Ordinal);
        for (var i = 0; i < names.Count; i++)
            if (repeated.Contains(names[i])) names[i] = Clip($"{picks[i].Info.Name} · {SmartMacroDeviceLabel(trackId, picks[i].DeviceId)}", "");
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < names.Count; i++)
        {
            // The second of a repeated name gets " 2", the third " 3"; the first keeps its name.
            if (seen.TryGetValue(names[i], out var n)) { seen[names[i]] = n + 1; names[i] = Clip(names[i], $" {n + 1}"); }
            else seen[names[i]] = 1;
        }
        return names;
    }

    private string SmartMacroDeviceLabel(ulong trackId, ulong deviceId)
    {
        // Device id zero stands for the track's instrument, not a rack device.
        if (deviceId == 0)
        {
            var instrument = RequireInstrument(trackId);
            return string.IsNullOrEmpty(instrument.Name) ? DeviceTypes.DefaultName(instrument.Type) : instrument.Name!;
        }
        return RequireDevice(trackId, deviceId).Name;
    }

    /// <summary>Map the rack's free macro knobs to the most used parameters of the track or device,
    /// as one edit. Throws rather than doing part of the job.</summary>
    public SmartMacroBuild BuildSmartMacros(ulong trackId, ulong? deviceId, int count = 8, bool includeStepped = true)
    {
        // Checked before anything is planned, so a rejected build changes nothing.
        if (GetTransportState().Recording) throw new InvalidOperationException("Stop recording before building Smart Macros: setting the knobs would record automation.");
        if (trackId != 0 && Project.FindTrack(trackId) is { Frozen: not null }) throw new ArgumentException("Unfreeze the track before building Smart Macros.");
        var scope = SmartMacroScopeOf(trackId, deviceId);
        // Planning runs outside the edit, so its errors throw before any undo step is opened.
        var picks = PlanSmartMacros(trackId, deviceId, scope, count, includeStepped);
        return Atomically("Build Smart Macros", () =>
        {
            // The rack being rebuilt, else a fresh one.
            var rack = scope.RackId ?? CreateRack(trackId, scope.Group, "Smart Macros");
            // The automated targets of each track, read once.
            var automated = new Dictionary<ulong, HashSet<AutomationTarget>> { [trackId] = scope.Automated };
            // A parameter a replaced modulation was driving keeps the value it was sounding at,
            // unless it is automated.
            foreach (var old in scope.Replaced)
                if (scope.Sounding.TryGetValue((old.TargetTrackId, old.TargetDeviceId, old.Param), out var value))
                {
                    // Other tracks' automated targets are read at most once each.
                    if (!automated.TryGetValue(old.TargetTrackId, out var targets))
                        automated[old.TargetTrackId] = targets = SmartMacroAutomated(old.TargetTrackId);
                    // An automated parameter is left to its envelope; an unchanged value is not
                    // rewritten, which avoids a needless edit.
                    if (!targets.Contains(AutomationTarget.Device(old.TargetDeviceId, old.Param))
                        && GetDeviceParam(old.TargetTrackId, old.TargetDeviceId, old.Param) != value)
                        SetDeviceParam(old.TargetTrackId, old.TargetDeviceId, old.Param, value);
                }
            // Then the replaced modulations go.
            foreach (var old in scope.Replaced)
                if (Project.Modulations.Any(m => m.Id == old.Id)) RemoveModulation(old.Id);
            // Free knobs get their default names back, the rest keep what they were called.
            var kept = MacroNamesOf(trackId, rack);
            var names = Enumerable.Range(0, 8).Select(i => scope.FreeKnobs.Contains(i) || kept == null ? DeviceRackModel.DefaultMacroName(i) : kept[i]).ToList();
            // Each knob starts where its parameter sits now, so mapping it moves nothing.
            foreach (var p in picks)
            {
                var current = SmartMacroCurrent(scope, trackId, p.DeviceId, p.Info.Id);
                var a = ParamScale.ToPosition(p.Info, p.Min);
                var b = ParamScale.ToPosition(p.Info, p.Max);
                // The knob's start is the current value's place within the knob's band, e.g. band
                // positions 0.2..0.6 with the parameter at 0.5 gives 0.75; a zero-width band
                // starts at 0.
                var start = b > a ? Math.Clamp((ParamScale.ToPosition(p.Info, current) - a) / (b - a), 0, 1) : 0.0;
                // Knobs are named macro1..macro8 while the knob index is zero-based.
                SetDeviceParam(trackId, rack, $"macro{p.Macro + 1}", start);
                AddMacroMapping(trackId, rack, p.Macro, trackId, p.DeviceId, p.Info.Id, p.Min, p.Max);
                names[p.Macro] = p.Name;
            }
            RenameMacros(trackId, rack, names);
            return new SmartMacroBuild(rack, picks);
        });
    }

    /// <summary>Show a Macro Rack on the connected controllers the target names: "auto",
    /// "keystep", "apc40" or "none". Reports which of them took it.</summary>
    public (bool K, bool A) AssignRackToControllers(ulong trackId, ulong rackId, string target = "auto")
    {
        if (!IsMacroRack(trackId, rackId)) throw new ArgumentException("Select a Macro Rack.");
        var (keyStep, apc40) = ControllerAssignTarget(target);
        var k = false;
        // The KeyStep only takes the rack when its knobs are in use for devices.
        if (keyStep && _keyStep is { Connected: true } kbd && KeyStepKnobs) { SetKeyStepKnobDevice((trackId, rackId)); k = true; }
        var a = false;
        if (apc40 && _controllers != null)
        {
            foreach (var s in _controllers.Surfaces.OfType<Apc40Surface>().Where(s => s.Connected))
            {
                s.FocusDevice(trackId, rackId, true);
                a = true;
            }
            // Controllers are refreshed only when one of them took the rack.
            if (a) _controllers.Refresh();
        }
        return (k, a);
    }

    /// <summary>Which controllers an assignment target names; an unknown name throws.</summary>
    public static (bool KeyStep, bool Apc40) ControllerAssignTarget(string target) => target.Trim().ToLowerInvariant() switch
    {
        "auto" => (true, true),
        "keystep" => (true, false),
        "apc40" => (false, true),
        "none" => (false, false),
        _ => throw new ArgumentException("assign must be none, keystep, apc40 or auto.")
    };

    /// <summary>The beat grid of the source a clip plays, without changing anything.</summary>
    public SmartTempoResult? DetectTempo(ulong trackId, ulong clipId)
    {
        var clip = RequireAudioClip(trackId, clipId);
        var (from, to) = SourceRange(clip);
        var analysis = Samples.BeatAnalysis(clip.FilePath, from, to - from);
        if (analysis == null) return null;
        var segments = analysis.Segments.Count > 1
            ? (IReadOnlyList<TempoSegment>)analysis.Segments
            // A steady grid answers as one segment.
            : new[] { new TempoSegment(analysis.Grid.FirstBeatSeconds, analysis.Grid.Bpm) };
        var beats = new List<double>();
        for (var i = 0; i < segments.Count; i++)
        {
            // The last segment runs to the end of the scanned span.
            var end = i + 1 < segments.Count ? segments[i + 1].StartSeconds : to - from;
            var spb = 60 / segments[i].Bpm;
            // A beat within a quarter beat of a segment's end is dropped, so a segment change
            // doesn't leave two beats almost on top of each other.
            for (var t = segments[i].StartSeconds; t < end - spb * 0.25; t += spb) beats.Add(from + t);
        }
        if (beats.Count < 2) return null;
        // Raw grid confidence of 4 or below reads as 0 and 12 or above as 1, e.g. 8 gives 0.5.
        var confidence = Math.Clamp((analysis.Grid.Confidence - 4) / 8, 0, 1);
        return new SmartTempoResult(analysis.Grid.Bpm, Math.Round(confidence, 3), from + segments[0].StartSeconds,
            segments.Select(s => s with { StartSeconds = from + s.StartSeconds }).ToList(), beats);
    }

    /// <summary>Turn a recording's real measure into the project's, as one named edit.</summary>
    public SmartTempoResult ApplySmartTempo(ulong trackId, ulong clipId, SmartTempoMode mode)
    {
        if (RequireAudioClip(trackId, clipId).Reverse) throw new ArgumentException("Turn Reverse off to use Smart Tempo.");
        // A clip found on the track's arrangement is required; other clips are refused.
        if (Project.FindTrack(trackId)?.FindClip(clipId) == null) throw new ArgumentException("Smart Tempo works on Arrangement audio clips.");
        var result = DetectTempo(trackId, clipId) ?? throw new ArgumentException("No steady beat was found in this clip.");
        // Both adapt modes land in one undo step named after the mode.
        using var group = BeginUndoGroup(mode == SmartTempoMode.AdaptProject ? "Adapt Project Tempo" : "Adapt Audio to Project");
        if (mode == SmartTempoMode.AdaptProject) AdaptProject(trackId, clipId, result);
        else AdaptAudio(trackId, clipId, result);
        return result;
    }

    /// <summary>The project's tempo follows the recording: one tempo for a steady take, a tempo
    /// map for a varying one with the clip warped onto it, its downbeat on a bar.</summary>
    private void AdaptProject(ulong trackId, ulong clipId, SmartTempoResult result)
    {
        var time = Project.TimeSignature;
        var beatsPerBar = (double)time.BeatsPerBar;
        if (!result.Varies)
        {
            // A steady take replaces any tempo map with one tempo.
            if (Project.TempoMap.Enabled) ClearTempoMap();
            SetTempo(result.Bpm, false);
            var clip = RequireAudioClip(trackId, clipId);
            var lead = ClipBeatAt(clip, result.FirstBeatSeconds, Project.Tempo);
            var target = BarTarget(clip.Start + lead, lead, beatsPerBar);
            // A move under a nanobeat is skipped so an already aligned clip isn't edited.
            if (Math.Abs(target - lead - clip.Start) > 1e-9) MoveClip(trackId, clipId, target - lead);
            return;
        }
        var current = RequireAudioClip(trackId, clipId);
        var (from, to) = SourceRange(current);
        // The lead-in before the first beat, in beats at the first segment's tempo, e.g. 1 s at
        // 120 BPM gives 2 beats.
        var destination = (result.Beats[0] - from) * result.Segments[0].Bpm / 60;
        var target0 = BarTarget(current.Start + destination, destination, beatsPerBar);
        // One warp marker per detected beat, a beat apart.
        var markers = ImmutableList.CreateBuilder<WarpMarker>();
        // A lead-in shorter than 1/64 beat needs no marker of its own.
        if (destination > 1.0 / 64) markers.Add(new WarpMarker(0, from));
        for (var i = 0; i < result.Beats.Count; i++) markers.Add(new WarpMarker(destination + i, result.Beats[i]));
        // Length is lead-in plus one beat per gap between detected beats plus the tail measured at
        // the last segment's tempo.
        double length = destination + result.Beats.Count - 1 + (to - result.Beats[^1]) * result.Segments[^1].Bpm / 60;
        if (to - result.Beats[^1] > HoldGap) markers.Add(new WarpMarker(length, to));

        var points = new List<TempoMapPoint> { new(0, 0, result.Segments[0].Bpm) };
        for (var i = 1; i < result.Segments.Count; i++)
        {
            // The beat a segment begins on is the first one at or past its own start.
            var beatIndex = result.Beats.Select((b, n) => (b, n)).First(p => p.b >= result.Segments[i].StartSeconds - 1e-9).Item2;
            points.Add(new TempoMapPoint(0, target0 + beatIndex, result.Segments[i].Bpm));
        }
        SetTempoPoints(points);
        UpdateAudioClip(trackId, clipId, c => c with { Start = target0 - destination, Length = length, Warp = true, Reverse = false, WarpMarkers = markers.ToImmutable() }, "Adapt Project Tempo");
    }

    /// <summary>The recording follows the project's tempo: warped beat by beat onto the grid,
    /// its downbeat on the nearest beat, the project's tempo untouched.</summary>
    private void AdaptAudio(ulong trackId, ulong clipId, SmartTempoResult result)
    {
        var clip = RequireAudioClip(trackId, clipId);
        var (from, to) = SourceRange(clip);
        // The downbeat lands on the beat it's nearest to.
        var downbeatAt = ClipBeatAt(clip, result.Beats[0], Project.Tempo);
        // Rounds in project beats, so the downbeat goes to the nearest whole beat of the timeline.
        var destination = Math.Round(clip.Start + downbeatAt) - clip.Start;
        var source = (result.Beats[0] - from) * result.Segments[0].Bpm / 60;
        // Whole beats later until the lead-in fits before the downbeat.
        while (destination - source < -1e-9) destination += 1;
        var markers = ImmutableList.CreateBuilder<WarpMarker>();
        // A short lead-in is folded into the first beat marker instead of getting its own.
        if (result.Beats[0] - from > HoldGap) markers.Add(new WarpMarker(destination - source, from));
        for (var i = 0; i < result.Beats.Count; i++) markers.Add(new WarpMarker(destination + i, result.Beats[i]));
        double length = destination + result.Beats.Count - 1 + (to - result.Beats[^1]) * result.Segments[^1].Bpm / 60;
        if (to - result.Beats[^1] > HoldGap) markers.Add(new WarpMarker(length, to));
        // The clip's grid starts at zero: the clip moves by its first marker.
        double shift = markers[0].Beat;
        // Every marker moves by the same amount, so spacing and warp are kept while the first sits
        // at beat zero.
        var shifted = markers.Select(p => p with { Beat = p.Beat - shift }).ToImmutableList();
        UpdateAudioClip(trackId, clipId, c => c with { Start = c.Start + shift, Length = length - shift, Warp = true, Reverse = false, WarpMarkers = shifted }, "Adapt Audio to Project");
    }

    /// <summary>The bar nearest to <paramref name="at"/>, moved on by whole bars until it leaves
    /// room for <paramref name="lead"/> before it.</summary>
    private static double BarTarget(double at, double lead, double bar)
    {
        var ideal = Math.Round(at / bar) * bar;
        while (ideal - lead < -1e-9) ideal += bar;
        return ideal;
    }

    /// <summary>The source file span one playing of this clip actually scans.</summary>
    private (double From, double To) SourceRange(AudioClipModel clip)
    {
        var from = clip.SourceSeconds(0, Project.Tempo);
        var to = clip.SourceSeconds(clip.Length, Project.Tempo);
        // Half a second or less of source is too short for beat detection.
        if (to <= from + 0.5) throw new ArgumentException("The clip is too short for Smart Tempo.");
        return (from, to);
    }

    public static string StemsFolder => Path.Combine(AppPaths.DataDirectory, "Stems");

    public IStemRunner? StemSeparation { get; set; }
}
