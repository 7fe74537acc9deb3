/*
 * Mirrors the selected track's device chain from the project into boxes and rack views for the
 * editor rail, and turns every edit into a named JSON command sent through the owner. Sync builds
 * an ordered list of (device id, type) pairs, keeps the existing boxes when that list and each
 * box's state still match, refreshes every box, and then calls RefreshItems. RefreshItems folds
 * each rack's members into one rack view placed where the rack's first member appears. Fold state
 * is keyed by track, device and type, and is dropped whenever the session reports a new
 * ProjectGeneration. Selection remembers an anchor device id so that a range can be extended
 * later.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.ViewModels;

/// <summary>
/// The device chain of the selected track: the instrument plus the audio effects,
/// in signal order. Every change is a project command, so all of it is undoable; the
/// devices themselves live in the project graph, not in these boxes.
/// </summary>
public sealed class DeviceViewModel : ObservableObject
{
    private readonly MainViewModel _owner;
    private ulong? _trackId;
    private string? _type;
    private bool _isMidiTrack;
    private ulong? _selectionAnchor;
    /// <summary>
    /// Fold keys include the device type, so a different device type later appearing under the same
    /// id starts unfolded.
    /// </summary>
    private readonly HashSet<(ulong track, ulong device, string type)> _collapsed = [];
    /// <summary>
    /// The project generation that the fold set belongs to; ResetPresentationGeneration compares it
    /// with the session's value.
    /// </summary>
    private long _presentationGeneration = -1;
    public ObservableCollection<DeviceBoxViewModel> Devices { get; } = [];

    /// <summary>The editor rail's entries in signal-flow order. Containers own all
    /// of their descendants, so no inner device can appear here twice.</summary>
    public ObservableCollection<object> Items { get; } = [];
    /// <summary>
    /// Rack views cached by rack id and reused while their controller box is the same instance.
    /// </summary>
    private readonly Dictionary<ulong, DeviceRackViewModel> _rackViews = [];

    public DeviceViewModel(MainViewModel owner) => _owner = owner;

    /// <summary>
    /// Called first by SetCollapsed and Sync, so folds recorded under one project generation are
    /// cleared before anything reads them under another.
    /// </summary>
    private void ResetPresentationGeneration()
    {
        if (_presentationGeneration == _owner.Session.ProjectGeneration)
            return;
        _presentationGeneration = _owner.Session.ProjectGeneration;
        _collapsed.Clear();
    }

    internal bool IsCollapsed(ulong track, ulong device, string type) =>
        _collapsed.Contains((track, device, type));

    /// <summary>
    /// Device 0 means the track's instrument, and track 0 means the master, whose devices come from
    /// project.Master. If no type can be resolved, the method throws before any state changes.
    /// Otherwise it updates the fold set, then repaints the matching boxes and the rail.
    /// </summary>
    public void SetCollapsed(ulong track, ulong device, bool collapsed)
    {
        ResetPresentationGeneration();
        var model = _owner.Session.Project.FindTrack(track);
        // For example, SetCollapsed(5, 0, true) looks up track 5's instrument type, say "synth",
        // and stores the key (5, 0, "synth").
        var type =
            device != 0
                ? (track != 0 ? model?.Devices : _owner.Session.Project.Master.Devices)?.FirstOrDefault(d => d.Id == device)?.Type
                : model?.Instrument?.Type;
        if (type is null) throw new ArgumentException("Unknown device to fold.");
        var key = (track, device, type);
        if (collapsed) _collapsed.Add(key);
        else _collapsed.Remove(key);
        foreach (var box in Devices.Where(d => d.TrackId == track && d.DeviceId == device))
            box.RaisePresentation();
        RefreshItems();
    }

    /// <summary>
    /// With extend and a known anchor, every box whose index lies inclusively between the anchor
    /// and the clicked box becomes selected, and the anchor stays put. For example, an anchor at
    /// index 1 and a click at index 4 select indices 1 to 4. If the anchor id no longer exists,
    /// extend falls through to a plain or toggle click. The anchor is stored as a device id so it
    /// survives box rebuilds.
    /// </summary>
    public void SelectDevice(DeviceBoxViewModel box, bool extend = false, bool toggle = false)
    {
        var anchor = Devices.IndexOf(box);
        var previous = Devices.ToList()
            .FindIndex(d => d.DeviceId == _selectionAnchor);
        if (extend && previous >= 0)
        {
            foreach (var d in Devices)
                d.IsSelected = Devices.IndexOf(d) >= Math.Min(anchor, previous) && Devices.IndexOf(d) <= Math.Max(anchor, previous);
            return;
        }
        if (toggle)
        {
            box.IsSelected = !box.IsSelected;
            _selectionAnchor = box.DeviceId;
        }
        else
        {
            foreach (var d in Devices) d.IsSelected = ReferenceEquals(d, box);
            _selectionAnchor = box.DeviceId;
        }
    }

    public bool DeleteSelected()
    {
        // The selection is copied to a list first, because each removal command can trigger a Sync
        // that rewrites Devices.
        var selected = Devices.Where(d => d.IsSelected).ToList();
        if (selected.Count == 0) return false;
        // A single gesture makes all removals one undo step; when nothing is selected, the method
        // returns false without opening one.
        using var _ = _owner.BeginGesture(
            selected.Count == 1 ? "Delete Device" : "Delete Devices");
        foreach (var d in selected) Remove(d);
        return true;
    }

    public void GroupSelected()
    {
        if (_trackId is not { } track)
            return;
        // The selected ids are sent as they are; the command decides what the new rack contains.
        var ids = Devices.Where(d => d.IsSelected)
            .Select(d => JsonValue.Create(d.DeviceId))
            .ToArray();
        if (ids.Length is not 0)
            _owner.Execute("rack.create",
            new JsonObject { ["trackId"] = track, ["deviceIds"] = new JsonArray(ids) });
    }

    internal DeviceRackViewModel ViewForRack(ulong id)
    {
        // Single throws unless exactly one box carries the rack id.
        var controller = Devices.Single(d => d.DeviceId == id);
        var rack = controller.Rack;
        // A rebuilt chain produces a new controller box, so its cached view is replaced rather
        // than left pointing at a stale controller.
        if (!_rackViews.TryGetValue(id, out var view) || !ReferenceEquals(view.Controller, controller))
            _rackViews[id] = view = new DeviceRackViewModel(controller);
        // The view receives only the rack's member boxes, in chain order.
        view.Update(Devices.Where(d => rack.Devices.Contains(d.DeviceId)));
        return view;
    }

    /// <summary>
    /// Walks the chain in order. An unracked box is added directly, while a racked box stands in
    /// for its outermost rack, and that rack is added only once, at the position of its first
    /// member. For example, the chain A, B, C with B and C in rack 7, which is nested in rack 3,
    /// yields A followed by the view for rack 3.
    /// </summary>
    internal void RefreshItems()
    {
        if (_trackId is not { } trackId)
        {
            Items.Clear();
            return;
        }
        var racks = _owner.Session.RacksOf(trackId);
        var represented = new HashSet<ulong>();
        var next = new List<object>();
        foreach (var box in Devices)
        {
            var rack = _owner.Session.RackOfDevice(trackId, box.DeviceId);
            if (rack is null)
                next.Add(box);
            else
            {
                // The climb stops at the first parent id that is missing from this track's racks,
                // so the rack reached at that point counts as outermost.
                while (rack.ParentRackId is { } parent && racks.Find(r => r.Id == parent) is { } owner)
                    rack = owner;
                if (represented.Add(rack.Id))
                    next.Add(ViewForRack(rack.Id));
            }
        }
        // Drops cached views for racks that no longer exist on the track.
        foreach (var stale in _rackViews.Keys.Where(id => !racks.Any(r => r.Id == id)).ToArray())
            _rackViews.Remove(stale);
        // Boxes and views are reused instances, so an unchanged rail compares equal and bound
        // controls see no clear-and-refill.
        if (Items.SequenceEqual(next)) return;
        Items.Clear();
        foreach (var item in next) Items.Add(item);
    }

    /// <summary>Context-independent built-ins offered by the instrument chooser.</summary>
    /// <summary>Whether a device type is a built-in MIDI effect (it runs before the instrument).</summary>
    static bool IsMidiEffectType(string type) => DeviceTypes.FindBuiltIn(type)?.Category == DeviceCategory.MidiEffect;

    /// <summary>
    /// The null entry sits at index 0, so a track without an instrument maps to index 0, and an
    /// unlisted type gives InstrumentIndex -1.
    /// </summary>
    public static readonly IReadOnlyList<(string? Type, string Name)> InstrumentChoices = [
        (null, "No Instrument"), ("synth", "Synth"), ("sampler", "Sampler"),
        ("drumrack", "Drum Rack")];

    /// <summary>A user box asks its window to open. MainWindow owns the concrete
    /// plugin/editor controls, so the view model names the box instead of referencing
    /// the code-behind or constructing UI.</summary>
    public event EventHandler<DeviceBoxViewModel>? EditorRequested;

    public ulong? TrackId => _trackId;
    public string? Type => _type;
    public bool IsMidiTrack { get => _isMidiTrack; private set => Set(ref _isMidiTrack, value); }
    public bool IsSampler => _type == "sampler";
    private bool _hasInstrumentBranches;
    /// <summary>
    /// _hasInstrumentBranches raises no change itself; Sync raises ShowInstrumentSelector by hand
    /// after updating it.
    /// </summary>
    public bool ShowInstrumentSelector => IsMidiTrack && !_hasInstrumentBranches;
    public int InstrumentIndex => InstrumentChoices.ToList().FindIndex(c => c.Type == _type);
    private string _title = "";
    public string Title { get => _title; private set => Set(ref _title, value); }
    private string _sampleName = "";
    public string SampleName { get => _sampleName; private set => Set(ref _sampleName, value); }
    private string _latencyText = "";
    public string LatencyText { get => _latencyText; private set => Set(ref _latencyText, value); }
    private string _instrumentName = "";
    public string InstrumentName { get => _instrumentName; private set => Set(ref _instrumentName, value); }

    /// <summary>The owning project state; exposed for factory-owned editor launchers.</summary>
    internal MainViewModel Owner => _owner;

    /// <summary>Rebuilds the chain from the project.</summary>
    internal void Sync(Project project, ulong? selectedTrackId)
    {
        var session = _owner.Session;
        ResetPresentationGeneration();
        // Selection 0 is the master, wrapped in a synthetic audio TrackModel that carries the
        // master's devices and racks so the rest of Sync treats it like any track; a null
        // selection leaves track null.
        var track = selectedTrackId == 0
            ? new TrackModel(0, TrackType.Audio, "Master", "#8C8C8C",
                0, 0, false, false, false)
            { Devices = project.Master.Devices, Racks = project.Master.Racks }
            : selectedTrackId is { } sid ? project.FindTrack(sid) : null;
        IsMidiTrack = track?.Type == TrackType.Midi;
        _hasInstrumentBranches = track?.Racks.Any(r => r.IsParallel && r.IsInstrument) == true;
        Raise(nameof(ShowInstrumentSelector));
        var instrument = track?.Instrument;
        var newType = instrument?.Type;
        // A track change forces a full rebuild that keeps none of the old boxes.
        var treeChanged = track?.Id != _trackId;
        var typeChanged = _type != newType;
        _trackId = track?.Id;
        _type = newType;
        Title = track?.Name ?? "";
        InstrumentName = instrument?.DisplayName ?? "";
        // InstrumentIndex, IsSampler and Type are computed properties, so their notifications are
        // raised only when the track or instrument type actually changed.
        if (treeChanged || typeChanged)
        {
            Raise(nameof(InstrumentIndex));
            Raise(nameof(IsSampler));
            Raise(nameof(Type));
            Raise("HasTrack");
        }
        var samplePath = instrument?.SamplePath;
        // A sampler with no sample shows a placeholder; every other instrument without a sample
        // shows nothing.
        SampleName = samplePath is null
            ? IsSampler
                    ? "No sample loaded"
                    : ""
                : Path.GetFileName(samplePath);

        // Reuse existing boxes whenever possible so selection and drag tracking
        // survive; value equality below decides when the tree must be rebuilt.
        var desired = new List<(ulong id, string type)>();
        var sessionSelection = _owner.SelectedSessionSlot;
        // Clip effects join the chain only when the owner's selected slot is on this track and
        // that scene holds a session clip.
        var selectedClip = sessionSelection is { } slot && track is not null &&
            slot.Track == track.Id && track.SessionClips.ContainsKey(slot.Scene)
            ? slot.Scene
            : (ulong?)null;
        if (track is not null)
        {
            var mainFx = track.Devices.Where(d =>
                !IsMidiEffectType(d.Type)).ToList();
            var midiEffects = track.Devices.Where(d =>
                IsMidiEffectType(d.Type)).ToList();
            var clipFx = selectedClip is { } sceneId ? track.ClipEffectsOf(sceneId) : ImmutableList<DeviceModel>.Empty;
            // Chain order is clip MIDI effects, track MIDI effects, the instrument under id 0,
            // clip audio effects, then track audio effects.
            desired.AddRange(clipFx.Where(d => IsMidiEffectType(d.Type)).Select(d => (d.Id, d.Type)));
            desired.AddRange(midiEffects.Select(d => (d.Id, d.Type)));
            if (instrument is not null) desired.Add((0UL, instrument.Type));
            desired.AddRange(clipFx.Where(d => !IsMidiEffectType(d.Type)).Select(d => (d.Id, d.Type)));
            desired.AddRange(mainFx.Select(d => (d.Id, d.Type)));
        }
        var current = Devices.Select(d => (d.DeviceId, d.Type)).ToList();
        // The rebuild also runs when the order matches but a box's missing flag disagrees with the
        // session or the box reports NeedsRebuild.
        if (treeChanged || !desired.SequenceEqual(current) ||
            Devices.Any(d => d.IsMissing != session.IsDeviceMissing(d.TrackId, d.DeviceId) ||
                d.NeedsRebuild(session, track)))
        {
            // ToDictionary requires each (id, type) pair to be unique among the current boxes.
            var existing = treeChanged ? [] : Devices.ToDictionary(d => (d.DeviceId, d.Type));
            Devices.Clear();
            foreach (var item in desired)
            {
                // desired is empty when track is null, so the loop body only runs with a track and
                // the null-forgiving track! holds.
                if (!existing.TryGetValue(item, out var box) || box.IsMissing != session.IsDeviceMissing(track!.Id, item.Item1) ||
                    box.NeedsRebuild(session, track))
                    box = new DeviceBoxViewModel(this, track!.Id, item.Item1, item.Item2);
                Devices.Add(box);
            }
        }
        // Reused boxes are still refreshed on every Sync, because their values may have changed
        // even when the structure did not.
        foreach (var box in Devices)
        {
            box.Update(track);
            box.RaisePresentation();
            box.RefreshThumbnail();
        }
        RefreshItems();
        if (track is null)
        {
            LatencyText = "";
            return;
        }
        var trackLatency = session.TrackLatency(track.Id);
        var projectLatency = session.ProjectLatency;
        // Max guards the millisecond conversion against a sample rate of zero.
        var rate = Math.Max(1u, session.Engine.SampleRate);
        // For example, at 48000 Hz a project latency of 480 gives "PDC 10.0 ms", and a track
        // latency of 96 adds "Latency 96 smp (2.0 ms)" before it.
        LatencyText = projectLatency == 0 ? ""
            : trackLatency == 0 ? $"PDC {Ms(projectLatency, rate)}"
                : $"Latency {trackLatency} smp ({Ms(trackLatency, rate)}) · PDC {Ms(projectLatency, rate)}";
    }

    /// <summary>
    /// The invariant culture keeps a period as the decimal mark in every locale, with exactly one
    /// decimal digit.
    /// </summary>
    private static string Ms(int samples, uint rate) =>
        (samples * 1000.0 / rate).ToString("0.0",
            System.Globalization.CultureInfo.InvariantCulture) + " ms";

    public void SetInstrument(string? type, string? name = null)
    {
        // Choosing the current type does nothing. A null type is sent as an empty string, the same
        // value Remove uses to clear the instrument.
        if (_trackId is not { } trackId || type == _type) return;
        var payload = new JsonObject
        {
            ["trackId"] = trackId,
            ["type"] = type ?? "",
        };
        if (_owner.IsolateByDefault(type))
            payload["isolated"] = true;
        _owner.Execute("instrument.set", payload);
    }

    /// <summary>Loads an audio file into the selected track's instrument.</summary>
    public void LoadSample(string path)
    {
        if (_trackId is { } trackId)
            _owner.Execute("instrument.loadSample", new JsonObject
            { ["trackId"] = trackId, ["path"] = path });
    }

    /// <summary>
    /// With no index, the payload omits position and leaves placement to the command. When the
    /// command returns a result, its deviceId is read with a null-forgiving index and that device's
    /// editor is opened.
    /// </summary>
    public void AddEffect(string type, int? index = null)
    {
        if (_trackId is not { } trackId) return;
        var payload = new JsonObject { ["trackId"] = trackId, ["type"] = type };
        if (index is { } insertion)
            payload["index"] = insertion;
        if (_owner.IsolateByDefault(type))
            payload["isolated"] = true;
        if (_owner.Execute("device.add", payload) is { } result)
            _owner.ShowAddedDeviceEditor(trackId, result["deviceId"]!.GetValue<ulong>());
    }

    /// <summary>The position among the real effects, which is what device.move's
    /// index refers to - the instrument and the UI's brackets are not in that space.</summary>
    public int EffectIndex(DeviceBoxViewModel box) =>
        Devices.Where(d => d.DeviceId != 0 && d.IsClipEffect == box.IsClipEffect &&
            (!box.IsClipEffect || IsMidiEffectType(d.Type) == IsMidiEffectType(box.Type)))
            .ToList().IndexOf(box);

    /// <summary>Track effects, not counting the instrument or clip effects.</summary>
    public int EffectCount => Devices.Count(d => d.DeviceId != 0 && !d.IsClipEffect);
    /// <summary>
    /// Counts clip effects on both sides of the instrument.
    /// </summary>
    public int ClipEffectCount => Devices.Count(d => d.IsClipEffect);

    /// <summary>Clip effects on the same side of the instrument as the given box.</summary>
    public int ClipEffectCountOf(DeviceBoxViewModel box) => Devices.Count(d =>
        d.IsClipEffect && IsMidiEffectType(d.Type) == IsMidiEffectType(box.Type));

    /// <summary>The selected session clip on the rendered track, if it exists.</summary>
    public (ulong trackId, ulong sceneId)? ClipEffectsTarget
    {
        get
        {
            // When no track is shown, _trackId is null, so no slot can match and the result is
            // null.
            return _owner.SelectedSessionSlot is { } slot && slot.Track == _trackId &&
                _owner.Session.SessionClip(slot.Track, slot.Scene) is not null ? slot : null;
        }
    }

    /// <summary>
    /// Index is in EffectIndex's space. The instrument never moves, and clip effects go through the
    /// session command rather than device.move.
    /// </summary>
    public void MoveEffect(DeviceBoxViewModel box, int index)
    {
        if (box.DeviceId == 0)
            return;
        if (box.IsClipEffect)
        {
            _owner.Execute("session.moveClipEffect", new JsonObject
            {
                ["trackId"] = box.TrackId,
                ["deviceId"] = box.DeviceId,
                ["index"] = index,
            });
            return;
        }
        _owner.Execute("device.move", new JsonObject
        {
            ["trackId"] = box.TrackId,
            ["deviceId"] = box.DeviceId,
            ["index"] = index,
        });
    }

    public void Remove(DeviceBoxViewModel box)
    {
        // A rack controller deletes its rack through its own command, while the instrument box is
        // cleared by setting an empty type.
        if (box.IsRackController)
            box.RackCommand("rack.delete");
        else if (box.DeviceId == 0)
            _owner.Execute("instrument.set", new JsonObject
            { ["trackId"] = box.TrackId, ["type"] = "" });
        else
            _owner.Execute("device.remove", new JsonObject
            { ["trackId"] = box.TrackId, ["deviceId"] = box.DeviceId });
        // Listeners (the plug-in editor windows) drop what belonged to the removed device.
        _owner.Timeline.NotifyDevicesDeleted();
    }

    /// <summary>
    /// The instrument box, with id 0 and not a rack controller, has no bypass here, so nothing is
    /// sent for it. A rack controller's Rack is read with null-forgiving access.
    /// </summary>
    public void ToggleBypass(DeviceBoxViewModel box)
    {
        if (box.IsRackController)
            box.RackCommand("rack.setBypass", new JsonObject { ["bypass"] = !box.Rack!.Bypass });
        else if (box.DeviceId != 0)
            _owner.Execute("device.setBypass", new JsonObject
            { ["trackId"] = box.TrackId, ["deviceId"] = box.DeviceId,
              ["bypass"] = !box.Bypass });
    }

    /// <summary>
    /// Isolated devices get their window through a project command; any other box raises
    /// EditorRequested so the window can build the editor.
    /// </summary>
    public void OpenEditor(DeviceBoxViewModel box)
    {
        if (!box.HasEditor)
            return;
        if (box.IsIsolated)
            Owner.Execute("device.openIsolatedWindow", new JsonObject
            {
                ["trackId"] = box.TrackId,
                ["deviceId"] = box.DeviceId,
            });
        else EditorRequested?.Invoke(this, box);
    }

    /// <summary>Refreshes the displayed parameter values of every plugin device.</summary>
    public void RefreshPluginValues()
    {
        // Only plugin boxes are refreshed.
        foreach (var box in Devices.Where(d => d.IsPlugin))
            box.RefreshValues();
    }

    /// <summary>Groups device commands into one undoable gesture.</summary>
    internal IDisposable BeginGesture(string label) => _owner.BeginGesture(label);

}
