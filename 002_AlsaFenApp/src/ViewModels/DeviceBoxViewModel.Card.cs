using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Modular;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;
using System.Text.Json.Nodes;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;

namespace AlsaFen.App.ViewModels;

/// <summary>One device's panel on a track: its card, its parameters and the
/// commands its controls send.</summary>
public sealed class DeviceBoxViewModel : Infrastructure.ObservableObject, IParamOwner
{
    private readonly DeviceViewModel _chain;
    /// <summary>Whether the project named an isolated plug-in that isn't loaded.</summary>
    private readonly bool _wasPlaceholder;
    /// <summary>Whether the device had an engine slot when the card was built (a deferred plug-in has none yet).</summary>
    private readonly bool _hadSlot;
    private double _modulatorOutput;
    private string _name;
    private bool _bypass;
    public DeviceBoxViewModel(DeviceViewModel chain, ulong trackId, ulong deviceId, string type)
    {
        _chain = chain;
        TrackId = trackId;
        DeviceId = deviceId;
        Type = type;
        var s = chain.Owner.Session;
        IsMissing = s.IsDeviceMissing(trackId, deviceId);
        if (deviceId == 0)
        {
            // Track instrument.
            var instrument = s.Project.FindTrack(trackId)?.Instrument;
            CanIsolate = instrument?.CanIsolate ?? false;
            IsIsolated = instrument?.RunsIsolated ?? false;
        }
        else
        {
            // The master bus is addressed as track 0, so its devices come from Project.Master
            // instead of a track.
            var device = trackId != 0
                ? s.Project.FindTrack(trackId)?.Devices.FirstOrDefault(d => d.Id == deviceId)
                : s.Project.Master.Devices.FirstOrDefault(d => d.Id == deviceId);
            CanIsolate = device?.CanIsolate ?? false;
            IsIsolated = device?.RunsIsolated ?? false;
        }
        // Captured once so NeedsRebuild can tell when a placeholder has since been replaced by the
        // real plug-in, or the other way round.
        _wasPlaceholder = s.IsIsolatedPlaceholder(trackId, deviceId);
        if (IsIsolated)
        {
            // Isolated: the editor and the parameter list come from the copy.
            HasEditor = s.IsolatedHasEditor(trackId, deviceId);
            foreach (var info in s.WithMacroNames(trackId, deviceId, s.DeviceParameters(trackId, deviceId)))
                Parameters.Add(new ParamViewModel(this, info)
                {
                    Formatter = s.DeviceParamFormatter(trackId, deviceId, info.Id),
                });
        }
        else if (!IsMissing)
        {
            var slot = s.DeviceSlot(trackId, deviceId);
            _hadSlot = slot is not null;
            // A device with no engine slot keeps an empty parameter list; HasEditor stays false,
            // so the parameters show by default.
            if (slot is { } realSlot)
            {
                HasEditor = IsPlugin && s.Engine.HasEditor(trackId, realSlot);
                foreach (var info in s.WithMacroNames(trackId, deviceId, s.DeviceParameters(trackId, deviceId)))
                    Parameters.Add(new ParamViewModel(this, info)
                    {
                        Formatter = s.DeviceParamFormatter(trackId, deviceId, info.Id),
                    });
            }
        }
        // Without an editor the parameters are the only surface there is.
        _showParameters = !HasEditor || IsIsolated;
    }

    public ulong TrackId { get; }
    public ulong DeviceId { get; }
    public string Type { get; }
    /// <summary>This device's group, null when it lives
    /// in the flat list.</summary>
    public DeviceRackModel? Rack => Owner.Session.RackOfDevice(TrackId, DeviceId);
    /// <summary>The group's controller knob — the one the track's list shows
    /// openly even with the group folded.</summary>
    public bool IsRackController => Rack?.Id == DeviceId;

    private bool _rackExpanded;
    /// <summary>Opened on its track as its macro column rather than a folded
    /// chip — transient view state, like <see cref="IsCollapsed"/>.</summary>
    public bool RackExpanded
    {
        get => _rackExpanded;
        set { if (Set(ref _rackExpanded, value)) { Raise(nameof(RackFoldIcon)); _chain.RefreshItems(); } }
    }
    public IconKind RackFoldIcon => RackExpanded ? IconKind.ChevronLeft : IconKind.ChevronRight;

