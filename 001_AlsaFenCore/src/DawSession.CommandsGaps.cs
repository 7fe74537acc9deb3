using System.Collections.Immutable;
using System.Text.Json.Nodes;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core;

/// <summary>Session members the command groups call that the session did not hold yet.</summary>
public sealed partial class DawSession
{
    /// <summary>The notes of a MIDI clip (arrangement or Session); null when the clip has none to give.</summary>
    public IReadOnlyList<NoteModel>? NoteList(ulong trackId, ulong clipId) =>
        (RequireEditableClip(trackId, clipId) as MidiClipModel)?.Notes;

    /// <summary>
    /// Applies note edits given as JSON ([{ trackId, clipId, noteId, pitch, start, duration, velocity,
    /// chance?, velocityRange?, channel? }]) as one change; every entry is checked before anything moves.
    /// </summary>
    public void EditNotes(JsonArray edits)
    {
        var parsed = edits.Select(node =>
        {
            JsonObject o = node as JsonObject ?? throw new ArgumentException("Invalid note edit.");
            foreach (string field in new[] { "trackId", "clipId", "noteId", "pitch", "start", "duration", "velocity" })
                if (o[field] is null) throw new ArgumentException($"Missing note edit field '{field}'.");
            ulong trackId = o["trackId"]!.GetValue<ulong>(), clipId = o["clipId"]!.GetValue<ulong>();
            int noteId = o["noteId"]!.GetValue<int>();
            var old = (RequireEditableClip(trackId, clipId) as MidiClipModel)?.FindNote(noteId)
                ?? throw new ArgumentException("Unknown MIDI note.");
            return new MidiNoteEdit(trackId, clipId, old with
            {
                Pitch = o["pitch"]!.GetValue<int>(),
                Start = o["start"]!.GetValue<double>(),
                Duration = o["duration"]!.GetValue<double>(),
                Velocity = o["velocity"]!.GetValue<int>(),
                Chance = o["chance"]?.GetValue<double>() ?? old.Chance,
                VelocityRange = o["velocityRange"]?.GetValue<int>() ?? old.VelocityRange,
                Channel = o["channel"]?.GetValue<int>() ?? old.Channel,
            });
        }).ToArray();
        UpdateNotesMany(parsed);
    }

    /// <summary>
    /// Replaces the points of an Arrangement clip's envelope (beats from the clip start); an empty
    /// list deletes the envelope. Values are clamped to the target's range, as for Session clips.
    /// </summary>
    public void SetClipEnvelopePoints(ulong trackId, ulong clipId, AutomationTarget target,
        IEnumerable<AutomationPoint> points, string label = "Edit Clip Envelope")
    {
        var clip = RequireClip(trackId, clipId);
        var range = AutomationRange(trackId, target);
        var list = points.ToList();
        if (list.Any(p => p is null || !double.IsFinite(p.Beat) || p.Beat < 0 || p.Beat > clip.Length
            || !double.IsFinite(p.Value) || !double.IsFinite(p.Curve)))
            throw new ArgumentException("Clip envelope points must be inside the clip with finite values.");
        var sorted = AutomationLane.Sort(list.Select(p => p with
        {
            Value = range.Stepped ? Math.Round(Math.Clamp(p.Value, range.Min, range.Max)) : Math.Clamp(p.Value, range.Min, range.Max),
            Curve = Math.Clamp(p.Curve, -1, 1)
        }));
        int i = clip.Envelopes.FindIndex(l => l.Target == target);
        if (sorted.Count == 0 && i < 0) return;
        if (i >= 0 && sorted.Count > 0 && clip.Envelopes[i].Points.SequenceEqual(sorted)) return;
        UpdateClip(trackId, clipId, c =>
        {
            int index = c.Envelopes.FindIndex(l => l.Target == target);
            if (sorted.Count == 0) return c with { Envelopes = c.Envelopes.RemoveAt(index) };
            var lane = new AutomationLane(target, sorted) { Enabled = index < 0 || c.Envelopes[index].Enabled };
            return c with { Envelopes = index < 0 ? c.Envelopes.Add(lane) : c.Envelopes.SetItem(index, lane) };
        }, label);
    }

    /// <summary>
    /// Match Clip Levels as the command asks for it: a track's Arrangement (or Session) clips, a
    /// list of [trackId, clipId] pairs, or else the selected clips; answers with the report as JSON.
    /// </summary>
    public async Task<JsonNode> MatchClipLevelsAsync(ulong? trackId, bool session, JsonNode? clips, double? target, double? maxGain)
    {
        IReadOnlyList<(ulong TrackId, ulong ClipId)> picked = trackId is { } track
            ? ClipLevelTargets(track, session)
            : clips is JsonArray pairs
                ? [.. pairs.Select(p => p is JsonArray { Count: 2 } pair
                    ? (pair[0]!.GetValue<ulong>(), pair[1]!.GetValue<ulong>())
                    : throw new ArgumentException("clips is an array of [trackId, clipId]."))]
                : [.. SelectedClips.Select(c => (c.Track, c.Clip))];
        if (picked.Count == 0) throw new ArgumentException("Select audio clips, or give trackId or clips.");
        var options = new ClipLevelOptions { TargetDb = target, MaxGainDb = maxGain ?? 12 };
        ClipLevelReport report = await MatchClipLevelsAsync(options, picked);
        return new JsonObject
        {
            ["changed"] = report.Changed.Count(),
            ["target"] = report.TargetDb is { } db ? Math.Round(db, 1) : null,
            ["summary"] = report.Summary,
            ["clips"] = new JsonArray([.. report.Clips.Select(c => (JsonNode?)new JsonObject
            {
                ["trackId"] = c.TrackId,
                ["clipId"] = c.ClipId,
                ["name"] = c.Name,
                ["status"] = c.Status.ToString().ToLowerInvariant(),
                ["beforeDb"] = c.BeforeDb is { } before ? Math.Round(before, 1) : null,
                ["afterDb"] = c.AfterDb is { } after ? Math.Round(after, 1) : null,
                ["changeDb"] = Math.Round(c.ChangeDb, 1),
                ["gainDb"] = c.GainDb is { } gain ? Math.Round(gain, 1) : null,
            })]),
        };
    }

