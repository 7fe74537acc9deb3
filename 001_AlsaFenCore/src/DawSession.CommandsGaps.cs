using System.Collections.Immutable;
using System.Text.Json.Nodes;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Modular;
using AlsaFen.Core.AutoMix;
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

    /// <summary>The effects of a Session clip, in chain order.</summary>
    public IReadOnlyList<DeviceModel> SessionClipEffects(ulong trackId, ulong sceneId) =>
        RequireSlotTrack(trackId, sceneId).ClipEffectsOf(sceneId);

    /// <summary>
    /// Adds an effect that runs only while one Session clip plays: an audio effect after the clip's
    /// sound, or a MIDI effect (MIDI tracks) before the track's own. The index counts among the
    /// clip's effects of the same kind; the end by default. One Undo step; returns the device id.
    /// </summary>
    public ulong AddSessionClipEffect(ulong trackId, ulong sceneId, string type, int? index = null)
    {
        TrackModel track = RequireSlotTrack(trackId, sceneId);
        var category = DeviceTypes.FindBuiltIn(type)?.Category;
        if (category is not (DeviceCategory.AudioEffect or DeviceCategory.MidiEffect) && !DeviceTypes.IsPlugin(type))
            throw new ArgumentException($"Unknown effect type '{type}'.");
        bool midi = category == DeviceCategory.MidiEffect;
        if (midi && track.Type != TrackType.Midi) throw new ArgumentException("MIDI effects require a MIDI track.");
        ulong id = track.NextDeviceId;
        var device = new DeviceModel(id, type, DeviceTypes.DefaultName(type))
        {
            ClipScene = sceneId,
            State = ModularCatalog.IsModular(type) ? ModularCatalog.DefaultPatch(type).ToState()
                : ConvolutionImpulse.Is(type) ? ConvolutionImpulse.DefaultState() : null,
        };
        UpdateTrack(trackId, t => t with
        {
            ClipEffects = t.ClipEffects.Insert(ClipEffectPosition(t, sceneId, midi, index, null), device),
            NextDeviceId = id + 1,
        }, "Add Clip Effect");
        return id;
    }

    /// <summary>Moves a clip effect within its clip's chain (among the effects of its kind).</summary>
    public void MoveSessionClipEffect(ulong trackId, ulong deviceId, int index)
    {
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        DeviceModel device = track.ClipEffects.Find(d => d.Id == deviceId) ?? throw new ArgumentException($"No clip effect {deviceId} on this track.");
        bool midi = IsMidiEffect(device.Type);
        var same = track.ClipEffects.Where(d => d.ClipScene == device.ClipScene && IsMidiEffect(d.Type) == midi).ToList();
        if (same.IndexOf(device) == Math.Clamp(index, 0, same.Count - 1)) return;
        UpdateTrack(trackId, t =>
        {
            var rest = t with { ClipEffects = t.ClipEffects.Remove(device) };
            return rest with { ClipEffects = rest.ClipEffects.Insert(ClipEffectPosition(rest, device.ClipScene, midi, index, null), device) };
        }, "Move Clip Effect");
    }

    /// <summary>Deletes a clip effect.</summary>
    public void RemoveSessionClipEffect(ulong trackId, ulong deviceId)
    {
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        DeviceModel device = track.ClipEffects.Find(d => d.Id == deviceId) ?? throw new ArgumentException($"No clip effect {deviceId} on this track.");
        UpdateTrack(trackId, t => t with { ClipEffects = t.ClipEffects.Remove(device) }, "Delete Clip Effect");
    }

    private TrackModel RequireSlotTrack(ulong trackId, ulong sceneId)
    {
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (!track.SessionClips.ContainsKey(sceneId)) throw new ArgumentException("This slot has no clip.");
        return track;
    }

    private static bool IsMidiEffect(string type) => DeviceTypes.FindBuiltIn(type)?.Category == DeviceCategory.MidiEffect;

    /// <summary>Where in the track's clip-effect list the index-th effect of one kind of one clip goes.</summary>
    private static int ClipEffectPosition(TrackModel track, ulong sceneId, bool midi, int? index, DeviceModel? _)
    {
        var all = track.ClipEffects;
        var same = all.Select((d, i) => (d, i)).Where(x => x.d.ClipScene == sceneId && IsMidiEffect(x.d.Type) == midi).ToList();
        if (same.Count == 0)
        {
            // MIDI effects of a clip come before its audio effects.
            var clip = all.Select((d, i) => (d, i)).Where(x => x.d.ClipScene == sceneId).ToList();
            return clip.Count == 0 ? all.Count : midi ? clip[0].i : clip[^1].i + 1;
        }
        int at = Math.Clamp(index ?? same.Count, 0, same.Count);
        return at < same.Count ? same[at].i : same[^1].i + 1;
    }

    /// <summary>The roles that have a saved Auto Mix chain of the user's own, sorted.</summary>
    public IReadOnlyList<string> AutoMixRoleChains =>
        Preferences?.AutoMixRoleChains is { } chains ? [.. chains.Keys.Order(StringComparer.Ordinal)] : [];

    /// <summary>
    /// Keeps a track's devices (without its Mix Space device, at most 16) as the user's chain for a
    /// role — the track's own role when none is named — for Apply All in every project; returns how
    /// many devices were kept.
    /// </summary>
    public int SaveAutoMixRoleChain(ulong trackId, string? role = null)
    {
        var settings = Preferences ?? throw new InvalidOperationException("Saved chains need the workspace settings.");
        TrackModel track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        string id = role ?? track.MixRole ?? (MixSpaceRoleOf(trackId) is { } detected ? AutoMixRoles.Id(detected) : null)
            ?? throw new ArgumentException("The track has no role yet: name one.");
        if (!AutoMixRoles.TryParse(id, out var parsed))
            throw new ArgumentException($"Unknown role '{id}': {string.Join(", ", AutoMixRoles.All.Select(AutoMixRoles.Id))}.");
        var mixSpace = MixSpaceDevice(trackId)?.Id;
        var devices = track.Devices.Where(d => d.Id != mixSpace).Take(16)
            .Select(d => new AutoMixSavedDevice(d.Type, d.Name,
                DeviceParameters(trackId, d.Id).ToDictionary(p => p.Id, p => GetDeviceParam(trackId, d.Id, p.Id))))
            .ToList();
        if (devices.Count == 0) throw new ArgumentException("The track has no devices to keep.");
        (settings.AutoMixRoleChains ??= [])[AutoMixRoles.Id(parsed)] = devices;
        return devices.Count;
    }

    /// <summary>Forgets the user's chain for a role; Apply All goes back to its own rack for it.</summary>
    public void DeleteAutoMixRoleChain(string role)
    {
        if (Preferences?.AutoMixRoleChains is not { } chains || !chains.Remove(role))
            throw new ArgumentException($"No saved chain for '{role}'.");
    }

    /// <summary>The mix loudness Auto Mix last heard; NaN when it has not listened.</summary>
    private double HeardMixLufs() => AutoMix?.Listening.Mix.Lufs ?? double.NaN;

    /// <summary>
    /// Keeps the whole mix as it is now under a name (every track's fader, pan, sends, devices,
    /// channel, automation, mute and solo, and the Master), until another project opens. The same
    /// name replaces the earlier one. The project does not change.
    /// </summary>
    public void SaveMixSnapshot(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length is < 1 or > 40) throw new ArgumentException("A snapshot name is 1–40 characters.");
        long generation = ProjectGeneration;
        _snapshots.RemoveAll(x => x.Name == name && x.Generation == generation);
        _snapshots.Add(new MixSnapshot(name, Project.Tracks.ToImmutableDictionary(t => t.Id, StateOf),
            Project.Master, generation, HeardMixLufs()));
        RaiseChanged();
    }

    /// <summary>
    /// Puts a snapshot back as one Undo step: every track it knows (or only the given ones; 0 is
    /// the Master) takes its state; tracks and clips made since stay.
    /// </summary>
    public void RecallMixSnapshot(string name, IReadOnlyCollection<ulong>? trackIds = null)
    {
        var snapshot = FindSnapshot(name);
        bool Wanted(ulong id) => trackIds is null || trackIds.Contains(id);
        Update(p => p with
        {
            Tracks = p.Tracks.Select(t => Wanted(t.Id) && snapshot.Tracks.TryGetValue(t.Id, out var st)
                ? t with
                {
                    VolumeDb = st.VolumeDb, Pan = st.Pan, Sends = st.Sends, Devices = st.Devices, Racks = st.Racks,
                    Channel = st.Channel, Automation = st.Automation, Mute = st.Mute, Solo = st.Solo,
                }
                : t).ToImmutableList(),
            Master = Wanted(0) ? snapshot.Master : p.Master,
        }, "Recall Mix Snapshot");
    }

    /// <summary>Plays a snapshot instead of the mix (no Undo step); null plays the mix again.</summary>
    public void HearMixSnapshot(string? name)
    {
        _hearSnapshot = name is null ? null : (FindSnapshot(name).Name, ProjectGeneration);
        _snapshotView = null;
        _sync.Apply(Project);
        RaiseChanged();
    }

    /// <summary>The snapshot being heard instead of the mix, or null.</summary>
    public string? HearingMixSnapshot =>
        _hearSnapshot is (string name, long generation) && generation == ProjectGeneration ? name : null;

    /// <summary>
    /// How far the snapshot's loudness is from the mix now, in dB, when Auto Mix heard both; null
    /// when it has not.
    /// </summary>
    public double? HearSnapshotMatchDb(string name)
    {
        double then = FindSnapshot(name).Lufs, now = HeardMixLufs();
        return double.IsFinite(then) && double.IsFinite(now) ? Math.Round(now - then, 1) : null;
    }

    /// <summary>Forgets a snapshot; hearing it stops.</summary>
    public void DeleteMixSnapshot(string name)
    {
        var snapshot = FindSnapshot(name);
        _snapshots.Remove(snapshot);
        if (HearingMixSnapshot == snapshot.Name) HearMixSnapshot(null);
        RaiseChanged();
    }

    /// <summary>What differs between two snapshots, or a snapshot and the mix now (b null).</summary>
    public IReadOnlyList<MixSnapshotDifference> CompareMixSnapshots(string a, string? b = null)
    {
        var first = FindSnapshot(a);
        var second = b is null
            ? new MixSnapshot("now", Project.Tracks.ToImmutableDictionary(t => t.Id, StateOf), Project.Master, ProjectGeneration, HeardMixLufs())
            : FindSnapshot(b);
        string Name(ulong id) => Project.FindTrack(id)?.Name ?? $"Track {id}";
        static string Db(double v) => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " dB";
        static string Devices(IEnumerable<DeviceModel> devices) => string.Join(", ", devices.Select(d => d.Name + (d.Bypass ? " (off)" : "")));
        var list = new List<MixSnapshotDifference>();
        foreach (ulong id in first.Tracks.Keys.Union(second.Tracks.Keys).Order())
        {
            if (!first.Tracks.TryGetValue(id, out var x)) { list.Add(new(id, Name(id), "track", "—", "present")); continue; }
            if (!second.Tracks.TryGetValue(id, out var y)) { list.Add(new(id, Name(id), "track", "present", "—")); continue; }
            void Add(string what, string from, string to) { if (from != to) list.Add(new(id, Name(id), what, from, to)); }
            Add("fader", Db(x.VolumeDb), Db(y.VolumeDb));
            Add("pan", x.Pan.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), y.Pan.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            foreach (ulong send in x.Sends.Keys.Union(y.Sends.Keys).Order())
                Add($"send {Name(send)}", x.Sends.TryGetValue(send, out var sx) ? Db(sx) : "—", y.Sends.TryGetValue(send, out var sy) ? Db(sy) : "—");
            Add("devices", Devices(x.Devices), Devices(y.Devices));
            foreach (var device in x.Devices.Where(d => y.Devices.Any(e => e.Id == d.Id && !Equals(e, d) && e.Type == d.Type)))
                Add($"{device.Name} settings", "before", "changed");
            if (!Equals(x.Channel, y.Channel)) Add("channel strip", "before", "changed");
            if (!x.Automation.SequenceEqual(y.Automation, new AutomationComparer())) Add("automation", $"{x.Automation.Count} lanes", $"{y.Automation.Count} lanes");
            Add("mute", x.Mute ? "on" : "off", y.Mute ? "on" : "off");
            Add("solo", x.Solo ? "on" : "off", y.Solo ? "on" : "off");
        }
        if (!Equals(first.Master, second.Master))
            list.Add(new(0, "Master", "master", "before", "changed"));
        return list;
    }
}
