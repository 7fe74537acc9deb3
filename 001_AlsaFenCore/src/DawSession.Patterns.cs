using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
/// An open set and its audio engine. Every mutation is a new immutable Project applied as
/// one history entry; see the partial classes for tracks, mix, devices, clips, transport,
/// nav, macro, errors, project and persistence concerns.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    public string? LoudnessMeterReference() =>
            Project.Master.Devices.Concat(Project.Tracks.SelectMany(t => t.Devices))
                .Where(d => d.Type == "loudnessmeter")
                .Select(d => LoudnessMeterLayout.ReferencePath(d.State))
                .FirstOrDefault(p => p is { Length: > 0 } && File.Exists(p));

    public AlsaFen.Core.Editing.ParameterUsageStore ParameterUsage
    {
        get => _parameterUsage;
        // Null is rejected so callers never have to check the store before noting use.
        set => _parameterUsage = value ?? throw new ArgumentNullException(nameof(value));
    }

    public bool InUserTouch => _userTouchDepth > 0;

    public IDisposable UserTouch()
    {
        // Touch scopes nest; the depth drops back as each scope is disposed, and use counts while
        // any is open.
        _userTouchDepth++;
        return new UserTouchScope(this);
    }

    /// <summary>
    /// Records which of a device's own parameters the user settled on: a different value
    /// committed under a touch the host did not report (a drag lands one moved touch at commit;
    /// a modifier-reset or value-entry twice). Sweeps that stop short of the start filter out
    /// at the touch deadline, where the value has wandered back to it.
    /// </summary>
    private void NoteParameterUse(ulong trackId, ulong deviceId, string type,
            DeviceParamInfo info, double value)
    {
        // Unattributed: midi learn and its restores, bypass, reorder, preset loads, rack mutations.
        if (_userTouchDepth <= 0 || !_parameterUsage.Enabled || ChannelModel.IsChannelDevice(deviceId))
            return;
        // Enum parameters are flagged as not continuous, since a sweep in an enum is a choice
        // rather than a drift.
        _parameterUsage.Note(new ParameterUsageKey(type, PresetNameOf(trackId, deviceId, type), info.Id),
                value, Stopwatch.GetTimestamp(), stepped: info.Kind == DeviceParamKind.Enum);
    }

    /// <summary>
    /// The name the shelf authored under this device's current state, when edits steer onto the
    /// preset's page: the instrument's name is the preset name (a loaded preset keeps it), an
    /// effect device's likewise.
    /// </summary>
    public string? PresetNameOf(ulong trackId, ulong deviceId)
    {
        if (ChannelModel.IsChannelDevice(deviceId))
            return null;
        return PresetNameOf(trackId, deviceId, DeviceType(trackId, deviceId));
    }

    private string? PresetNameOf(ulong trackId, ulong deviceId, string type)
    {
        if (DeviceTypes.IsPlugin(type) || ChannelModel.IsChannelDevice(deviceId))
            return null; // plugin parameters aren't the native registry's, so no authored page claims them
        string? name = deviceId == 0
            ? RequireInstrument(trackId).Name : RequireDevice(trackId, deviceId).Name;
        // A device counts as wearing a preset only while its name matches one on the shelf; a
        // renamed device or a deleted preset yields null.
        return string.IsNullOrEmpty(name) || !PresetNames(type).Contains(name) ? null : name;
    }

    /// <summary>The loadable names of one shelf, cached per shelf until the files are touched.</summary>
    private HashSet<string> PresetNames(string type)
    {
        // Any change to the preset store's version drops every cached shelf, so names never
        // outlive the files they came from.
        if (_presetNamesVersion != DevicePresets.Version)
        {
            _presetNames.Clear();
            _presetNamesVersion = DevicePresets.Version;
        }
        if (!_presetNames.TryGetValue(type, out HashSet<string>? names))
            _presetNames[type] = names = [.. DevicePresets.All(type).Select(p => p.Name)];
        return names;
    }

    /// <summary>Forgets the cached shelf contents: all of them, or one type's after its folder changed.</summary>
    private void ForgetPresetNames(string? type = null)
    {
        if (type is null)
            _presetNames.Clear();
        else
            _presetNames.Remove(type);
    }

    /// <summary>Writes out the countings a quiet stretch of the UI thread has let flush.</summary>
    private void FlushParameterUsageIfDue() =>
            _parameterUsage.FlushIfDue(Stopwatch.GetTimestamp());

    /// <summary>
    /// Creates an empty pattern: as a track clip at the play head (selected) or inside session slot
    /// <paramref name="sceneId"/> (pads and steps come later). The MIDI track itself plays it: the
    /// pads of a Drum Rack track, the mapped instrument of any other one.
    /// </summary>
    public ulong CreatePattern(
            ulong trackId, double start = 0, double? length = null, ulong? sceneId = null,
            int steps = 16, double stepBeats = 0.25)
    {
        TrackModel track = RequireMidiTrack(trackId);
        PatternModel pattern = PatternModel.Drums(steps, stepBeats);
        // A Drum Rack track starts the pattern on its named pads; any other track keeps the
        // default drum rows.
        ImmutableList<PatternRow>? pads = PadRows(track);
        if (pads is { Count: > 0 })
            pattern = pattern with { Rows = pads };
        ulong clipId = Project.NextClipId;
        var clip = new MidiClipModel(
            clipId, "Pattern", sceneId is null ? start : 0, length ?? pattern.Cycle,
            ImmutableList<NoteModel>.Empty, 1) { Pattern = pattern };
        ValidateClipRange(clip.Start, clip.Length);
        pattern.Validate(clip);
        if (sceneId is { } scene)
        {
            RequireScene(scene);
            // A slot holds one clip; an occupied slot is an error rather than a replacement.
            if (track.SessionClips.ContainsKey(scene))
                throw new System.ArgumentException("The slot already has a clip.");
            // The session path takes the next clip id explicitly, since the clip never goes
            // through PlaceClip.
            SetSessionClip(trackId, scene, new SessionClipModel(clip), "Insert Pattern Clip",
                clipId + 1);
        }
        else
        {
            PlaceClip(trackId, clip, "Insert Pattern Clip");
            SelectClip(trackId, clipId);
        }
        return clipId;
    }

    /// <summary>
    /// Converts a MIDI clip into a pattern or back. The way in snaps the notes to the grid,
    /// which is a change the user asked for with this button, nothing follows from it.
    /// </summary>
    public void ConvertPattern(ulong trackId, ulong clipId, bool toPattern)
    {
        MidiClipModel clip = RequireMidiClip(trackId, clipId);
        // Converting a clip to the form it already has is a no-op, with no history entry.
        if ((clip.Pattern is not null) == toPattern)
            return;
        if (!toPattern)
        {
            UpdateClip(trackId, clipId, _ => PatternModel.Bake(clip), "Convert Pattern to MIDI");
            return;
        }
        // Steps are sixteenths: a 4-beat clip gives ceil(4 / 0.25) = 16 steps, a 3.1-beat clip
        // rounds up to 13 so its tail still has a cell.
        int steps = (int)System.Math.Ceiling(clip.Length / 0.25);
        // The beat limit and the step range meet at 32 / 0.25 = 128, so the step check only
        // catches lengths that round to zero steps.
        if (clip.Length > 32 || steps is < 1 or > 128)
            throw new System.ArgumentException(
                "Convert MIDI clips up to 32 beats long to a pattern.");
        ImmutableList<PatternRow> rows = clip.Notes
            .Select(n => n.Pitch).Distinct().Order()
            .Select(p => new PatternRow(p, NoteModel.Name(p))).ToImmutableList();
        // A clip with no notes still needs rows, since a pattern without a row has nowhere to
        // paint; it gets the default drum rows.
        if (rows.Count == 0)
            rows = PatternModel.Drums(16, 0.25).Rows;
        var pattern = new PatternModel(steps, 0.25, rows);
        // Notes starting at or after the clip end are dropped; the rest snap to the nearest step
        // and are clamped into 0..steps-1, so a note at 3.9 beats in a 16-step clip lands on step
        // 15, not 16.
        ImmutableList<NoteModel> notes = clip.Notes.Where(n => n.Start < clip.Length)
            .Select(n => n with
            {
                Start = System.Math.Clamp(System.Math.Round(n.Start / 0.25),
                        0, steps - 1) * 0.25,
                Duration = System.Math.Clamp(n.Duration, 1.0 / 128, 0.25),
            })
            // Two notes landing on one cell merged into fewer hits would not bake back to the
            // same MIDI it came from, so one hit per row per cell survives.
            .GroupBy(n => (n.Pitch, n.Start))
            .Select(g => g.OrderByDescending(n => n.Velocity).First()).ToImmutableList();
        MidiClipModel edited = clip with { Pattern = pattern, Notes = notes };
        pattern.Validate(edited);
        UpdateClip(trackId, clipId, _ => edited, "Convert MIDI to Pattern (Quantize)");
    }

    /// <summary>Changes the pattern's own grid. Notes keep their step index, so the groove survives.</summary>
    public void ConfigurePattern(ulong trackId, ulong clipId,
            int? steps = null, double? stepBeats = null, double? swing = null) =>
        EditPattern(trackId, clipId, c =>
        {
            PatternModel pattern = c.Pattern! with
            {
                Steps = steps ?? c.Pattern!.Steps,
                StepBeats = stepBeats ?? c.Pattern!.StepBeats,
                Swing = swing ?? c.Pattern!.Swing,
            };
            return steps is null && stepBeats is null ? c with { Pattern = pattern } : Reshape(c, c.Pattern!, pattern);
        }, "Configure Pattern");

    private static MidiClipModel Reshape(MidiClipModel c, PatternModel old, PatternModel pattern)
    {
        // Notes of a removed row, or at a step beyond the row's new step count, are dropped; the
        // survivors keep their step index and scale their width, so a step-3 note in a row going
        // from 0.25 to 0.5 beats moves from beat 0.75 to 1.5.
        ImmutableList<NoteModel> notes = c.Notes
            .Where(n => pattern.RowOf(n.Pitch) is { } row && old.Step(n) < pattern.StepsOf(row))
            .Select(n =>
            {
                PatternRow row = pattern.RowOf(n.Pitch)!;
                return n with
                {
                    Start = old.Step(n) * pattern.BeatsOf(row),
                    Duration = n.Duration * pattern.BeatsOf(row) / old.BeatsOf(n.Pitch),
                };
            }).ToImmutableList();
        // A clip still wearing the length of the pattern it was made from follows the new pattern.
        double cycle = old.Phase == 0 && System.Math.Abs(c.Length - old.LoopBeats) < 1e-8
            ? pattern.LoopBeats : c.Length;
        return c with { Pattern = pattern, Notes = notes, Length = cycle };
    }

    /// <summary>Changes how one row of the pattern reads: its own grid, direction, swing, mute or solo.</summary>
    public void SetPatternRowOptions(ulong trackId, ulong clipId, int pitch,
            int? steps = null, double? stepBeats = null, PatternDirection? direction = null,
            double? swing = null, bool? muted = null, bool? solo = null) =>
        EditPattern(trackId, clipId, c =>
        {
            PatternModel p = c.Pattern!;
            PatternRow? row = p.RowOf(pitch);
            if (row is null)
                return c;
            PatternModel pattern = p.WithRow(pitch, _ => row with
            {
                Steps = steps ?? row.Steps, StepBeats = stepBeats ?? row.StepBeats,
                Direction = direction ?? row.Direction, Swing = swing ?? row.Swing,
                Muted = muted ?? row.Muted, Solo = solo ?? row.Solo,
            });
            // Only a grid change moves notes; direction, swing, mute and solo leave positions as
            // they are and skip the reshape.
            return steps is null && stepBeats is null ? c with { Pattern = pattern } : Reshape(c, p, pattern);
        }, "Edit Pattern Row");

    /// <summary>
    /// Paints many cells of one per-step layer in one edit (a drawn chance ramp). Cells are the
    /// (pitch, step) pairs, dense in steps; other rows and steps are left alone.
    /// </summary>
    public void SetPatternStepLayer(ulong trackId, ulong clipId, PatternStepLayer layer,
            IReadOnlyList<(int pitch, int step, double value)> cells)
    {
        // MaxChords bounds the cell count so one gesture cannot grow unbounded; the message states
        // its value.
        if (cells.Count is < 1 or > MaxChords)
            throw new System.ArgumentException("Edit 1 to 4096 pattern cells.");
        EditPattern(trackId, clipId, c => c with
        {
            Notes = cells.Aggregate(c.Notes, (notes, cell) => notes.Select(n =>
                    n.Pitch == cell.pitch && c.Pattern!.Step(n) == cell.step
                        ? c.Pattern!.WithLayer(n, layer, cell.value) : n).ToImmutableList()),
        }, "Edit Pattern Steps");
    }

    /// <summary>The pads of a drum rack track as rows (36..51), or null for any other track.</summary>
    private static ImmutableList<PatternRow>? PadRows(TrackModel track)
    {
        InstrumentModel? rack = track.Instrument;
        return rack is not null && rack.Type == "drumrack"
            ? Enumerable.Range(36, 16)
                .Select(pitch => (pitch, name: rack.PadSoundName(pitch)))
                .Where(p => p.name is not null)
                .Select(p => new PatternRow(p.pitch,
                        p.name!.Length > 80
                            ? p.name[..80] : p.name)).ToImmutableList()
            : null;
    }

    /// <summary>Rows from the live pads, renaming pitch by pitch so pattern identity survives.</summary>
    public void SetPatternRowsFromPads(ulong trackId, ulong clipId)
    {
        ImmutableList<PatternRow>? pads = PadRows(RequireMidiTrack(trackId));
        if (pads is not { Count: > 0 })
            throw new System.ArgumentException(
                "The track has no Drum Rack with sounds on its pads.");
        EditPattern(trackId, clipId, c => c with
        {
            Pattern = c.Pattern! with
            {
                // Existing rows keep their options and only take the pad's new name; pitches
                // without a pad sound are dropped from the rows.
                Rows = pads.Select(p => c.Pattern!.RowOf(p.Pitch) is { } old
                        ? old with { Name = p.Name } : p).ToImmutableList(),
            },
        }, "Pattern Rows from Pads");
    }

    /// <summary>Toggles one step. Enabling gives the step the row's width; disabling removes it.</summary>
    public void SetPatternStep(ulong trackId, ulong clipId, int pitch, int step, bool enabled,
            int velocity = 100, double gate = LearnShare, double chance = 1) =>
        EditPattern(trackId, clipId, c => Step(c, pitch, step, enabled, velocity, gate, chance),
            "Edit Pattern Step");

    /// <summary>Many cells in one history entry: a pencil stroke or a drag across the grid.</summary>
    public void PaintPatternSteps(ulong trackId, ulong clipId,
            IReadOnlyList<(int pitch, int step)> cells, bool enabled)
    {
        if (cells.Count is < 1 or > MaxChords)
            throw new System.ArgumentException("Paint 1 to 4096 pattern cells.");
        // Duplicate cells are folded first so each cell is applied once. When enabling, a cell
        // already holding a note is left as it is, so a stroke keeps that step's velocity, gate
        // and layers instead of resetting them.
        EditPattern(trackId, clipId, c => cells.Distinct().Aggregate(c, (clip, cell) =>
            enabled && clip.Notes.Any(
                    n => n.Pitch == cell.pitch && clip.Pattern!.Step(n) == cell.step)
                ? clip : Step(clip, cell.pitch, cell.step, enabled, 100, LearnShare, 1)),
            "Paint Pattern Steps");
    }

    private static MidiClipModel Step(MidiClipModel c, int pitch, int step, bool enabled,
            int velocity, double gate, double chance)
    {
        PatternModel p = c.Pattern!;
        PatternRow? row = p.RowOf(pitch);
        if (row is null || step is < 0 || step >= p.StepsOf(row) || velocity is < 1 or > 127
                || !double.IsFinite(gate) || gate is < 0.1 or > 1 || !double.IsFinite(chance)
                || chance is < 0 or > 1)
            throw new System.ArgumentException("Invalid pattern cell, velocity, gate or chance.");
        // At most one note per row and step is assumed here; only the first match is replaced.
        NoteModel? at = c.Notes.FirstOrDefault(n => n.Pitch == pitch && p.Step(n) == step);
        ImmutableList<NoteModel> notes = at is null ? c.Notes : c.Notes.Remove(at);
        double width = p.BeatsOf(pitch);
        if (enabled)
            notes = notes.Add(new NoteModel(at?.Id ?? c.NextNoteId,
                    pitch, step * width, width * gate, velocity)
            { Chance = chance, VelocityRange = at?.VelocityRange ?? 0,
                    StepOffset = at?.StepOffset ?? 0, StepRepeat = at?.StepRepeat ?? 1,
                    StepPitch = at?.StepPitch ?? 0 });
        // The id counter only advances when a new note was added, so ids stay unique without gaps
        // from replacements or removals.
        return c with { Notes = notes, NextNoteId = at is null && enabled ? c.NextNoteId + 1 : c.NextNoteId };
    }

    /// <summary>Names and moves a row in one edit, so a pad change keeps one slot and one history entry.</summary>
    public void SetPatternRow(ulong trackId, ulong clipId, int pitch, int newPitch, string name) =>
        EditPattern(trackId, clipId, c => c with
        {
            Pattern = c.Pattern!.WithRow(pitch,
                    row => row with { Pitch = newPitch, Name = name }),
            Notes = c.Notes.Select(n => n.Pitch == pitch ? n with { Pitch = newPitch } : n)
                    .ToImmutableList(),
        }, "Edit Pattern Row");

    /// <summary>A fresh row above the rest (rows are ordered lowest first), one empty pad further.</summary>
    public void AddPatternRow(ulong trackId, ulong clipId) =>
        EditPattern(trackId, clipId, c =>
        {
            // With no rows the new row starts at pitch 36, the first pad; otherwise it sits one
            // above the highest.
            int pitch = (c.Pattern!.Rows.Max(r => (int?)r.Pitch) ?? 35) + 1;
            return c with
            {
                Pattern = c.Pattern! with
                {
                    Rows = c.Pattern!.Rows.Add(new PatternRow(pitch, NoteModel.Name(pitch))),
                },
            };
        }, "Add Pattern Row");

    /// <summary>
    /// Removes a row and its notes. The last row is not removable, a row without a slot is not a
    /// pattern, and the editor never asks for one.
    /// </summary>
    public void RemovePatternRow(ulong trackId, ulong clipId, int pitch) =>
        EditPattern(trackId, clipId, c => c with
        {
            Pattern = c.Pattern! with { Rows = c.Pattern!.Rows.RemoveAll(r => r.Pitch == pitch) },
            Notes = c.Notes.Where(n => n.Pitch != pitch).ToImmutableList(),
        }, "Remove Pattern Row");

    /// <summary>Empties the grid, keeps the pads.</summary>
    public void ClearPattern(ulong trackId, ulong clipId) =>
        EditPattern(trackId, clipId, c => c with { Notes = ImmutableList<NoteModel>.Empty },
            "Clear Pattern");

    /// <summary>
    /// What every pattern edit shares: the clip is a pattern, the edit keeps the invariants the
    /// way the importer would have read them, and a changed length moves at the play head like
    /// every other clip edit.
    /// </summary>
    private void EditPattern(ulong trackId, ulong clipId, System.Func<MidiClipModel, MidiClipModel> edit,
            string label)
    {
        MidiClipModel clip = RequireMidiClip(trackId, clipId);
        if (clip.Pattern is null)
            throw new System.ArgumentException("Select a pattern clip.");
        MidiClipModel changed = edit(clip);
        // Validation runs before the no-change check, so an invalid edit throws even when it would
        // have left the clip unchanged.
        changed.Pattern!.Validate(changed);
        // An edit that changes nothing, such as options naming a missing row, adds no history
        // entry.
        if (changed == clip)
            return;
        // A length change goes through PlaceClip, which handles a changed extent on the timeline;
        // an equal length is an in-place update.
        if (changed.Length != clip.Length)
            PlaceClip(trackId, changed, label);
        else
            UpdateClip(trackId, clipId, _ => changed, label);
    }

    /// <summary>
    /// Capture button: reads how the sidechain reference actually lands relative to the
    /// processed signal (Phase Align's own correlation sweep), fills DELAY/PHASE and
    /// switches Align off, as one history entry. Requires the reference routed to the
    /// sidechain and the DAW playing: the answer comes from the running plugin.
    /// Returns the recorded values with the measured dry and correlation.
    /// </summary>
    public (double Delay, double Phase, double Dry, double Correlation) AutoAlignPhase(
            ulong trackId, ulong deviceId)
    {
        AlsaFen.Core.Model.DeviceModel device = RequireDevice(trackId, deviceId);
        if (device.Type != "phasealign")
            throw new System.ArgumentException("The device is not a Phase Align.");
        int slot = DeviceSlot(trackId, deviceId)
            ?? throw new System.InvalidOperationException("The Phase Align is not loaded.");
        double Read(int i) => Engine.GetDeviceParam(trackId, slot, i);
        // The negated comparison also rejects NaN, so a meter that has not reported counts as
        // nothing aligned.
        if (!(Read(2) >= 1))
            throw new System.InvalidOperationException(
                "Nothing aligned yet: route the reference to the sidechain, switch Align on" +
                " and play both for two seconds.");
        // Values are rounded to 0.01 for delay and 0.1 for phase before they are written, so the
        // parameters show the stored numbers exactly.
        double delay = System.Math.Round(Read(3), 2);
        double phase = System.Math.Round(Read(4), 1);
        // All three parameters go into one dictionary and one UpdateDevices call, so the capture
        // is a single history entry.
        var next = device.Params.ToBuilder();
        foreach ((string key, double value) in (ReadOnlySpan<(string, double)>)[
                ("delay", delay), ("phase", phase), ("align", 0)])
        {
            // Each written parameter is also pushed as an automated touch, so any automation on it
            // picks up the captured value.
            TouchAutomated(trackId, AutomationTarget.Device(deviceId, key), value);
            next[key] = value;
        }
        ImmutableDictionary<string, double> aligned = next.ToImmutable();
        UpdateDevices(trackId,
                list => MapList(list, d => d.Id == deviceId ? d with { Params = aligned } : d),
                "Phase Align Auto");
        // Dry and correlation are read after the write, so they reflect the meter at return time,
        // not at capture.
        return (delay, phase, Read(5), Read(6));
    }

    /// <summary>Which device presets are available for a type.</summary>
    public DevicePresetStore DevicePresets
    {
        get => _devicePresets;
        // A new store has its own files, so every cached shelf is forgotten.
        set { _devicePresets = value ?? throw new ArgumentNullException(nameof(value)); ForgetPresetNames(); }
    }

    /// <summary>The factory presets of a device type, in stock order.</summary>
    public IReadOnlyList<DevicePreset> PresetsFor(string type) =>
            DeviceTypes.IsPlugin(type)
                ? Array.Empty<DevicePreset>()
                : DevicePresets.All(type);

    /// <summary>The type of a device, for naming presets from the UI.</summary>
    public string DeviceTypeOf(ulong trackId, ulong deviceId) => DeviceType(trackId, deviceId);
}