    private bool _isSelected;
    /// <summary>Part of the multi-selection — plain, extended or toggled — on
    /// its track. Transient: selection never enters the project.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        internal set => Set(ref _isSelected, value);
    }

    /// <summary>Selects this device; ctrl+ toggles it in the set, shift+ extends
    /// over its track, anything else restarts it.</summary>
    public void Select(bool extend = false, bool toggle = false) => _chain.SelectDevice(this, extend, toggle);

    /// <summary>Makes the selected devices one group, like any audio DAW's
    /// group command.</summary>
    public void GroupSelected() => _chain.GroupSelected();

    /// <summary>Runs a rack operation on this device's group, addressing the
    /// track by id — the track may differ from the session's selection.</summary>
    public void RackCommand(string command, JsonObject? extra = null)
    {
        if (Rack is not { } rack) return;
        var args = extra ?? new JsonObject();
        args["trackId"] = TrackId;
        args["rackId"] = rack.Id;
        Owner.Execute(command, args);
    }

    /// <summary>Whether this device is folded to its narrow chip.
    /// Transient layout — never saved.</summary>
    public bool IsCollapsed => _chain.IsCollapsed(TrackId, DeviceId, Type);
    public bool IsExpanded => !IsCollapsed;
    public double CardMinimumWidth => IsCollapsed ? 28 : 170;

    /// <summary>How wide the panel is: a folded chip is one narrow strip, a
    /// control surface is as wide as its richest page, and the meter-and-knob
    /// cards size themselves to their content. NaN = size to content.</summary>
    public double CardWidth => IsCollapsed ? 28
        : HasEditor ? EditorCardWidth
        : HasCustomLayout ? double.NaN
        : IsArpStep ? 574
        : IsMacroRack ? 334
        : IsModulator ? 414
        : IsCompactEffect ? 254
        : HasParameterPages ? 320
        : double.NaN;
    public double CardMaxWidth => HasCustomLayout || IsSampler ? double.PositiveInfinity : 720;
    /// <summary>Surfaces drawn by <see cref="Views.DevicePanels"/> and shown wholesale.</summary>
    public bool HasCustomLayout => !IsMissing && !IsPlugin && Views.DevicePanels.Supports(Type);
    /// <summary>Modulators show their outputs as a meter grid unless they have
    /// a surface of their own.</summary>
    public bool ShowModulatorGrid => IsModulator && !HasCustomLayout;
    /// <summary>The preview's height: 76 while the parameters show, otherwise
    /// the space the parameter window reported.</summary>
    public double PreviewHeight => ShowParameters ? 76 : _previewSpace;
    /// <summary>The card around the thumbnail keeps the image's aspect at the
    /// preview height plus its chrome, clamped to 170..720.</summary>
    public double EditorCardWidth
    {
        get
        {
            // Until a thumbnail with a usable height exists, and whenever the parameters show, the
            // card keeps a fixed 320 width. The height test also keeps the division below from
            // dividing by zero.
            if (ShowParameters || PluginThumbnail is not { Size.Height: >= 1 } bitmap) return 320;
            // Example: a 400×200 image at a preview height of 150 gives 2 × 146 + 14 = 306, which
            // lies inside 170..720.
            return Math.Clamp(bitmap.Size.Width / bitmap.Size.Height * (PreviewHeight - 4) + PreviewChrome, 170, 720);
        }
    }
    /// <summary>What the card's chrome takes besides the image: the frame, the
    /// padding and the hint line.</summary>
    private const double PreviewChrome = 14;
    private double _previewSpace;

    /// <summary>Fed by the parameter window on load and on every drag; changes
    /// under one pixel are ignored.</summary>
    internal void SetPreviewSpace(double height)
    {
        // Flooring before the comparison keeps sub-pixel jitter from a drag from raising layout
        // changes on every event.
        height = Math.Clamp(Math.Floor(height), 76, 600);
        // The first call on a new card always passes, because _previewSpace starts at 0 and the
        // height is at least 76.
        if (Math.Abs(height - _previewSpace) < 1) return;
        _previewSpace = height;
        Raise(nameof(PreviewHeight));
        Raise(nameof(CardWidth));
    }

    public void ToggleCollapsed() => Owner.Execute("view.device.setCollapsed", new JsonObject
    {
        ["trackId"] = TrackId,
        ["deviceId"] = DeviceId,
        ["collapsed"] = !IsCollapsed,
    });

    internal void RaisePresentation()
    {
        Raise(nameof(IsCollapsed));
        Raise(nameof(IsExpanded));
        Raise(nameof(CardMinimumWidth));
        Raise(nameof(CardWidth));
    }

    /// <summary>
    /// An instrument is either the track's own (device id 0) or a device slot that hosts an
    /// instrument source.
    /// </summary>
    public bool IsInstrument => DeviceId == 0 || Owner.Session.Project.FindTrack(TrackId)?.FindDevice(DeviceId)?.Source is not null;
    public bool IsPlugin => DeviceTypes.IsPlugin(Type);

    /// <summary>Set when the track names this device but it couldn't be loaded.
    /// The panel stays: the parameters are still in the project and will wake
    /// up when the plugin does.</summary>
    public bool IsMissing { get; }

    /// <summary>The host can run this one instance in its own process
    /// (<c>DeviceModel.CanIsolate</c>).</summary>
    public bool CanIsolate { get; }
    public bool IsIsolated { get; }

    /// <summary>This instance's own status (crash detection, #1043). Shown so
    /// a silent track is explainable: a crashed effect reads as "process
    /// stopped" here, and clicking the banner restarts it.</summary>
    public IsolationStatus? Isolation => IsIsolated ? Owner.Session.DeviceIsolation(TrackId, DeviceId) : null;
    public bool IsIsolationRunning => Isolation?.State == IsolationState.Running;
    public bool IsCrashed => Isolation?.State == IsolationState.Crashed;
    public string IsolationText => Isolation switch
    {
        null => "",
        { State: IsolationState.Starting } => "Separate process: starting…",
        { State: IsolationState.Running, ProcessId: var pid } => $"Separate process (pid {pid})",
        { Error: var error } => "Separate process stopped: " + error,
    };
    public string IsolationHint => IsIsolated
        ? $"{IsolationText}. A crash does not stop GAS Music Studio; the track then plays without this effect. Click to restart the process."
        : "";

    /// <summary>Moves this instance into its own process, or back (context
    /// menu and the toggle in the panel — one command, one place of truth).</summary>
    public void ToggleIsolation() => Owner.Execute("device.setIsolated", new JsonObject
    {
        ["trackId"] = TrackId,
        ["deviceId"] = DeviceId,
        ["enabled"] = !IsIsolated,
    });

    /// <summary>Whether this plug-in type is trusted, per format.</summary>
    public bool IsTrusted => Owner.IsPluginTrusted(Type);

    public void ToggleTrusted() => Owner.Execute(
        "preferences.setPluginTrusted", new JsonObject { ["type"] = Type, ["enabled"] = !IsTrusted });

    /// <summary>A plug-in that is listed as its state rather than
    /// loaded: opening it would be the crash the listing exists to prevent.</summary>
    public bool IsLoading => !IsIsolated && _wasPlaceholder && DeviceTypes.IsPlugin(Type);

    /// <summary>Starts this instance up again (context menu; a crashed
    /// effect's banner is a button too).</summary>
    public void RestartIsolation() => Owner.Execute("device.restartIsolated", new JsonObject
    {
        ["trackId"] = TrackId,
        ["deviceId"] = DeviceId,
    });

    /// <summary>Whether the session's device no longer matches this card: the
    /// project was loaded under it (undo included) in the same window, which
    /// does not reload the panel. A device no longer on the track needs none.</summary>
    internal bool NeedsRebuild(DawSession session, TrackModel track)
    {
        // The track instrument has no device entry, so a null device is expected only when
        // DeviceId is 0.
        var device = DeviceId == 0 ? null : track.Devices.FirstOrDefault(d => d.Id == DeviceId);
        // A device that left the track is dropped by the chain, not rebuilt, so it needs no
        // rebuild here.
        if (DeviceId != 0 && device is null) return false;
        var runsIsolated = DeviceId == 0
            ? track.Instrument?.RunsIsolated ?? false
            : device!.RunsIsolated;
        if (runsIsolated != IsIsolated) return true;
        if (session.IsIsolatedPlaceholder(TrackId, DeviceId) != _wasPlaceholder) return true;
        // A plug-in whose deferred load has since given it a slot now has its editor and parameters.
        if (!IsIsolated && !IsMissing && !_hadSlot && session.DeviceSlot(TrackId, DeviceId) is not null) return true;
        // An isolated device whose parameter list was empty at build time but is now filled has
        // finished starting up, and its card must be rebuilt to show the list.
        if (IsIsolated && (HasEditor != session.IsolatedHasEditor(TrackId, DeviceId) || (Parameters.Count == 0 && session.DeviceParameters(TrackId, DeviceId).Count > 0)))
            return true;
        // Same plug-in, different surface: a modular device's
        // parameters are its own after a load, and the open panel still shows
        // the old ones until it is rebuilt.
        return ModularCatalog.IsModular(Type)
            && !Parameters.Select(p => (p.Info.Id, p.Info.Name)).SequenceEqual(session.DeviceParameters(TrackId, DeviceId).Select(p => (p.Id, p.Name)));
    }
    public bool ShowPluginPreview => HasEditor && !IsIsolated && !ShowParameters;
    /// <summary>True when the plug-in has a window at all.</summary>
    public bool HasEditor { get; }

    /// <summary>The device's editor, as reported by the plug-in about its own
    /// surface. Absent before the device ever ran, or after the cache
    /// was cleared.</summary>
    public Bitmap? PluginThumbnail => Owner.PluginThumbnails.Get(Owner.Session.ProjectGeneration, TrackId, DeviceId, Type);
    public bool HasPluginThumbnail => PluginThumbnail is not null;
    /// <summary>A device with an editor but without a surface in the store:
    /// the preview shows its hint line while the refresher catches up.</summary>
    public bool NeedsPluginThumbnail => HasEditor && !HasPluginThumbnail;

    /// <summary>A new snapshot: the image and the card's width follow it.</summary>
    internal void RefreshThumbnail()
    {
        Raise(nameof(PluginThumbnail));
        Raise(nameof(HasPluginThumbnail));
        Raise(nameof(NeedsPluginThumbnail));
        Raise(nameof(CardWidth));
    }

    /// <summary>Whether the host's parameter controls show instead of the
    /// plug-in's editor preview.</summary>
    private bool _showParameters;

    public bool CanToggleParameters => HasEditor && Parameters.Count > 0;

    /// <summary>The parameter window's tab; null opens on PARAMS. Transient
    /// view state.</summary>
    private int? _panelSelection;
    public int? PanelSelection
    {
        get => _panelSelection;
        set => Set(ref _panelSelection, value);
    }
    private int _panelLayout;
    /// <summary>Bumped whenever the panels showing this device change, so
    /// whatever draws from them redraws.</summary>
    public int PanelLayout => _panelLayout;

    internal void RaisePanelLayout()
    {
        _panelLayout++;
        Raise(nameof(PanelLayout));
    }

    /// <summary>The device's panels currently on screen, each reporting what
    /// it shows.</summary>
    private readonly List<Func<IEnumerable<string>>> _panelsInView = new();
    internal void AddPanelInView(Func<IEnumerable<string>> shown)
    {
        _panelsInView.Add(shown);
        RaisePanelLayout();
    }

    internal void RemovePanelInView(Func<IEnumerable<string>> shown)
    {
        if (_panelsInView.Remove(shown)) RaisePanelLayout();
    }

    /// <summary>
    /// Null, rather than an empty set, means that no panel is open, so callers can tell "nothing on
    /// screen" apart from "panels showing nothing".
    /// </summary>
    public IReadOnlySet<string>? ShownByPanelsInView =>
        _panelsInView.Count == 0 ? null : _panelsInView.SelectMany(p => p()).ToHashSet(StringComparer.Ordinal);

    public bool ShowParameters
    {
        get => _showParameters;
        set
        {
            if (Set(ref _showParameters, value))
            {
                Raise(nameof(PreviewHeight));
                Raise(nameof(ShowPluginPreview));
                Raise(nameof(CardWidth));
                Raise(nameof(ShowRegularParameters));
                Raise(nameof(ShowParameterPager));
            }
        }
    }

    public void ToggleParameters() => ShowParameters = !ShowParameters;

    /// <summary>The device's own generic controls, shown when the parameters
    /// are up and no dedicated surface draws them.</summary>
    public bool ShowRegularParameters => ShowParameters && !IsModulator && !IsSampler && !HasCustomLayout;
    public bool CanBypass => DeviceId != 0;
    (ulong, ulong)? IParamOwner.ParamDevice => (TrackId, DeviceId);
    DawSession IParamOwner.ParamSession => Owner.Session;

    internal MainViewModel Owner => _chain.Owner;
    public bool IsMacroRack => Type == "macros";
    /// <summary>The eight knob names, settable; picker rows read their entry.</summary>
    public IReadOnlyList<string> MacroNames => Enumerable.Range(0, 8)
        .Select(i => Owner.Session.MacroNameOf(TrackId, DeviceId, i)).ToArray();
    /// <summary>The window's macro knobs — the eight plain parameters, shown
    /// through the generic knob view of the parameter window.</summary>
    public IReadOnlyList<ParamViewModel> MacroKnobs => Parameters;

    /// <summary>The macro knobs carry their stored names, or the default name
    /// where none is stored.</summary>
    private void RefreshMacroNames()
    {
        if (!IsMacroRack) return;
        var names = Owner.Session.MacroNamesOf(TrackId, DeviceId);
        var changed = false;
        foreach (var parameter in Parameters)
            if (MacroDependencies.OutputOf(parameter.Info.Id) is { } i && i < 8)
                changed |= parameter.Rename(
                    names is not null && i < names.Count && names[i].Length > 0 ? names[i] : DeviceRackModel.DefaultMacroName(i));
        if (changed) Raise(nameof(MacroNames));
    }
    /// <summary>Which macro the picker shows — and then maps to.</summary>
    public int SelectedMacro
    {
        get => _selectedMacro;
        set
        {
            // The value is clamped to the eight macros 0..7, so any out-of-range value selects the
            // nearest end.
            if (Set(ref _selectedMacro, Math.Clamp(value, 0, 7)))
            {
                // A mapping in progress belongs to the macro it started on.
                if (IsMapping) Owner.ModulationMapSource = null;
                UpdateMappings();
                RefreshModulation();
            }
        }
    }

    private int _selectedMacro;
    public bool IsLfo => Type == "lfo";
    /// <summary>The polyphonic <c>cv_in</c> ("CV To Poly"): up to 16 CV lanes
    /// driving per-voice voltage sources.</summary>
    public bool IsCvIn => Type == "cvin";
    public bool IsArpStep => Type == "arpstep";
    public int StepPage { get => _stepPage; set { if (Set(ref _stepPage, Math.Clamp(value, 0, 1))) { RefreshVisibleParameters(); Raise(nameof(StepNotesPage)); Raise(nameof(StepTimingPage)); } } }
    private int _stepPage;
    public bool StepNotesPage => StepPage == 0;
    public bool StepTimingPage => StepPage == 1;
    /// <summary>The wave display, for modulators other than the step
    /// devices and macros.</summary>
    public bool ShowModulatorWave => IsModulator && !IsArpStep && !IsMacroRack && Type != "stepseq";
    /// <summary>Loads a step sequencer pattern in place, as one undo entry.</summary>
    public void ApplyStepPreset(string preset) => Owner.Execute("sequencer.applyPreset", new JsonObject
    {
        ["trackId"] = TrackId,
        ["deviceId"] = DeviceId,
        ["preset"] = preset,
    });
    /// <summary>Modulators with an output and mapping rows.</summary>
    public bool IsModulator => DeviceTypes.IsModulator(Type);
    public ObservableCollection<ModulationRowViewModel> Mappings { get; } = new();
    public bool HasMappings => Mappings.Count > 0;
    /// <summary>The live output level.</summary>
    public double ModulatorOutput
    {
        get => _modulatorOutput;
        private set { if (Set(ref _modulatorOutput, value)) Raise(nameof(OutputPosition)); }
    }

    /// <summary>A macro's output is already 0..1; every other modulator is
    /// −1..1 and its output is drawn from a centre line.</summary>
    public double OutputPosition => IsMacroRack ? ModulatorOutput : (ModulatorOutput + 1) / 2;

    public bool IsMapping
    {
        // Mapping is in progress only while the owner's map source is this exact track and device
        // pair.
        get => Owner.ModulationMapSource is (var t, var d) && t == TrackId && d == DeviceId;
    }

    public void ToggleMap()
    {
        // The macro number is stored before the source is set, so a mapping that starts here
        // already knows its macro.
        Owner.ModulationMapOutput = SelectedMacro;
        Owner.ModulationMapSource = IsMapping ? null : (TrackId, DeviceId);
    }

    /// <summary>Maps this modulator — for a macro rack, its picked macro — to a
    /// parameter of another device.</summary>
    public void MapTo(ulong trackId, ulong deviceId, string paramId)
    {
        var args = new JsonObject
        {
            ["sourceTrackId"] = TrackId,
            ["sourceDeviceId"] = DeviceId,
            ["targetTrackId"] = trackId,
            ["targetDeviceId"] = deviceId,
            ["param"] = paramId,
        };
        // The command counts macros from 1, while SelectedMacro counts from 0.
        if (IsMacroRack) args["macro"] = SelectedMacro + 1;
        Owner.Execute(IsMacroRack ? "macro.map" : "modulation.map", args);
    }

    internal void RaiseMapping() => Raise(nameof(IsMapping));

    /// <summary>Samplers and drum racks hot-swap samples; other devices with
    /// presets hot-swap presets.</summary>
    public bool IsSampleHotSwap => IsSampler || IsDrumRack;
    public bool CanHotSwap => IsSampleHotSwap || HasPresets;
    /// <summary>
    /// A sampler hot-swaps samples, never presets, but a drum rack takes both: single samples go to
    /// a pad and kits replace all pads.
    /// </summary>
    public bool HotSwapsPresetsOf(string type) => HasPresets && Type == type && (!IsSampleHotSwap || IsDrumRack);
    public string HotSwapHint => IsDrumRack
        ? "Hot-swap: while on, samples you select in the browser go to the selected pad and kits replace all pads. Esc ends."
        : IsSampleHotSwap
            ? "Hot-swap: while on, samples you select in the browser load into this instrument and play through it. Esc ends."
            : "Hot-swap: while on, presets you select in the browser load into this device. Esc ends.";

    public bool AcceptsSidechain => !IsMissing && !IsPlugin && !ChannelModel.IsChannelDevice(DeviceId)
        && DeviceTypes.AcceptsSidechain(Type) && (DeviceId != 0 || TrackId != 0);

    public SidechainModel? Sidechain
    {
        get
        {
            if (!AcceptsSidechain) return null;
            var project = Owner.Session.Project;
            if (DeviceId == 0) return project.FindTrack(TrackId)?.Instrument?.Sidechain;
            var device = TrackId != 0
                ? project.FindTrack(TrackId)?.FindDevice(DeviceId)
                : project.Master.FindDevice(DeviceId);
            return device?.Sidechain;
        }
    }

    /// <summary>Every other track, as a sidechain source.</summary>
    public IReadOnlyList<(ulong Id, string Name)> SidechainSources =>
        [.. Owner.Session.Project.Tracks.Where(t => t.Id != TrackId).Select(t => (t.Id, t.Name))];

    private bool _sidechainExpanded;
    public bool SidechainExpanded
    {
        // An existing sidechain always stays expanded, whatever the user last chose.
        get => _sidechainExpanded || Sidechain is not null;
        set { if (Set(ref _sidechainExpanded, value)) Raise(nameof(Sidechain)); }
    }

    public string SidechainSourceName => Sidechain is { } sidechain
        ? Owner.Session.Project.FindTrack(sidechain.SourceTrackId)?.Name ?? "Missing track"
        : "No Sidechain";

    public void SetSidechain(ulong sourceTrackId, SidechainPoint point, double gainDb) => Owner.Execute("device.setSidechain", new JsonObject
    {
        ["trackId"] = TrackId,
        ["deviceId"] = DeviceId,
        ["sourceTrackId"] = sourceTrackId,
        ["point"] = point switch
        {
            SidechainPoint.PreFx => "preFx",
            SidechainPoint.PostMixer => "postMixer",
            _ => "postFx",
        },
        ["gain"] = gainDb,
    });

    public bool AcceptsMidiFrom => !IsMissing && !IsPlugin && !IsClipEffect && TrackId != 0 && DeviceId != 0
        && !ChannelModel.IsChannelDevice(DeviceId) && DeviceTypes.AcceptsMidiFrom(Type);

    /// <summary>The track whose MIDI this device reads; null reads its own.</summary>
    public ulong? MidiFrom => AcceptsMidiFrom ? Owner.Session.Project.FindTrack(TrackId)?.FindDevice(DeviceId)?.MidiFrom : null;

    /// <summary>Every other MIDI track, as a source.</summary>
    public IReadOnlyList<(ulong Id, string Name)> MidiFromSources =>
        [.. Owner.Session.Project.Tracks.Where(t => t.Id != TrackId && t.Type == TrackType.Midi).Select(t => (t.Id, t.Name))];

    public string MidiFromName => MidiFrom is { } source
        ? Owner.Session.Project.FindTrack(source)?.Name ?? "Missing track"
        : "Own Track";

    public void SetMidiFrom(ulong sourceTrackId)
    {
        // The route change and the mode change below share one gesture, so a single undo reverts
        // both.
        using (BeginGesture(sourceTrackId == 0 ? "Remove MIDI From" : "Set MIDI From"))
        {
            Owner.Execute("device.setMidiFrom", new JsonObject
            {
                ["trackId"] = TrackId,
                ["deviceId"] = DeviceId,
                ["sourceTrackId"] = sourceTrackId,
            });
            // A device fed from another track switches to the mode that reads it,
            // within the same undo entry.
            if (sourceTrackId != 0 && DeviceTypes.MidiModeOf(Type) is { } midiMode
                && Param(midiMode.Item1) is { } parameter && Math.Abs(parameter.Value - midiMode.Item2) > 0.5)
                parameter.SetValue(midiMode.Item2);
        }
    }

    public bool HasPresets => !IsMissing && !IsPlugin && !ChannelModel.IsChannelDevice(DeviceId);

    public IReadOnlyList<DevicePreset> Presets => HasPresets ? Owner.Session.PresetsFor(Type) : Array.Empty<DevicePreset>();

    public void ApplyPreset(string id) => Owner.Execute("device.applyPreset", new JsonObject
    {
        ["trackId"] = TrackId,
        ["deviceId"] = DeviceId,
        ["preset"] = id,
    });

    public DevicePreset? TempoPreset => HasPresets ? Owner.Session.TempoPresetOf(TrackId, DeviceId) : null;

    /// <summary>Sets the exciter from what it heard; without a result its LEARN
    /// switch goes back off.</summary>
    public void AutoSetExciter()
    {
        var summary = Owner.Execute("device.exciterAutoSet", new JsonObject
        {
            ["trackId"] = TrackId,
            ["deviceId"] = DeviceId,
        })?["summary"]?.GetValue<string>();
        // A result from the command is shown and ends here. Without one, LEARN is switched off,
        // which stops RefreshModulation from calling this again on every learn pulse.
        if (summary is not null)
        {
            Owner.InfoText = "Exciter Auto Set: " + summary;
            return;
        }
        if (Param("learn") is { Value: >= 0.5 } learn) learn.SetValue(0);
    }

    /// <summary>Aligns the phase from the last measurement; without one its
    /// ALIGN switch goes back off.</summary>
    public void AutoAlignPhase()
    {
        var result = Owner.Execute("device.phaseAlignAuto", new JsonObject
        {
            ["trackId"] = TrackId,
            ["deviceId"] = DeviceId,
        });
        if (result is not null)
        {
            Owner.InfoText = string.Create(CultureInfo.InvariantCulture,
                $"Phase Align: delay {result["delay"]!.GetValue<double>():+0.00;-0.00} ms, phase {result["phase"]!.GetValue<double>():+0;-0}°, correlation {result["before"]!.GetValue<double>():0.00} → {result["after"]!.GetValue<double>():0.00}");
            return;
        }
        // This mirrors AutoSetExciter: without a result the ALIGN switch is turned off, so
        // alignment is not retried on every measurement.
        if (Param("align") is { Value: >= 0.5 } align) align.SetValue(0);
    }

    public void ResyncTempo() => Owner.Execute("device.resyncTempo", new JsonObject
    {
        ["trackId"] = TrackId,
        ["deviceId"] = DeviceId,
    });

    /// <summary>Saves the device's settings as a preset; returns its id.</summary>
    public string? SavePreset(string name) => Owner.Execute("device.savePreset", new JsonObject
    {
        ["trackId"] = TrackId,
        ["deviceId"] = DeviceId,
        ["name"] = name,
    })?["id"]?.GetValue<string>();

    public void DeletePreset(string id) => Owner.Execute("device.deletePreset", new JsonObject
    {
        ["type"] = Type,
        ["preset"] = id,
    });

    public bool IsHotSwap => Owner.HotSwap == this;

    public void ToggleHotSwap() => Owner.HotSwap = IsHotSwap ? null : this;

    internal void RaiseHotSwap() => Raise(nameof(IsHotSwap));

    /// <summary>Loads a browsed sample into the selected pad or the instrument
    /// and auditions it once.</summary>
    public void HotSwapLoad(string path)
    {
        if (IsDrumRack)
            Owner.Execute(DeviceId == 0 ? "drumrack.loadPad" : "device.loadInstrumentPad", SourceArgs(new JsonObject
            {
                ["trackId"] = TrackId,
                ["pad"] = SelectedPad,
                ["path"] = path,
            }));
        else
            Owner.Execute(DeviceId == 0 ? "instrument.loadSample" : "device.loadInstrumentSample", SourceArgs(new JsonObject
            {
                ["trackId"] = TrackId,
                ["path"] = path,
            }));
        if (DeviceId == 0) Owner.AutoNameAfterSampleAsync(TrackId, path);
        // Drum pads start at MIDI note 36, so pad 3 sounds note 39. A sampler plays its root note,
        // or 60 when that parameter is missing.
        var note = IsDrumRack ? 36 + SelectedPad : (int)Math.Round(Param("root_note")?.Value ?? 60);
        var session = Owner.Session;
        // Notes go to the selected track, so the track is selected first, or the audition would
        // sound elsewhere.
        if (session.SelectedTrackId != TrackId) session.SelectTrack(TrackId);
        session.SendNote(note, 110);
        // The note-off follows 600 ms later on the UI thread, so the audition has a fixed length
        // and no key has to be released.
        DispatcherTimer.RunOnce(() => session.SendNote(note, 0), TimeSpan.FromMilliseconds(600));
    }

    /// <summary>The mapping rows follow the modulator's links — for a macro
    /// rack, the picked macro's — with their targets, depths and ranges.</summary>
    internal void UpdateMappings()
    {
        if (!IsModulator) return;
        RefreshMacroNames();
        var s = Owner.Session;
        var links = s.ModulationsFrom(TrackId, DeviceId).Where(m => !IsMacroRack || m.SourceOutput == SelectedMacro).ToList();
        // The rows are rebuilt only when the set or order of links changes, so existing rows, and
        // any edit in progress on them, survive a value-only refresh.
        if (!links.Select(m => m.Id).SequenceEqual(Mappings.Select(m => m.Id)))
        {
            Mappings.Clear();
            foreach (var link in links) Mappings.Add(new ModulationRowViewModel(this, link.Id));
            Raise(nameof(HasMappings));
        }
        // The rows and links line up one to one here, because the id sequences were just made
        // equal.
        foreach (var (row, link) in Mappings.Zip(links))
        {
            row.Target = s.ModulationTargetLabel(link);
            // Example: a depth of 0.3456 shows as 34.6 percent.
            row.DepthPercent = Math.Round(link.Depth * 100, 1);
            // Only macro rows show a range, and only while the target parameter can still be
            // found.
            if (IsMacroRack && s.DeviceParameters(link.TargetTrackId, link.TargetDeviceId).FirstOrDefault(p => p.Id == link.Param) is { } info)
                row.UpdateRange(link, info);
        }
    }

    /// <summary>The live phase in cycles 0..1 for gauging sync offset; NaN when
    /// the device has no readable phase (envelopes, macros).</summary>
    public double ModulatorPhase { get; private set; } = double.NaN;
    /// <summary>Recent outputs, a circular buffer the renderer draws from.</summary>
    public float[] OutputHistory { get; } = new float[96];
    public int OutputHistoryStart { get; private set; }

    /// <summary>Raised on each frame of live values read off the engine.</summary>
    public event EventHandler? ModulationFrame;

    /// <summary>Effects with a live meter: their first output is the level,
    /// their second the input.</summary>
    public bool HasLiveMeter => Type is "compressor" or "autofilter" or "beatrepeat" or "gate" or "glue" or "limiter"
        or "autopan" or "phaser" or "bufferstutter" or "amp" or "freqshift";

    /// <summary>How many live outputs a device's own surface reads.</summary>
    public int LiveOutputCount => Type switch
    {
        "multiband" => 9,
        "vocoder" => 40,
        "spectrum" => 128,
        "tuner" => 3,
        "cvclockin" => 3,
        "cvtriggers" => 8,
        "cvpoly" => 8,
        "cvcalibrator" => 5,
        "cvquantizer" => 2,
        "cvtomidi" => 2,
        "drumbuss" => 3,
        "pitchshifter" => 1,
        "harmonizer" => 5,
        "tape" => 6,
        "transient" => 12,
        "clipper" => 3,
        "limiter" => 4,
        "maximizer" => 8,
        "linmultiband" => 11,
        "spacer" => 64,
        "doubler" => 8,
        "multitap" => 3,
        "kick" => 3,
        "psybass" => 6,
        "acidline" => 3,
        "kbcheck" => 133,
        "looper" => 140,
        "furnace" => 102,
        "cvseq" => 4,
        "euclid" => 8,
        "turing" => 3,
        "polyarp" => 3,
        "loudnessmeter" => 545,
        "ott" => 9,
        "volumeshaper" => 10,
        "envfilter" => 5,
        "dynamiceq" => 146,
        "masteringeq" => 386,
        "matcheq" => 388,
        "stereoimager" => 1176,
        "spectraltime" => 130,
        "spectralres" => 136,
        "physres" => 39,
        "granular" => 230,
        "strata" => 136,
        "bassharmonics" => 130,
        "exciter" => 210,
        "riser" => 9,
        "vintagecomp" => 4,
        "pitchcorrect" => 4,
        "phasealign" => 7,
        "mixspace" => 7,
        "transposestretch" => 135,
        _ => 0,
    };

    private double[]? _liveOutputs;
    /// <summary>
    /// Built lazily with NaN for "no value yet". The length is fixed at the first read, which works
    /// because Type never changes.
    /// </summary>
    public IReadOnlyList<double> LiveOutputs => _liveOutputs ??= Enumerable.Repeat(double.NaN, LiveOutputCount).ToArray();

    public double MeterValue { get; private set; }
    public double MeterInput { get; private set; }
    public double MeterPhase { get; private set; } = double.NaN;

    /// <summary>One frame of the device's live values: meters, the surface's
    /// outputs, the modulator's output and the modulated parameter values.</summary>
    internal void RefreshModulation()
    {
        var s = Owner.Session;
        // The device's own meter display drives off this.
        if (HasLiveMeter && s.ModulatorOutput(TrackId, DeviceId, 0) is { } reduction)
        {
            MeterValue = reduction;
            MeterInput = s.ModulatorOutput(TrackId, DeviceId, 1) ?? 0;
            MeterPhase = s.ModulatorPhase(TrackId, DeviceId) ?? double.NaN;
            ModulationFrame?.Invoke(this, EventArgs.Empty);
        }
        // Bespoke panels sample the same numbers at the bus rate.
        if (LiveOutputCount > 0 && !IsMissing)
        {
            // The cast gets a writable view of the array that LiveOutputs created, so it is filled
            // in place without allocating each frame.
            var outputs = (double[])LiveOutputs;
            for (var i = 0; i < outputs.Length; i++) outputs[i] = s.ModulatorOutput(TrackId, DeviceId, i) ?? double.NaN;
            ModulationFrame?.Invoke(this, EventArgs.Empty);
            // While the exciter's LEARN switch is on, each learn pulse sets it
            // automatically.
            if (Type == "exciter" && Param("learn") is { Value: >= 0.5 } && outputs[140] >= 1)
                AutoSetExciter();
            // Phase Align aligns on each measurement while its ALIGN switch is on.
            if (Type == "phasealign" && Param("align") is { Value: >= 0.5 } && outputs[2] >= 1)
                AutoAlignPhase();
        }
        // A macro rack reads the output of its picked macro; every other modulator reads output 0.
        if (IsModulator && s.ModulatorOutput(TrackId, DeviceId, IsMacroRack ? SelectedMacro : 0) is { } value)
        {
            ModulatorOutput = value;
            ModulatorPhase = s.ModulatorPhase(TrackId, DeviceId) ?? double.NaN;
            OutputHistory[OutputHistoryStart] = (float)value;
            // The index wraps at 96 and then points at the oldest sample, which is where the
            // renderer starts reading.
            OutputHistoryStart = (OutputHistoryStart + 1) % OutputHistory.Length;
            ModulationFrame?.Invoke(this, EventArgs.Empty);
        }
        foreach (var parameter in Parameters)
        {
            // A parameter shows a modulated value while it has a link or
            // session automation drives it.
            parameter.ModulatedValue = s.ModulationsOf(TrackId, DeviceId, parameter.Info.Id).Count == 0
                && !s.IsSessionAutomationActive(TrackId, AutomationTarget.Device(DeviceId, parameter.Info.Id))
                    ? null : s.ModulatedValue(TrackId, DeviceId, parameter.Info.Id);
        }
    }

    /// <summary>Drum machines get the 16-pad editor instead of knob panels.</summary>
    public bool IsDrumRack => Type == "drumrack";
    public ObservableCollection<PadViewModel> Pads { get; } = new();
    /// <summary>The pad the editor's knob panels edit (select a pad and
    /// its own synth's knobs appear).</summary>
    public int SelectedPad
    {
        get => _selectedPad;
        set
        {
            // Indexes outside the 16 pads, and reselecting the current pad, are both ignored.
            if (value < 0 || value >= 16 || !Set(ref _selectedPad, value)) return;
            foreach (var pad in Pads) pad.IsSelected = pad.Index == value;
            RefreshVisibleParameters();
        }
    }
    private int _selectedPad;
    public ObservableCollection<ParamViewModel> VisibleParameters { get; } = new();
    public bool IsCompactEffect => !IsInstrument;
    public int ModulatorColumns => IsArpStep ? 7 : IsMacroRack ? 4 : 5;
    /// <summary>How many parameters one page shows.</summary>
    private int ParameterPageSize => IsMacroRack ? 8 : IsModulator ? 5 : HasEditor || IsInstrument ? 8 : 9;
    private bool HasParameterPages => !IsArpStep && !IsMacroRack && !HasCustomLayout && !IsSampler && !IsDrumRack;
    /// <summary>
    /// This is a ceiling division with at least one page: for example 17 parameters at 8 per page
    /// make 3 pages, and 0 parameters make 1.
    /// </summary>
    public int ParameterPageCount => HasParameterPages ? Math.Max(1, (OrderedParameters().Count + ParameterPageSize - 1) / ParameterPageSize) : 1;
    public int ParameterPage
    {
        get => _parameterPage;
        // The page is clamped to the current page count, which changes with sync switches and the
        // selected pad.
        set { if (Set(ref _parameterPage, Math.Clamp(value, 0, ParameterPageCount - 1))) RefreshVisibleParameters(); }
    }
    public string ParameterPageText => $"{ParameterPage + 1} / {ParameterPageCount}";
    public bool ShowParameterPager => ShowParameters && ParameterPageCount > 1;
    public bool CanPreviousParameterPage => ParameterPage > 0;
    public bool CanNextParameterPage => ParameterPage + 1 < ParameterPageCount;
    private int _parameterPage;
    private int _samplerPage;
    public int SamplerPage
    {
        get => _samplerPage;
        set
        {
            if (!Set(ref _samplerPage, Math.Clamp(value, 0, 3))) return;
            RefreshVisibleParameters();
            Raise(nameof(ShowSamplerWave));
            Raise(nameof(ShowSamplerEnvelope));
            Raise(nameof(SamplePage));
            Raise(nameof(PitchPage));
            Raise(nameof(FilterPage));
            Raise(nameof(AmplitudePage));
        }
    }
    public bool SamplePage => SamplerPage == 0;
    public bool PitchPage => SamplerPage == 1;
    public bool FilterPage => SamplerPage == 2;
    public bool AmplitudePage => SamplerPage == 3;
    public bool ShowSamplerWave => IsSampler && SamplePage;
    public bool ShowSamplerEnvelope => IsSampler && !SamplePage;
    private static readonly string[][] StepOrder =
    [
        ["mode", "root", "scale", "direction", "octaves", "transpose", "latch"],
        ["rate", "length", "gate", "swing", "ratchet", "amount"],
    ];
    // The LFO's order, one page.
    private static readonly string[] LfoOrder =
    ["shape", "skew", "steps", "jitter", "smooth", "bipolar", "cv_out", "rate", "sync_rate", "sync", "amount", "offset", "phase", "cv_range"];

    /// <summary>A sampler's controls in four families, each filling one device
    /// window: sample and loop, pitch, filter, amplitude. Slice rows
    /// join the first page while a layout is sampled.</summary>
    private static readonly string[][] SamplerOrder =
    [
        ["start", "end", "reverse", "loop_on", "loop_start", "loop_end", "loop_mode", "loop_crossfade", "loop_xfade_curve", "loop_sustain", "slice_base", "slice_play"],
        ["root_note", "transpose", "fine", "key_track", "bend_range", "pitch_env", "p_attack", "p_decay", "p_sustain", "p_release"],
        ["filter_on", "filter_type", "cutoff", "resonance", "filter_env", "filter_key", "filter_vel", "f_attack", "f_decay", "f_sustain", "f_release"],
        ["volume", "pan", "vel_sens", "voices", "attack", "decay", "sustain", "release"],
    ];
    private static readonly Dictionary<string, (string Switch, string On, string Off)> SyncPairs = new()
    {
        ["echo"] = ("sync", "time", "division"),
        ["phaser"] = ("sync", "rate", "division"),
        ["autopan"] = ("sync", "rate", "division"),
        ["shaper"] = ("sync", "rate", "division"),
        ["randomsh"] = ("sync", "rate", "division"),
        ["autofilter"] = ("lfo_sync", "lfo_rate", "lfo_division"),
        ["bufferstutter"] = ("sync", "buffer_ms", "division"),
        ["graindelay"] = ("sync", "time", "division"),
        ["freqshift"] = ("lfo_sync", "lfo_rate", "lfo_division"),
        ["wavetable"] = ("lfo_sync", "lfo_rate", "lfo_division"),
    };
    private static readonly string[] SliceFields = ["gain", "pitch", "pan", "rev"];
    private List<ParamViewModel> OrderedParameters()
    {
        // The LFO shows its free rate or its synced rate, whichever is in use.
        var sync = Type == "lfo" && Param("sync") is { IsOn: true };
        if (IsDrumRack)
            // The selected pad's synth replaces its sample knobs.
            return Parameters.Where(p => !p.Info.Id.StartsWith('p') || !char.IsDigit(p.Info.Id[1]) || IsSelectedPadParam(p.Info.Id)).ToList();
        if (Type == "lfo")
            return LfoOrder.Where(id => id != (sync ? "rate" : "sync_rate")).Select(Param).OfType<ParamViewModel>().ToList();
        if (IsArpStep)
            return StepOrder[StepPage].Select(Param).OfType<ParamViewModel>().ToList();
        if (IsSampler)
        {
            // The slice rows share the first window with the sampler's
            // own controls.
            var rows = SamplerOrder[SamplerPage].Where(id => (!id.StartsWith("slice_", StringComparison.Ordinal) || IsSlice)
                    && (!id.StartsWith("loop_", StringComparison.Ordinal) || !IsSlice)).Concat(SelectedSliceParamIds);
            return rows.Select(Param).OfType<ParamViewModel>().ToList();
        }
        if (Type == "delay") return Parameters.Where(p => p.Info.Id != (Param("sync") is { IsOn: true } ? "time" : "division")).ToList();
        if (Type == "notelength") return Parameters.Where(p => p.Info.Id != (Param("sync") is { IsOn: true } ? "length" : "division")).ToList();
        if (Type is "chorus" or "flanger") return Parameters.Where(p => p.Info.Id != (Param("sync") is { IsOn: true } ? "rate" : "division")).ToList();
        return SyncPairs.TryGetValue(Type, out var pair)
            ? Parameters.Where(p => p.Info.Id != (Param(pair.Switch) is { IsOn: true } ? pair.On : pair.Off)).ToList()
            : Parameters.ToList();
    }
    /// <summary>The selected pad's own synth parameters (<c>p{n}_sy_…</c>),
    /// shown in place of its sample knobs.</summary>
    private bool IsSelectedPadParam(string id)
    {
        // Pad parameter ids count from 1, so pad index 0 uses the prefix "p1_".
        var prefix = $"p{_selectedPad + 1}_";
        if (!id.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var field = id[prefix.Length..];
        return Pads.FirstOrDefault(p => p.Index == _selectedPad)?.Synth is null
            ? !field.StartsWith("sy_", StringComparison.Ordinal)
            : field is not ("tune" or "start" or "decay" or "reverse");
    }

    private void RefreshVisibleParameters()
    {
        var ordered = OrderedParameters();
        // Without pages, the whole ordered list is one page, with a size of at least 1 so the
        // division below is always valid.
        var pageSize = HasParameterPages ? ParameterPageSize : Math.Max(1, ordered.Count);
        var pageCount = HasParameterPages ? Math.Max(1, (ordered.Count + pageSize - 1) / pageSize) : 1;
        // The page is clamped through the field, not the property, so no recursive refresh
        // happens; the Raise calls that follow report the new value.
        _parameterPage = Math.Clamp(_parameterPage, 0, pageCount - 1);
        var next = HasParameterPages ? ordered.Skip(_parameterPage * pageSize).Take(pageSize).ToList() : ordered;
        Raise(nameof(ParameterPage)); Raise(nameof(ParameterPageCount)); Raise(nameof(ParameterPageText));
        Raise(nameof(ShowParameterPager)); Raise(nameof(CanPreviousParameterPage)); Raise(nameof(CanNextParameterPage));
        // The collection is replaced only on a real change, so views bound to it are not rebuilt
        // every frame.
        if (!VisibleParameters.SequenceEqual(next))
        {
            VisibleParameters.Clear();
            foreach (var parameter in next) VisibleParameters.Add(parameter);
            // The sampler's window width follows its visible parameter count.
            Raise(nameof(SamplerColumns));
        }
    }
    public int SamplerColumns => Math.Max(1, VisibleParameters.Count);
    /// <summary>A drum rack's pads in a 4×4 grid, top row first.</summary>
    private void UpdatePads(InstrumentModel? instrument)
    {
        if (!IsDrumRack) return;
        if (Pads.Count == 0)
            for (var row = 3; row >= 0; row--)
                for (var col = 0; col < 4; col++)
                    Pads.Add(new PadViewModel(this, row * 4 + col) { IsSelected = row * 4 + col == _selectedPad });
        // A change of the selected pad's synth changes which knobs show.
        var oldSynth = Pads.FirstOrDefault(p => p.Index == _selectedPad)?.Synth;
        foreach (var pad in Pads)
        {
            var i = pad.Index;
            // Values that are missing read as 0, so an unset mute, solo or choke counts as off.
            double Param(string id) => instrument?.Param($"p{i + 1}_{id}") ?? 0;
            pad.Update(instrument?.PadSample(i), Param("mute") >= .5, Param("solo") >= .5, (int)Param("choke"),
                // Model-built drums name their pads after the model
                // ("Kick", "Closed Hat", …; #955) — absent, the editor keeps
                // its neutral "Note N".
                instrument is null ? null : DrumSynthLayout.PadModel(instrument.Param, i)?.Name);
        }
        // The knob set depends only on whether the selected pad has a synth, so the list refreshes
        // only when that changes.
        if (oldSynth is null != (Pads.FirstOrDefault(p => p.Index == _selectedPad)?.Synth is null))
            RefreshVisibleParameters();
    }

    /// <summary>Gives one pad its own synth: <c>model</c> and
    /// <c>preset</c> travel together; null leaves that part alone.</summary>
    public void SetPadSynth(int pad, string? model, string? preset = null)
    {
        var args = new JsonObject { ["trackId"] = TrackId, ["pad"] = pad };
        if (model is not null) args["model"] = model;
        if (preset is not null) args["preset"] = preset;
        _chain.Owner.Execute("drumrack.setPadSynth", SourceArgs(args));
        // The edited pad is selected so that its synth's knobs appear right away.
        SelectedPad = pad;
    }

    /// <summary>Picks a model for every pad (<c>pad = null</c>) or one pad's
    /// own synth.</summary>
    public void SetDrumModel(string model, int? pad)
    {
        var args = new JsonObject
        {
            ["trackId"] = TrackId,
            ["model"] = model,
        };
        if (pad is { } index) args["pad"] = index;
        _chain.Owner.Execute("drumsynth.setModel", SourceArgs(args));
    }
    /// <summary>A pad is replaced whole: one undo entry, and the running engine
    /// swaps its voice atomically instead of a half-edited parameter tree.</summary>
    public void LoadPad(int pad, string path)
    {
        _chain.Owner.Execute(DeviceId == 0 ? "drumrack.loadPad" : "device.loadInstrumentPad", SourceArgs(new JsonObject
        {
            ["trackId"] = TrackId,
            ["pad"] = pad,
            ["path"] = path,
        }));
        if (DeviceId == 0) _chain.Owner.AutoNameAfterSampleAsync(TrackId, path);
    }
    public void FindFit(int pad)
    {
        SelectedPad = pad;
        _chain.Owner.FindFitForPad(TrackId, pad);
    }
    public void ClearPad(int pad) => _chain.Owner.Execute(DeviceId == 0 ? "drumrack.clearPad" : "device.loadInstrumentPad", SourceArgs(new JsonObject
    {
        ["trackId"] = TrackId,
        ["pad"] = pad,
    }, clear: true));
    public void MovePad(int from, int to) => _chain.Owner.Execute(DeviceId == 0 ? "drumrack.movePad" : "device.swapInstrumentPads", SourceArgs(new JsonObject
    {
        ["trackId"] = TrackId,
        ["from"] = from,
        ["to"] = to,
    }));

    /// <summary>Plays a pad's note on its track, selecting the track first.</summary>
    public void Audition(int pad, bool on)
    {
        if (Owner.Session.SelectedTrackId != TrackId) Owner.Session.SelectTrack(TrackId);
        Owner.Session.SendNote(36 + pad, on ? 110 : 0);
    }

    public bool IsSampler => Type == "sampler";
    /// <summary>Slice mode is voice mode 2, one-shot 1, classic 0.</summary>
    public bool IsSlice => IsSampler && Param("mode") is { Value: >= 1.5 };
    public bool IsClassicMode => IsSampler && Param("mode") is { Value: < 0.5 };
    public bool IsOneShotMode => IsSampler && Param("mode") is { Value: >= 0.5 and < 1.5 };
    public int SliceCount => (int)(Param("slice_count")?.Value ?? 16);
    private int _selectedSlice;
    /// <summary>The slice whose gain/pitch/pan/rev the shared knob edits.</summary>
    public int SelectedSlice
    {
        // -1 means no slice: outside slice mode, or when the slice count has dropped below the
        // stored index.
        get => !IsSlice || _selectedSlice >= SliceCount ? -1 : _selectedSlice;
        set { if (_selectedSlice != value) { _selectedSlice = value; Raise(nameof(SelectedSlice)); RefreshVisibleParameters(); } }
    }
    /// <summary>The selected slice's four rows, in the knob order.</summary>
    private IEnumerable<string> SelectedSliceParamIds
    {
        get
        {
            // Slice rows exist only on the first sampler page and for slices 0..31; ids carry two
            // digits, so slice 0 is "sl01_gain".
            if (SamplerPage != 0 || SelectedSlice is < 0 or >= 32) return [];
            var slice = SelectedSlice;
            return SliceFields.Select(name => $"sl{slice + 1:00}_{name}");
        }
    }
    /// <summary>The slice chain's interior cut points (each is the next
    /// slice's start), the display's slice markers.</summary>
    public IReadOnlyList<double> SliceBoundaries =>
        Enumerable.Range(1, SliceCount - 1).Select(i => Param($"slice_{i:00}")?.Value ?? 1).ToArray();
    /// <summary>One undo entry for the whole chain.</summary>
    public void SetSlices(IEnumerable<double> boundaries) => _chain.Owner.Execute("sampler.setSlices", new JsonObject
    {
        ["trackId"] = TrackId,
        ["deviceId"] = DeviceId,
        ["boundaries"] = new JsonArray([.. boundaries.Select(p => (JsonNode?)JsonValue.Create(p))]),
    });
    public void GridSlices(int count) => _chain.Owner.Execute("sampler.sliceGrid", new JsonObject
    {
        ["trackId"] = TrackId,
        ["deviceId"] = DeviceId,
        ["count"] = count,
    });
    public bool IsTempoSync => IsSampler && Param("sync") is { Value: >= 0.5 };
    public bool IsTempoWarp => IsSampler && Param("warp") is { Value: >= 0.5 };
    /// <summary>The loop's own tempo, 0 while unknown.</summary>
    public double SampleTempo
    {
        get => Param("sample_bpm")?.Value ?? 0;
        set => _chain.Owner.Execute("sampler.setTempo", new JsonObject
        {
            ["trackId"] = TrackId,
            ["deviceId"] = DeviceId,
            ["bpm"] = value is > 0 and < 20 ? 20 : Math.Round(value, 2),
        });
    }
    public string SampleTempoText => SampleTempo >= 20 ? $"{SampleTempo:0.##} BPM" : "Tempo ?";

    /// <summary>Turned on against an unknown tempo, this fills the field from
    /// the detector first.</summary>
    public void ToggleTempoSync()
    {
        var bpm = SampleTempo;
        // Any tempo below 20 counts as unknown, the same threshold that SampleTempoText uses.
        if (bpm < 20)
            if (Owner.Execute("sampler.detectTempo", new JsonObject { ["trackId"] = TrackId, ["deviceId"] = DeviceId }) is { } found)
                bpm = found["bpm"]!.GetValue<double>();
        if (bpm < 20)
        {
            Owner.SetInfo("The sample's tempo is unknown: type it in the BPM field.");
            return;
        }
        Owner.Execute("sampler.setTempo", new JsonObject
        {
            ["trackId"] = TrackId,
            ["deviceId"] = DeviceId,
            ["bpm"] = bpm,
            ["sync"] = !IsTempoSync,
        });
    }

    public void SliceBeats(double beats)
    {
        try
        {
            var count = Owner.Execute("sampler.sliceBeats", new JsonObject
            {
                ["trackId"] = TrackId,
                ["deviceId"] = DeviceId,
                ["beats"] = beats,
            })?["slices"]?.GetValue<int>();
            Owner.SetInfo($"{count} slices by the loop's beats.");
        }
        catch (CommandException e) { Owner.SetInfo(e.Message); }
    }

    public async Task SlicesToDrumRackAsync()
    {
        var owner = _chain.Owner;
        try
        {
            owner.SetInfo("Putting the slices on Drum Rack pads…");
            await owner.Commands.ExecuteAsync("sampler.slicesToDrumRack", new JsonObject
            {
                ["trackId"] = TrackId,
                ["deviceId"] = DeviceId,
            });
            owner.SetInfo($"{SliceCount} slices on Drum Rack pads, with a clip that plays them in order.");
        }
        catch (CommandException e) { owner.SetInfo(e.Message); }
    }

    /// <summary>The project-wide zero-crossing snap, held by the
    /// session, so every sampler follows one setting.</summary>
    public bool ZeroSnap => _chain.Owner.Session.SamplerZeroSnap;

    internal void RaiseZeroSnap() => Raise(nameof(ZeroSnap));

    public void ToggleZeroSnap() => _chain.Owner.Execute("preferences.setSamplerZeroSnap", new JsonObject
    {
        ["enabled"] = !ZeroSnap,
    });

    /// <summary>Snaps a sample position to a zero crossing while the snap is
    /// on; otherwise it passes untouched.</summary>
    public double SnapPosition(double position)
        => ZeroSnap && IsSampler ? _chain.Owner.Session.SnapSamplerPosition(TrackId, position, DeviceId) : position;

    public double SnapBoundary(double boundary)
    {
        if (!ZeroSnap || !IsSampler) return boundary;
        // Slice boundaries are display fractions between the two markers, so
        // the snap works in the same frame: unfold, snap, refold.
        var start = Param("start")?.Value ?? 0;
        var end = Param("end")?.Value ?? 1;
        // A range with zero or negative width can't be unfolded, so the value is left as it is.
        // Example: with start 0.2, end 0.6 and boundary 0.5, the position 0.4 is snapped and then
        // mapped back to a fraction of the range.
        return end <= start ? boundary : (SnapPosition(start + (end - start) * boundary) - start) / (end - start);
    }

    /// <summary>Converts the current slice layout into a clip from the start
    /// marker that plays each slice once.</summary>
    public void SlicesToClip()
    {
        try
        {
            Owner.Execute("sampler.slicesToClip", new JsonObject
            {
                ["trackId"] = TrackId,
                ["deviceId"] = DeviceId,
                ["start"] = Owner.Session.StartMarker,
            });
        }
        catch (CommandException e) { Owner.SetInfo(e.Message); }
    }

    /// <summary>Finds every transient with the backend's one detector
    /// (<c>sampler.detectSlices</c>, #987) and sets them as the boundaries,
    /// as one undo entry.</summary>
    public async Task DetectSlicesAsync(double sensitivity)
    {
        var owner = _chain.Owner;
        var session = owner.Session;
        // Path and markers are captured before the await and compared afterwards, to recognise a
        // result that no longer fits the current state.
        var path = SamplePath;
        var start = Param("start")?.Value;
        var end = Param("end")?.Value;
        try
        {
            owner.SetInfo("Detecting sample transients…");
            var found = await owner.Commands.ExecuteAsync("sampler.detectSlices", new JsonObject
            {
                ["trackId"] = TrackId,
                ["deviceId"] = DeviceId,
                ["sensitivity"] = sensitivity,
            });
            // Awaited: the context may have switched projects meanwhile, and
            // a detection that belongs to the old one must not stretch the
            // new one's markers.
            var current = DeviceId == 0
                ? session.Project.FindTrack(TrackId)?.Instrument
                : session.Project.FindTrack(TrackId)?.FindDevice(DeviceId)?.Source;
            if (owner.Session != session || current is not { Type: "sampler" } || current.SamplePath != path
                || Param("start")?.Value != start || Param("end")?.Value != end) return;
            if (found?["boundaries"] is JsonArray positions)
                // Detection works in the sample's whole range, so the result
                // is snapped before it is placed between markers.
                SetSlices(positions.Select(p => SnapBoundary(p!.GetValue<double>())).Distinct().Where(p => p is > 0 and < 1).Order().ToArray());
            owner.SetInfo($"Detected {SliceCount} slices.");
        }
        catch (CommandException e) { owner.SetInfo(e.Message); }
    }

    /// <summary>Plays one slice's note on its track while held.</summary>
    public void AuditionSlice(int index, bool on)
    {
        if (Owner.Session.SelectedTrackId != TrackId) Owner.Session.SelectTrack(TrackId);
        var note = (int)(Param("slice_base")?.Value ?? 36) + index;
        // Notes above MIDI 127 don't exist, so higher slices are silent here.
        if (note <= 127) Owner.Session.SendNote(note, on ? 110 : 0);
    }
    private Infrastructure.Waveform? _waveform;
    /// <summary>The loaded sample's peaks, shared through the context
    /// (<see cref="MainViewModel.Waveforms"/>).</summary>
    public Infrastructure.Waveform? Waveform
    {
        get => _waveform;
        private set => Set(ref _waveform, value);
    }
    public string? SamplePath => _samplePath;
    public bool IsKickDesigner => Type == "kick";
    public string? KickReferencePath => _kickReferencePath;
    public (float[] Data, int Channels)? KickReferenceWave => _kickReferenceWave;

    /// <summary>The "Deconstruct from audio" button's handler: builds this
    /// kick's parameters from <paramref name="path"/>.</summary>
    public Task DeconstructKickAsync(string path)
        => _chain.Owner.DeconstructKickAsync(TrackId, DeviceId, path);

    /// <summary>Tunes the kick's tail to the key; one undo entry for the result.</summary>
    public void TuneKickToKey()
    {
        var owner = _chain.Owner;
        if (owner.Execute("kick.tuneToKey", SourceArgs(new JsonObject
        {
            ["trackId"] = TrackId,
        })) is not { } result) return;
        var semitones = result["semitones"]!.GetValue<int>();
        var chord = $"{result["name"]!.GetValue<string>()} ({result["hz"]!.GetValue<double>().ToString("0.0", CultureInfo.InvariantCulture)} Hz), the key's {result["degree"]!.GetValue<string>()}";
        owner.SetInfo(semitones != 0
            ? $"Kick tuned to key: {chord}, {(semitones > 0 ? "+" : "−")}{Math.Abs(semitones)} st."
            : $"The kick's tail is already in key: {chord}.");
    }

    public void ClearKickReference() => _chain.Owner.Execute("kick.clearReference", SourceArgs(new JsonObject
    {
        ["trackId"] = TrackId,
    }));

    /// <summary>The kick's reference file and its mono wave, once read.</summary>
    private string? _kickReferencePath;
    private (float[] Data, int Channels)? _kickReferenceWave;

    /// <summary>Follows the kick's reference file and reads its wave off the
    /// UI thread.</summary>
    private void UpdateKickReference(string? path)
    {
        if (path == _kickReferencePath) return;
        _kickReferencePath = path;
        _kickReferenceWave = null;
        Raise(nameof(KickReferencePath));
        Raise(nameof(KickReferenceWave));
        // Not awaited: the load reports back through the dispatcher and checks that this path is
        // still current.
        if (path is not null) LoadKickReferenceAsync(path);
    }

    private async Task LoadKickReferenceAsync(string path)
    {
        (float[] Data, int Channels)? wave = null;
        var session = _chain.Owner.Session;
        // Only these three exceptions are swallowed, and they leave the wave null. Any other
        // exception stays in the returned task, which nothing awaits.
        try { wave = await Task.Run(() => session.ReadMono(path, 12)); }
        catch (Exception e) when (e is ArgumentException or ObjectDisposedException or IOException) { }
        Dispatcher.UIThread.Post(() =>
        {
            // A reply for an older path arriving late must not overwrite the newer reference.
            if (_kickReferencePath != path) return;
            _kickReferenceWave = wave;
            Raise(nameof(KickReferenceWave));
        });
    }
    /// <summary>The device's loaded sample.</summary>
    private string? _samplePath;
    /// <summary>Follows the loaded sample; its shared peaks are read once the
    /// engine has the sample.</summary>
    private void UpdateSample(string? path)
    {
        if (path == _samplePath) return;
        _samplePath = path;
        Raise(nameof(SamplePath));
        Waveform = path is null ? null : _chain.Owner.Waveforms.Get(path);
        if (path is not null && Waveform is null)
            LoadWaveformAsync(path);
    }

    private async Task LoadWaveformAsync(string path)
    {
        // The engine may not have this sample loaded yet, and the peaks are
        // missing until it does. Preload on the engine first.
        await _chain.Owner.Session.Samples.PreloadAsync(new[] { path });
        Dispatcher.UIThread.Post(() =>
        {
            // As with the kick reference, a sample replaced while the preload ran is not shown.
            if (_samplePath == path) Waveform = _chain.Owner.Waveforms.Get(path);
        });
    }
    public ParamViewModel? Param(string id) => Parameters.FirstOrDefault(p => p.Info.Id == id);

    public void LoadSample(string path) => _chain.Owner.Execute(DeviceId == 0 ? "instrument.loadSample" : "device.loadInstrumentSample", SourceArgs(new JsonObject
    {
        ["trackId"] = TrackId,
        ["path"] = path,
    }));

    /// <summary>Addresses an instrument hosted in a device slot by its device
    /// id; <paramref name="clear"/> loads an empty path there.</summary>
    private JsonObject SourceArgs(JsonObject args, bool clear = false)
    {
        if (DeviceId != 0)
        {
            args["deviceId"] = DeviceId;
            // An instrument hosted in a slot is cleared by loading an empty path, because its
            // command has no separate clear verb.
            if (clear) args["path"] = "";
        }
        return args;
    }

    public ObservableCollection<ParamViewModel> Parameters { get; } = new();
    public string Name { get => _name; private set => Set(ref _name, value); }
    /// <summary>Bypassed shows dimmed and the effect is skipped in real time.</summary>
    public bool Bypass { get => _bypass; private set { if (Set(ref _bypass, value)) Raise(nameof(IsActive)); } }
    /// <summary>For the card's lamp: the arc under it lights while active.</summary>
    public bool IsActive => !Bypass;

    /// <summary>The line under a device's name: what kind of device it is, or
    /// its loading and process state.</summary>
    public string Subtitle => IsMissing ? "Not found — check the plug-in installation"
        : IsIsolated ? (IsCrashed ? "Separate process: stopped" : IsolationText)
        : IsLoading ? "Loading…"
        : IsClipEffect ? "Clip Effect"
        : DeviceTypes.PluginFormat(Type) is { } plugin ? plugin.ToUpperInvariant() + (IsInstrument ? " instrument" : "")
        : DeviceTypes.FindBuiltIn(Type)?.Category == DeviceCategory.MidiEffect ? "MIDI Effect"
        : IsInstrument ? "Instrument" : "Audio Effect";
    public string Hint => IsMissing ? "This device could not be loaded. Its settings are kept in the project."
        : HasEditor ? "Edit opens the plug-in window. Params shows host controls for Automation Arm recording and manual override."
        : "Parameter controls support Automation Arm recording and manual override. Re-enable Automation resumes overridden envelopes.";

    internal void Update(TrackModel track)
    {
        if (IsIsolated)
        {
            foreach (var property in new[] { nameof(Isolation), nameof(IsIsolationRunning), nameof(IsCrashed), nameof(IsolationText), nameof(IsolationHint), nameof(Subtitle) })
                Raise(property);
        }
        // An instrument hosted in a device slot is read through a copy of its
        // source carrying the device's own parameters and state.
        InstrumentModel? source = null;
        if (DeviceId == 0) source = track.Instrument;
        else if (track.FindDevice(DeviceId) is { Source: { } deviceSource } owning)
        {
            // The copy keeps the shared source untouched when its Params and State are replaced by
            // this device's own.
            source = deviceSource with { Params = owning.Params, State = owning.State };
        }
        var instrument = source;
        if (IsInstrument)
        {
            UpdateSample(IsSampler || Type == "strata" ? instrument?.SamplePath : null);
            if (IsKickDesigner) UpdateKickReference(instrument?.SamplePath);
            UpdatePads(instrument);
            if (VisibleParameters.Count == 0 && Parameters.Count > 0)
                RefreshVisibleParameters();
            Name = instrument?.DisplayName ?? "";
            Bypass = (track.FindDevice(DeviceId)?.Bypass ?? false)
                || Owner.Session.IsRackEffectivelyBypassed(TrackId, DeviceId);
            foreach (var parameter in Parameters)
                parameter.Value = IsPlugin ? parameter.Value : instrument?.Param(parameter.Info.Id) ?? parameter.Info.DefaultValue;
        }
        else if (track.FindDevice(DeviceId) is { } device)
        {
            if (VisibleParameters.Count == 0 && Parameters.Count > 0)
                RefreshVisibleParameters();
            Name = IsRackController ? Rack!.Name : device.Name;
            Bypass = device.Bypass || Owner.Session.IsRackEffectivelyBypassed(TrackId, DeviceId);
            if (!IsPlugin)
                foreach (var parameter in Parameters)
                    parameter.Value = device.Param(parameter.Info.Id) ?? parameter.Info.DefaultValue;
        }

        if (IsSampler)
        {
            RefreshVisibleParameters();
            Raise(nameof(IsSlice));
            Raise(nameof(IsClassicMode));
            Raise(nameof(IsOneShotMode));
            Raise(nameof(SliceCount));
            Raise(nameof(SliceBoundaries));
            Raise(nameof(IsTempoSync));
            Raise(nameof(IsTempoWarp));
            Raise(nameof(SampleTempo));
            Raise(nameof(SampleTempoText));
        }
        if (IsPlugin) RefreshValues();
        // The visible set of these types depends on a sync switch, so it is rebuilt whenever the
        // values may have changed.
        if (Type is "lfo" or "delay" or "chorus" or "flanger" or "notelength" || SyncPairs.ContainsKey(Type))
            RefreshVisibleParameters();
        Raise(nameof(IsRackController));
        Raise(nameof(Rack));
        if (AcceptsSidechain)
        {
            Raise(nameof(Sidechain));
            Raise(nameof(SidechainSourceName));
        }
        if (AcceptsMidiFrom)
        {
            Raise(nameof(MidiFrom));
            Raise(nameof(MidiFromName));
        }
        UpdateMappings();
    }

    public bool ShowSubtitle => !IsModulator && !IsSampler && !HasCustomLayout
        && (IsInstrument || IsPlugin || IsMissing);

    /// <summary>
    /// Re-reads a plug-in's normalized parameter values from its instance, so moves
    /// made in its own editor show up.
    /// </summary>
    internal void RefreshValues()
    {
        var s = Owner.Session;
        if (IsMissing) return;
        if (s.IsIsolatedPlaceholder(TrackId, DeviceId))
        {
            // A cached (placeholder) surface's knobs are this project's own
            // numbers directly: there is no plug-in to read back.
            var device = TrackId == 0 ? s.Project.Master.FindDevice(DeviceId) : DeviceId == 0 ? null : s.Project.FindTrack(TrackId)?.FindDevice(DeviceId);
            var snapshot = (DeviceId == 0 ? s.Project.FindTrack(TrackId)?.Instrument : null)?.Params
                ?? device?.Params;
            if (snapshot is null) return;
            foreach (var parameter in Parameters)
                if (snapshot.TryGetValue(parameter.Info.Id, out var value)) parameter.Value = value;
            return;
        }
        if (s.DeviceSlot(TrackId, DeviceId) is not { } slot) return;
        foreach (var parameter in Parameters)
            try { parameter.Value = s.Engine.GetDeviceParam(TrackId, slot, parameter.Info.Index); }
            catch (EngineException) { } // gone since the panel was built; Update rebuilds it
    }

    /// <summary>Set while <see cref="ProbeParams"/> runs: which parameter ids
    /// the edit touched. Nothing is sent meanwhile.</summary>
    private List<string>? _probe;
    public bool IsProbing => _probe is not null;

    public IReadOnlyList<string> ProbeParams(Action edit)
    {
        _probe = [];
        try
        {
            edit();
            return _probe;
        }
        finally
        {
            // The reset sits in finally, so an edit that throws can't leave the owner stuck in
            // probing mode, where nothing would be sent.
            _probe = null;
        }
    }

    public void SetParam(string paramId, double value)
    {
        // While probing, the edit is only recorded.
        if (_probe is not null)
        {
            _probe.Add(paramId);
            return;
        }
        // A move on the device's controls counts as the user's own touch.
        using (Owner.Session.UserTouch())
            Owner.Execute("device.setParam", new JsonObject
            {
                ["trackId"] = TrackId,
                ["deviceId"] = DeviceId,
                ["param"] = paramId,
                ["value"] = value,
            });
        Owner.NoteTouched(TrackId, AutomationTarget.Device(DeviceId, paramId));
        Param(paramId)?.RaiseUsageHint();
    }

    public IDisposable BeginGesture(string label) => _chain.BeginGesture(label);
    public void ToggleBypass() => _chain.ToggleBypass(this);
    public void Remove() => _chain.Remove(this);
    public void OpenEditor() => _chain.OpenEditor(this);
    public bool CanMoveLeft => !IsInstrument && _chain.EffectIndex(this) > 0;
    public bool CanMoveRight => !IsInstrument && _chain.EffectIndex(this) < (IsClipEffect ? _chain.ClipEffectCountOf(this) : _chain.EffectCount) - 1;
    /// <summary>On the clip track: its insert effects run over the
    /// whole audio result, one chain for the track.</summary>
    public bool IsClipEffect => DeviceId != 0 && Owner.Session.Project.FindTrack(TrackId)?.ClipEffects.Any(d => d.Id == DeviceId) == true;

    public void MoveBy(int delta)
    {
        if (IsRackController)
        {
            // A group's controller moves the group: it hops
            // over a neighbouring device, or a neighbouring group whole.
            var flat = Owner.Session.DevicesOf(TrackId);
            var rack = Rack!;
            var first = flat.FindIndex(d => rack.Devices.Contains(d.Id));
            var last = flat.FindLastIndex(d => rack.Devices.Contains(d.Id));
            var swap = delta < 0 ? first - 1 : last + 1;
            // The group stays put at either end of the list, and an instrument group never moves.
            if (swap < 0 || swap >= flat.Count || rack.IsInstrument) return;
            var other = Owner.Session.RackOfDevice(TrackId, flat[swap].Id);
            var toIndex = delta < 0
                ? (other is null ? swap : flat.FindIndex(d => other.Devices.Contains(d.Id)))
                : (other is null ? swap + 1 : flat.FindLastIndex(d => other.Devices.Contains(d.Id)) + 1);
            RackCommand("rack.move", new JsonObject { ["index"] = toIndex });
            return;
        }
        _chain.MoveEffect(this, _chain.EffectIndex(this) + delta);
    }
}