    /// <summary>A track's Mix Space motion keyframes, for readers outside the session.</summary>
    public IReadOnlyList<MixSpaceKeyframe> MixSpaceKeyframes(ulong trackId) => MixSpaceKeyframesOf(trackId);

    /// <summary>Loads a factory or user LFO preset into an LFO device (trackId 0: the master's chain).</summary>
    public void ApplyLfoPreset(ulong trackId, ulong deviceId, string presetId)
    {
        RequireLfo(trackId, deviceId);
        LfoPreset preset = LfoPresets.All().FirstOrDefault(p => p.Id == presetId)
            ?? throw new ArgumentException("LFO preset not found.");
        var parameters = DeviceParameters(trackId, deviceId);
        // Every value is checked before any is written, so a bad preset leaves the device as it was.
        foreach (var (key, value) in preset.Params)
            if (parameters.FirstOrDefault(p => p.Id == key) is { } parameter && (value < parameter.Min || value > parameter.Max))
                throw new ArgumentException("Invalid LFO preset parameter.");
        foreach (var (key, value) in preset.Params)
            if (parameters.Any(p => p.Id == key))
                SetDeviceParam(trackId, deviceId, key, value);
    }

    /// <summary>Saves an LFO device's waveform and timing as a user preset; its CV routing stays out.</summary>
    public void SaveLfoPreset(ulong trackId, ulong deviceId, string name)
    {
        RequireLfo(trackId, deviceId);
        LfoPresets.Save(name, DeviceParameters(trackId, deviceId)
            .Where(p => p.Id is not "cv_out" and not "cv_range")
            .ToImmutableDictionary(p => p.Id, p => GetDeviceParam(trackId, deviceId, p.Id)));
    }

    private void RequireLfo(ulong trackId, ulong deviceId)
    {
        DeviceModel? model = trackId != 0 ? Project.FindTrack(trackId)?.FindDevice(deviceId) : Project.Master.FindDevice(deviceId);
        if (model?.Type != "lfo") throw new ArgumentException("Select an LFO.");
    }

    /// <summary>The span a time edit works on by default: the time selection, else the loop.</summary>
    public (double Start, double End) DefaultOperationSpan() =>
        TimeSelection is { } selection && selection.To > selection.From
            ? (selection.From, selection.To)
            : (Project.Loop.Start, Project.Loop.End);

    /// <summary>A time edit's span: each bound as given, the missing one from <see cref="DefaultOperationSpan"/>.</summary>
    public (double Start, double End) OperationSpan(double? start, double? end)
    {
        var (defaultStart, defaultEnd) = DefaultOperationSpan();
        double from = start ?? defaultStart, to = end ?? defaultEnd;
        if (!double.IsFinite(from) || !double.IsFinite(to) || from < 0 || !(to > from))
            throw new ArgumentException("The range must start at 0 or later and end after it starts.");
        return (from, to);
    }

    /// <summary>The position an edit lands on: the given beat, else the play position.</summary>
    public double ClosestPositionOrPlayhead(double? beat) =>
        beat is { } at ? (double.IsFinite(at) && at >= 0 ? at : throw new ArgumentException("A position is a beat from 0."))
            : Math.Max(0, GetTransportState().Beat);

    /// <summary>Sets every control of one Stereo Imager band (b{band}_*) back to its default, as one Undo step.</summary>
    public void ResetImagerBand(ulong trackId, ulong deviceId, int band)
    {
        if (DeviceTypeOf(trackId, deviceId) != StereoImagerLayout.Type)
            throw new ArgumentException($"Device {deviceId} is not a Stereo Imager.");
        if (band is < 1 or > StereoImagerLayout.Bands) throw new ArgumentException($"band is 1…{StereoImagerLayout.Bands}.");
        var prefix = $"b{band}_";
        using (BeginUndoGroup("Reset Stereo Imager Band"))
            foreach (var p in DeviceParameters(trackId, deviceId).Where(p => p.Id.StartsWith(prefix, StringComparison.Ordinal)))
                SetDeviceParam(trackId, deviceId, p.Id, p.DefaultValue);
    }

    /// <summary>Locks a whole track away from Auto Mix (no card, no plan move, no rack) or unlocks it; kept with the project.</summary>
    public void SetAutoMixLocked(ulong trackId, bool locked)
    {
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (track.MixLocked == locked) return;
        UpdateTrack(trackId, t => t with { MixLocked = locked }, locked ? "Lock Track for Auto Mix" : "Unlock Track for Auto Mix");
    }
}
