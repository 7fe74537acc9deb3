/*
 * Turns selected MIDI clip ranges into Magic Wand continuations and writes them back, and also
 * handles rack macro mappings, macro names and Loudness Meter controls. MagicWandRequest gathers
 * one clip's context: notes, overlapping chords, meter, drum pad names and markers.
 * PreviewMagicWandGroup builds one request per clip, adds notes from the other MIDI tracks, and
 * runs the group generator without touching the project. MagicWandGroup calls that preview first
 * and only then resizes clips, continues automation and replaces notes inside one undo group.
 * Macro edits are checked by MacroRange or CleanMacroName and then go through Update or
 * UpdateRacks with an undo label.
 */
using AlsaFen.Core.Generators;
using AlsaFen.Core.Generators.WandAi;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using System.Collections.Immutable;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>
    /// Builds the generator input for one clip range, in clip-relative beats. The start must be
    /// finite and at least zero, and the span must lie between 1/128 and 4096 beats. For example,
    /// start 8 and end 8.005 give a span of 0.005, which is below 0.0078125, so the call throws.
    /// </summary>
    public WandRequest MagicWandRequest(ulong trackId, ulong clipId,
        double start, double end, int seed = 1, double strength = .5)
    {
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0
            || end - start < 1.0 / 128 || end - start > 4096)
            throw new ArgumentException(
                 "The Magic Wand range must be a positive span of at most 4096 beats.");
        if (!double.IsFinite(strength) || strength is < 0 or > 1)
            throw new ArgumentException("Strength must be 0..1.");

        var clip = RequireMidiClip(trackId, clipId);
        // A pattern clip supplies its rendered notes instead of its stored Notes list.
        ImmutableList<NoteModel> notes = clip.Pattern is { } pattern
            ? [.. pattern.Render(clip)]
            : clip.Notes;
        var track = Project.FindTrack(trackId);
        // When the track cannot find the clip, the request gets no chords, no markers and an
        // offset of zero. Its positions then stay clip-relative.
        bool placed = track!.FindClip(clipId) != null;
        // Keeps chords that overlap the span from the clip start to clip start plus end, and
        // shifts them to clip-relative times. For a clip at beat 16, a chord from 20 to 24 becomes
        // (4, 8, chord).
        var harmony = placed ? Project.Chords
            .Where(c => c.End > clip.Start && c.Start < clip.Start + end)
            .Select(c => (c.Start - clip.Start, c.End - clip.Start, c)).ToList()
            : [];
        // BeatsPerBar counts quarter-note beats: 6/8 gives 6 * 4 / 8 = 3, and 4/4 gives 4.
        var timeSignature = Project.TimeSignature;
        return new WandRequest
        {
            Notes = notes, From = start, To = end,
            Root = Project.RootNote, Scale = Project.Scale,
            KeyIsSet = Project.ScaleMode || Project.Chords.Count > 0,
            Chords = harmony,
            BeatsPerBar = timeSignature.Numerator * 4.0 / timeSignature.Denominator,
            Drums = track.Instrument?.Type == "drumrack",
            Seed = seed, Strength = strength,
            Offset = placed ? clip.Start : 0,
            TrackName = track.Name,
            PadNames = PadNames(track),
            Tempo = Project.Tempo,
            Markers = placed ? Project.Markers : []
        };
    }

    /// <summary>
    /// Pad keys are shifted by 36, so pad 0 is named on MIDI note 36. Each name is the sample's
    /// file name without its extension. The result is null unless the track has a drum rack with at
    /// least one pad sample.
    /// </summary>
    private static IReadOnlyDictionary<int, string>? PadNames(TrackModel track)
    => track.Instrument is { Type: "drumrack", PadSamples.Count: > 0 } instrument
        ? instrument.PadSamples.ToDictionary(kv => 36 + kv.Key,
            kv => Path.GetFileNameWithoutExtension(kv.Value))
        : null;

    /// <summary>
    /// Runs a group of one clip and unpacks its first analysis and note list.
    /// </summary>
    public (MotifAnalysis Analysis, IReadOnlyList<GeneratedNote> Notes) PreviewMagicWand(
        ulong trackId, ulong clipId, double start, double end, int seed = 1, double strength = .5,
        WandAiMode? mode = null)
    {
        var result = PreviewMagicWandGroup([(trackId, clipId, start, end)], seed, strength, mode);
        return (result.Analyses[0], result.Notes[0]);
    }

    /// One musical idea across the selected tracks.
    public WandGroupResult PreviewMagicWandGroup(
        IReadOnlyList<(ulong TrackId, ulong ClipId, double Start, double End)> clips,
        int seed = 1, double strength = .5, WandAiMode? mode = null,
        bool waitForAi = true)
    {
        // Duplicate track ids are rejected, so each result index matches exactly one track.
        if (clips.Count == 0) throw new ArgumentException("Choose at least one MIDI clip.");
        if (clips.Select(c => c.TrackId).Distinct().Count() != clips.Count)
            throw new ArgumentException("Magic Wand takes one clip per track.");
        var requests = clips.Select(c => MagicWandRequest(c.TrackId, c.ClipId,
            c.Start, c.End, seed, strength)).ToList();
        // Companion notes reach 32 bars back.
        double beatsPerBar = requests[0].BeatsPerBar;
        // Companion window in project beats, using the first request's bar length. In 4/4, a clip
        // at 64 with From 8 gives 72 - 32 * 4 = -56 as the lower edge. The upper edge is the
        // latest absolute To.
        double from = requests.Min(r => r.From + r.Offset) - 32 * beatsPerBar;
        double to = requests.Max(r => r.To + r.Offset);
        // Selected tracks are excluded from the companions, so their own notes are not fed back in
        // as context.
        var tracks = clips.Select(c => c.TrackId).ToHashSet();
        // Companions are unselected MIDI tracks with clips that overlap the window. Each note is
        // rewritten with its audible start and duration. Tracks left with no notes are dropped. If
        // any selected clip is not found on its track, the list is empty.
        var companions = clips.Any(c => Project.FindTrack(c.TrackId)!.FindClip(c.ClipId) is null)
            ? [] // Arrangement preview: the clip itself is virtual and has no
                 // same-track MIDI context.
            : Project.Tracks
            .Where(t => t.Type == TrackType.Midi && !tracks.Contains(t.Id))
            .Select(t => new WandCompanion(
                [.. t.Clips.OfType<MidiClipModel>()
                    .Where(c => c.End > from && c.Start < to)
                    .SelectMany(c => c.AudibleNoteModels()
                        .Select(n => n.Note with { Start = n.StartBeats, Duration = n.Duration }))],
                t.Instrument?.Type == "drumrack", t.Name, PadNames(t)))
            .Where(c => c.Notes.Count > 0)
            .ToList();
        // The AI mode falls back to WandAiModels.Mode when none is given. Wait passes on whether
        // to block for the AI.
        var group = Generators.MagicWandGroup.Continue(requests, companions, ai: new()
        {
            Mode = mode ?? WandAiModels.Mode,
            Wait = waitForAi
        });
        // A null analysis for any clip throws before MagicWandGroup has edited anything.
        for (int i = 0; i < clips.Count; i++)
            if (group.Analyses[i] is null)
                throw new ArgumentException(
                    "Magic Wand continues existing notes: draw a few notes before the range first.");
        return group;
    }

    /// Magic Wand on one clip; automation lanes are continued only when asked.
    public MagicWandResult MagicWand(ulong trackId, ulong clipId,
        double start, double end, int seed = 1, double strength = .5,
        bool automation = false, WandAiMode? mode = null)
        => MagicWandGroup([(trackId, clipId, start, end)], seed, strength, automation, mode).Clips[0];

    /// One action, one undo group. Every selected region is analyzed before any
    /// clip changes, so a multi-track idea cannot half-apply.
    public MagicWandGroupResult MagicWandGroup(
        IReadOnlyList<(ulong TrackId, ulong ClipId, double Start, double End)> clips,
        int seed = 1, double strength = .5, bool automation = false,
        WandAiMode? mode = null)
    {
        // Analyze all regions, then place.
        var analyzed = PreviewMagicWandGroup(clips, seed, strength, mode);
        // Everything below is recorded under MagicWandLabel, so one undo reverses all clips.
        var results = new List<MagicWandResult>();
        using (BeginUndoGroup(MagicWandLabel)) for (int i = 0; i < clips.Count; i++)
        {
            var (trackId, clipId, start, end) = clips[i];
            // Grow the clip so the new notes stay inside it.
            if (end > RequireMidiClip(trackId, clipId).Length + 1e-9)
                ResizeClip(trackId, clipId, end);
            // Only lanes with a point before the range's absolute start are continued. The lane
            // list is copied before any lane is edited. The clip-relative range is moved into
            // project beats by adding the clip start.
            if (automation && Project.FindTrack(trackId).FindClip(clipId) is { } automatedClip)
                foreach (var lane in AutomationOf(trackId).Where(l =>
                    l.Points.Any(p => p.Beat < automatedClip.Start + start - 1e-9)).ToList())
                    try
                    {
                        AutomationMagicWand(trackId, lane.Target,
                            automatedClip.Start + start, automatedClip.Start + end, seed, strength);
                    }
                    // A lane may refuse the range; skip it and let the others through.
                    catch (ArgumentException) { }
            // Uses "Rules" as the engine name when the preview returned fewer engine names than
            // there are clips.
            string engine = analyzed.Engines.Count > i ? analyzed.Engines[i] : "Rules";
            // Pattern clips are grown through GrowPattern instead of having individual notes
            // replaced.
            if (RequireMidiClip(trackId, clipId).Pattern is not null)
                results.Add(new(GrowPattern(trackId, clipId, start, end, analyzed.Notes[i]),
                    seed, analyzed.Analyses[i], engine));
            else
            {
                // Replace the notes in the range, do not only append.
                var selectedIds = RequireMidiClip(trackId, clipId).Notes
                    .Where(n => n.Start >= start - 1e-9 && n.Start < end - 1e-9)
                    .Select(n => n.Id).ToList();
                // Notes starting in [start, end), with a 1e-9 tolerance, are swapped for the
                // generated notes in one call. The ancestry value it returns becomes the clip
                // result.
                var ancestry = ReplaceToolNotes(trackId, clipId, selectedIds,
                    analyzed.Notes[i].Select(n => (n.Pitch, n.Start, n.Duration, n.Velocity)).ToList(),
                    MagicWandLabel);
                results.Add(new(ancestry, seed, analyzed.Analyses[i], engine));
            }
        }
        // The group-wide harmony source, avoided kicks and AI note come from the preview, not from
        // the placement loop.
        return new(results, analyzed.HarmonyFrom, analyzed.KicksAvoided, analyzed.AiNote);
    }

    public bool IsMacroRack(ulong trackId, ulong deviceId)
        => FindDeviceModel(trackId, deviceId)?.Type == MacroRackType;

    /// <summary>
    /// macroIndex is zero-based (0..7), while messages and undo labels show it as 1..8.
    /// </summary>
    public ulong AddMacroMapping(ulong sourceTrackId, ulong sourceDeviceId, int macroIndex,
        ulong targetTrackId, ulong targetDeviceId, string param, double? min = null,
        double? max = null)
    {
        if (!IsMacroRack(sourceTrackId, sourceDeviceId)
            || macroIndex is < 0 or > 7)
            throw new ArgumentException(
                "Select a Macro Rack and a macro from 1 to 8.");
        // Refuses a mapping whose target is the rack's own output for the same macro, which would
        // drive the knob from itself.
        if (sourceTrackId == targetTrackId && sourceDeviceId == targetDeviceId
            && MacroDependencies.OutputOf(param) == macroIndex)
            throw new ArgumentException("A macro knob cannot control itself.");
        var target = RequireParam(targetTrackId, targetDeviceId, param,
            out string targetDeviceName);
        // Endpoints that are left out default to the target parameter's full range.
        var endpoints = MacroRange(target, min ?? target.Min, max ?? target.Max);
        // A target parameter keeps at most one macro mapping. Remapping replaces the old entry and
        // keeps its id. Only a new mapping uses NextModulationId and advances it by one.
        var old = Project.Modulations.Find(m =>
            m.IsMacroMapping && m.TargetTrackId == targetTrackId
            && m.TargetDeviceId == targetDeviceId && m.Param == param);
        ulong id = old?.Id ?? Project.NextModulationId;
        var mapping = new ModulationModel(id, sourceTrackId, sourceDeviceId,
            targetTrackId, targetDeviceId, param, 0, macroIndex, endpoints.Min, endpoints.Max);
        Update(p => p with
        {
            Modulations = old is null ? p.Modulations.Add(mapping)
                                          : p.Modulations.Replace(old, mapping),
            NextModulationId = old is null ? id + 1 : p.NextModulationId
        }, $"Map Macro {macroIndex + 1} to {target.Name}");
        return id;
    }

    /// <summary>
    /// Re-reads the target's parameter info, so the new endpoints are checked against its current
    /// range and kind.
    /// </summary>
    public void SetMacroMappingRange(ulong id, double min, double max)
    {
        var mapping = RequireModulation(id);
        if (!mapping.IsMacroMapping)
            throw new ArgumentException("This is not a macro mapping.");
        var target = RequireParam(mapping.TargetTrackId, mapping.TargetDeviceId, mapping.Param,
            out _);
        var range = MacroRange(target, min, max);
        Update(p => p with
        {
            Modulations = p.Modulations.Replace(mapping, mapping with
            {
                Min = range.Min,
                Max = range.Max
            })
        }, "Set Macro Range");
    }

    /// <summary>
    /// Both endpoints must be finite and inside the parameter's range. Parameters that are not
    /// Float are rounded with Math.Round's default to-even rule, so 2.6 becomes 3 and 2.5 becomes
    /// 2.
    /// </summary>
    private static (double Min, double Max) MacroRange(
        DeviceParamInfo info, double min, double max)
    {
        if (!double.IsFinite(min) || !double.IsFinite(max)
            || min < info.Min || min > info.Max || max < info.Min || max > info.Max)
            throw new ArgumentException(
                $"Macro endpoints must be in [{info.Min}, {info.Max}] {info.Unit}.");
        return info.Kind == DeviceParamKind.Float
            ? (min, max)
            : (Math.Round(min), Math.Round(max));
    }

    /// Latch peak meters back to zero.
    public void ResetLoudness(ulong trackId, ulong deviceId)
    {
        // Called only for its check: it throws unless the device is a Loudness Meter.
        LoudnessDevice(trackId, deviceId);
        if (DeviceSlot(trackId, deviceId) is { } slot
            && DeviceParameters(trackId, deviceId)
                .FirstOrDefault(p => p.Id == "reset") is { } reset)
        {
            // Flips the reset parameter between 0 and 1 from its current value, so every call
            // changes it.
            float current = _engine.GetDeviceParam(trackId, slot, reset.Index);
            _engine.SetDeviceParam(trackId, slot, reset.Index, current >= 0.5f ? 0f : 1f);
        }
    }

    /// Values published this block, NaN where the meter publishes none.
    public IReadOnlyList<double> LoudnessReadings(ulong trackId, ulong deviceId)
    {
        LoudnessDevice(trackId, deviceId);
        // Reads 33 modulator outputs by index; outputs that return null become NaN.
        var readings = new double[33];
        for (int i = 0; i < readings.Length; i++)
            readings[i] = ModulatorOutput(trackId, deviceId, i) ?? double.NaN;
        return readings;
    }

    private DeviceModel LoudnessDevice(ulong trackId, ulong deviceId)
    {
        var model = RequireDevice(trackId, deviceId);
        if (!LoudnessMeterLayout.Is(model.Type))
            throw new ArgumentException($"“{model.Name}” is not a Loudness Meter.");
        return model;
    }

    /// <summary>
    /// Track id 0 selects the master's racks instead of a track's.
    /// </summary>
    private DeviceRackModel? RackById(ulong trackId, ulong rackId)
    => (trackId == 0 ? Project.Master.Racks : Project.FindTrack(trackId)?.Racks)
        ?.Find(r => r.Id == rackId);

    /// A rack's macro names (index 0 = macro 1), or null.
    public ImmutableList<string>? MacroNamesOf(ulong trackId, ulong rackId)
    => RackById(trackId, rackId)?.MacroNames;

    /// The rack's name for macro `index` (0..7), or the default name.
    public string MacroNameOf(ulong trackId, ulong rackId, int index)
    => RackById(trackId, rackId)?.MacroName(index) ?? DeviceRackModel.DefaultMacroName(index);

    /// Names all eight macros at once. Blank or whitespace names revert that
    /// macro to its default name.
    public void RenameMacros(ulong trackId, ulong rackId, IReadOnlyList<string> names)
    {
        var rack = RequireRack(trackId, rackId);
        // Takes exactly eight names, matched to macros 1 to 8 by position.
        if (names.Count != 8)
            throw new ArgumentException("Give 8 macro names.");
        var clean = names.Select(CleanMacroName).ToImmutableList();
        // Unchanged names return early so no undo step is recorded. A rack with no stored names
        // always gets written.
        if (rack.MacroNames is { } old && old.SequenceEqual(clean))
            return;
        UpdateRacks(trackId, rs => rs.Replace(rack, rack with { MacroNames = clean }),
            "Rename Macro");
    }

    /// Names macro `index` (0..7) for one rack. Blank or whitespace reverts
    /// that macro to its default name.
    public void RenameMacro(ulong trackId, ulong rackId, int index, string name)
    {
        if (index is < 0 or >= 8)
            throw new ArgumentException(
                "Macro number must be 1..8.");
        var rack = RequireRack(trackId, rackId);
        // A rack with no stored names is treated as having the eight default names.
        var current = rack.MacroNames ?? Enumerable.Range(0, 8)
            .Select(DeviceRackModel.DefaultMacroName).ToImmutableList();
        var clean = CleanMacroName(name, index);
        // Renaming to the current value records nothing.
        if (current[index] == clean)
            return;
        UpdateRacks(trackId, rs => rs.Replace(rack,
            rack with { MacroNames = current.SetItem(index, clean) }), "Rename Macro");
    }

    /// Null or whitespace gives the default name.
    static string CleanMacroName(string? name, int index)
        => (name ?? "").Trim() switch
        {
            { Length: > ExplainMaxDevices } too
                => throw new ArgumentException(
                    $"Macro names are up to {ExplainMaxDevices} characters."),
            var t and not "" => t,
            _ => DeviceRackModel.DefaultMacroName(index)
        };

    /// Shows a rack's macro names on its macro parameters.
    public IReadOnlyList<DeviceParamInfo> WithMacroNames(ulong trackId, ulong deviceId,
        IReadOnlyList<DeviceParamInfo> parameters)
    {
        // The list is returned as it is when the rack is missing or has no stored names.
        if (RackById(trackId, deviceId) is not { MacroNames: { } names })
            return parameters;
        DeviceParamInfo[]? adjusted = null;
        for (int i = 0; i < parameters.Count; i++)
        {
            var p = parameters[i];
            // Parameters whose Id maps to a macro output take the rack's name for that macro,
            // unless the name is empty or already the same.
            if (MacroDependencies.OutputOf(p.Id) is { } index
                && index < names.Count && names[index].Length > 0 && names[index] != p.Name)
            {
                // The input is copied only at the first change, so a call with nothing to rename
                // returns the original list.
                adjusted ??= [.. parameters];
                // Only the name changes; everything else stays the engine's.
                adjusted[i] = p with { Name = names[index] };
            }
        }
        return adjusted ?? parameters;
    }
}
