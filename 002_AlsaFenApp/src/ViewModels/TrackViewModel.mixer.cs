/*
 * Covers header sizing, row and control visibility, inline take lanes, inline MIDI editing,
 * channel-strip modules, insert slots and metering for one track view model. Height is the stored
 * base height plus extra height for stacked automation rows or take lanes. The setter subtracts
 * those extras before clamping and storing, so the base stays within MinHeight..MaxHeight.
 * RefreshTakeRows rebuilds take rows from the session's lanes, skips the rebuild when none of its
 * inputs changed, and starts a background preload of the lanes' audio waveforms. The owner's tick
 * pushes meter, CPU and loudness readings through UpdateMeter, UpdateCpu and UpdateLoudness. The
 * CPU and peak-hold readouts raise changes only when their shown text changes.
 */
using Avalonia;
using AlsaFen.App.Controls;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json.Nodes;

namespace AlsaFen.App.ViewModels;

public sealed partial class TrackViewModel
{
    /// <summary>
    /// ShowAllAutomation needs AutomationMode, while ShowTakeLanes needs it off. So at most one of
    /// the two extra heights is non-zero at a time.
    /// </summary>
    public double Height
    {
        get => _height + AutomationExpansionHeight + TakeExpansionHeight;
        // Example: with two automation rows (2 × 64 = 128 extra), setting 200.4 stores Round(72.4)
        // = 72 as the base, and Height then reads 200.
        set
        {
            // Whole-pixel heights keep the lanes, hit targets and drawn
            // selection frame on one lattice.
            if (Set(ref _height, Math.Clamp(Math.Round(
                value - AutomationExpansionHeight - TakeExpansionHeight),
                MinHeight, MaxHeight), nameof(Height)))
            {
                // These raises happen only when the stored base changed. ShowMixerRow,
                // ShowInputRow and ShowAutomationRow compare BaseHeight against MixerRowMinHeight.
                Raise(nameof(BaseHeight));
                Raise(nameof(IsTrackExpanded));
                Raise(nameof(TrackUnfoldIcon));
                Raise(nameof(ShowMixerRow));
                Raise(nameof(ShowInputRow));
                Raise(nameof(ShowAutomationRow));
            }
        }
    }

    // ---- visible visual bolt-ons ------------------------------
    public double BaseHeight => _height;
    /// <summary>
    /// Needs both the global automation mode and the owner's show-all flag.
    /// </summary>
    public bool ShowAllAutomation => AutomationMode && _owner.ShowAllAutomation;
    /// <summary>Extra height for the stacked automation rows.</summary>
    public double AutomationExpansionHeight =>
        ShowAllAutomation ? AutomationRows.Count * AutomationRowHeight : 0;
    /// <summary>Row model for the target currently displayed by this header.</summary>
    public AutomationRow CurrentAutomationRow =>
        AutomationRows.First(row => row.Target == ShownTarget);

    // ---- inline take comping ----------------------------------
    private readonly HashSet<string> _loadingTakes = new();
    /// <summary>
    /// Changed only through SetTakeLanesExpanded; ToggleTakeLanes sends a command instead of
    /// writing this directly.
    /// </summary>
    public bool TakeLanesExpanded => _takeLanesExpanded;
    public IconKind TakeLanesIcon => TakeLanesExpanded ? IconKind.Minus : IconKind.Plus;
    /// <summary>
    /// Take lanes are hidden in automation mode and on track types without clips, even while
    /// expanded.
    /// </summary>
    public bool ShowTakeLanes => TakeLanesExpanded && HasClips && !AutomationMode;
    /// <summary>Extra height reserved for the lanes of the shown track.</summary>
    public double TakeExpansionHeight =>
        ShowTakeLanes ? TakeRows.Count * TakeRowHeight : 0;
    /// <summary>
    /// Cleared by RefreshTakeRows when the selected take no longer has a lane.
    /// </summary>
    public ulong? SelectedInlineTakeId { get; private set; }

    /// <summary>
    /// Ignored for types without clips, which are everything except audio and MIDI, and when the
    /// value is unchanged. Collapsing stops an audition running on this track; expanding starts the
    /// waveform preload.
    /// </summary>
    public void SetTakeLanesExpanded(bool enabled)
    {
        if (!HasClips || !Set(ref _takeLanesExpanded, enabled,
                nameof(TakeLanesExpanded))) return;
        Raise(nameof(ShowTakeLanes));
        Raise(nameof(Height));
        Raise(nameof(TakeLanesIcon));
        if (!enabled && _owner.Session.AuditioningTake?.TrackId == Id)
            _owner.Execute("takes.stopAudition");
        if (enabled) PreloadTakeWaveforms();
    }

    public void ToggleTakeLanes() => _owner.Execute(
        "view.setTakeLanes", new JsonObject { ["trackId"] = Id,
        ["enabled"] = !TakeLanesExpanded
    });

    /// <summary>Focuses the clicked take's lane.</summary>
    public void SelectInlineTake(ulong id)
    {
        // Unknown ids and the already-selected id are ignored. The refresh is forced because
        // RefreshTakeRows' skip check does not look at the selection.
        if (!_takeModels.Any(l => l.Id == id) || SelectedInlineTakeId == id)
            return;
        SelectedInlineTakeId = id;
        Raise(nameof(SelectedInlineTakeId));
        RefreshTakeRows(true);
    }

    /// <summary>True while this take is being auditioned.</summary>
    public bool IsTakeAuditioning(ulong id)
    {
        // Only an audition on this track counts; a take with the same id on another track gives
        // false.
        var audition = _owner.Session.AuditioningTake;
        return audition is not null && audition.TrackId == Id
            && audition.TakeId == id;
    }

    /// <summary>
    /// Clicking the take being auditioned stops it; clicking any other take starts auditioning that
    /// one.
    /// </summary>
    public void AuditionInlineTake(ulong id)
    {
        if (IsTakeAuditioning(id))
            _owner.Execute("takes.stopAudition");
        else _owner.Execute("takes.audition", new JsonObject {
            ["trackId"] = Id, ["takeId"] = id
        });
    }

    public void CompInlineTake(ulong id, double start, double end) =>
        _owner.Execute("takes.comp", new JsonObject { ["trackId"] = Id,
            ["takeId"] = id, ["start"] = start, ["end"] = end });

    /// <summary>
    /// Editing is off while the track is frozen, while MIDI is recording and while the transport is
    /// recording.
    /// </summary>
    private void RefreshTakeRows(bool force = false)
    {
        var lanes = _owner.Session.Project.FindTrack(Id)?.TakeLanes ?? [];
        bool editable = !IsFrozen && !_owner.Session.IsRecordingMidi
            && !_owner.Session.GetTransportState().Recording;
        var audition = _owner.Session.AuditioningTake;
        ulong? auditionId = audition is not null && audition.TrackId == Id
            ? audition.TakeId : null;
        // Skips the rebuild when the lane list is the same immutable instance and neither
        // editability nor the auditioned take changed. Content-equal but newly built lists still
        // rebuild.
        if (!force && ReferenceEquals(lanes, _takeModels)
            && editable == _takeEditable && auditionId == _auditionTakeId)
            return;
        _takeModels = lanes;
        _takeEditable = editable;
        _auditionTakeId = auditionId;
        // Drops a selection whose take lane has gone.
        if (SelectedInlineTakeId is { } id && !lanes.Any(l => l.Id == id))
        {
            SelectedInlineTakeId = null;
            Raise(nameof(SelectedInlineTakeId));
        }
        // Each row gets the editability computed above, so a change in recording or freeze state
        // needs this rebuild to reach the rows.
        TakeRows = lanes.Select(l => new TakeLaneRow(this, l, editable)).ToArray();
        Raise(nameof(TakeRows));
        Raise(nameof(Height));
        if (ShowTakeLanes) PreloadTakeWaveforms();
    }

    /// <summary>
    /// Only paths with no cached waveform and not already queued are loaded. _loadingTakes.Add
    /// returns false for a path queued before, and entries are never removed, so each path is
    /// requested at most once per view model.
    /// </summary>
    private async void PreloadTakeWaveforms()
    {
        try
        {
            var paths = _takeModels.SelectMany(l => l.Clips)
                .OfType<AudioClipModel>()
                .Select(c => c.FilePath)
                .Distinct()
                .Where(p => _owner.Waveforms.Get(p) is null && _loadingTakes.Add(p))
                .ToArray();
            // Nothing to load, so no raise either.
            if (paths.Length == 0) return;
            // TakeRows is raised after the load finishes so the rows redraw with their waveforms.
            // InvalidOperationException and EngineException are caught, leaving the rows as they
            // were.
            await _owner.Session.Samples.PreloadAsync(paths);
            Raise(nameof(TakeRows));
        }
        catch (Exception e) when (e is InvalidOperationException or EngineException)
        {
        }
    }

    // ---- panels and controls ----------------------------------
    public bool ShowMixerRow => BaseHeight >= MixerRowMinHeight &&
        !AutomationMode && (ShowVolumeControl || ShowPanControl);
    /// <summary>
    /// The mixer row needs automation mode off and this row needs it on, so the two never show
    /// together.
    /// </summary>
    public bool ShowAutomationRow => BaseHeight >= MixerRowMinHeight &&
        AutomationMode && _owner.Settings.TrackControlVisible("automation");
    public bool ShowFreezeControl => HasClips && _owner.Settings.TrackControlVisible("freeze");
    public bool ShowTakesControl => HasClips && _owner.Settings.TrackControlVisible("takes");
    public bool ShowInlineMidiControl => IsMidi && _owner.Settings.TrackControlVisible("inlineMidi");
    public bool ShowMuteControl => IsTrack && _owner.Settings.TrackControlVisible("mute");
    public bool ShowSoloControl => IsTrack && _owner.Settings.TrackControlVisible("solo");
    public bool ShowRecordControl => HasClips && _owner.Settings.TrackControlVisible("record");
    public bool ShowMonitorControl => IsAudio && _owner.Settings.TrackControlVisible("monitor");
    public bool ShowChannelControl => _owner.Settings.TrackControlVisible("channel");
    public bool ShowInputControl => HasClips && _owner.Settings.TrackControlVisible("input");
    /// <summary>
    /// The input row appears when any row it hosts is shown, and only when the base height is at
    /// least MixerRowMinHeight.
    /// </summary>
    public bool ShowInputRow => BaseHeight >= MixerRowMinHeight &&
        (ShowInputControl || ShowMixerRow || ShowAutomationRow);
    public bool ShowVolumeControl => _owner.Settings.TrackControlVisible("volume");
    public bool ShowPanControl => _owner.Settings.TrackControlVisible("pan");
    public bool ShowMeterControl => _owner.Settings.TrackControlVisible("meter");
    public bool ShowFoldControl => IsGroup && _owner.Settings.TrackControlVisible("fold");
    public bool ShowTrackUnfoldControl => !IsGroup && _owner.Settings.TrackControlVisible("fold");
    /// <summary>
    /// Expanded when the owner has zoomed this track, or when the base height exceeds 61.
    /// </summary>
    public bool IsTrackExpanded => _owner.IsTrackZoomed(this) || BaseHeight > 61;
    public IconKind TrackUnfoldIcon => IsTrackExpanded
        ? IconKind.ChevronDown
        : IconKind.ChevronRight;

    /// <summary>
    /// Called from outside when the owner's zoom state changes, since IsTrackExpanded reads it.
    /// </summary>
    public void RaiseUnfoldChanged()
    {
        Raise(nameof(IsTrackExpanded));
        Raise(nameof(TrackUnfoldIcon));
    }

    /// <summary>
    /// Selects the track before the owner zooms it exclusively within the tracks viewport height.
    /// </summary>
    public void ToggleUnfold()
    {
        Select();
        _owner.ToggleTrackZoomExclusive(_owner.TracksViewportHeight, this);
    }
    public bool ShowNumberControl => IsTrack && _owner.Settings.TrackControlVisible("number");
    public bool ShowDragHandleControl => IsTrack && _owner.Settings.TrackControlVisible("dragHandle");

    /// <summary>
    /// Re-raises every flag that reads track-control settings or base height. The settings
    /// themselves are not observed here.
    /// </summary>
    internal void RaiseTrackControls()
    {
        foreach (var p in new[] {
            nameof(ShowFreezeControl), nameof(ShowTakesControl),
            nameof(ShowInlineMidiControl), nameof(ShowMuteControl),
            nameof(ShowSoloControl), nameof(ShowRecordControl),
            nameof(ShowMonitorControl), nameof(ShowChannelControl),
            nameof(ShowInputControl), nameof(ShowVolumeControl),
            nameof(ShowPanControl), nameof(ShowMeterControl),
            nameof(ShowFoldControl), nameof(ShowTrackUnfoldControl),
            nameof(IsTrackExpanded), nameof(TrackUnfoldIcon),
            nameof(ShowNumberControl), nameof(ShowDragHandleControl),
            nameof(ShowInputRow), nameof(ShowMixerRow),
            nameof(ShowAutomationRow)
        }) Raise(p);
    }
    public bool IsMidi => Type == TrackType.Midi;
    public bool InlineMidiEditing => _inlineMidiEditing;
    /// <summary>
    /// Highest pitch shown by the inline MIDI editor.
    /// </summary>
    private int _inlineTopPitch = 72;
    private double _heightBeforeInline;

    /// <summary>
    /// Clamped to 17..127.
    /// </summary>
    public int InlineTopPitch
    {
        get => _inlineTopPitch;
        set => Set(ref _inlineTopPitch, Math.Clamp(value, 17, 127), nameof(InlineTopPitch));
    }

    /// <summary>
    /// Ignored on non-MIDI tracks. Entering inline editing saves the base height, then grows the
    /// base to at least 190. It then centres the view on the notes: pitches 60..67 give (60 + 67) /
    /// 2 + 9 = 72. Leaving restores the saved base. The expansion heights are added because the
    /// Height setter subtracts them again.
    /// </summary>
    public void ToggleInlineMidi()
    {
        if (!IsMidi) return;
        Set(ref _inlineMidiEditing, !_inlineMidiEditing, nameof(InlineMidiEditing));
        if (InlineMidiEditing)
        {
            _heightBeforeInline = BaseHeight;
            Height = Math.Max(190, BaseHeight) + AutomationExpansionHeight +
                TakeExpansionHeight;
            var notes = Clips.OfType<MidiClipModel>().SelectMany(c => c.Notes).ToArray();
            if (notes.Length > 0)
            {
                int lo = notes.Min(n => n.Pitch), hi = notes.Max(n => n.Pitch);
                InlineTopPitch = (lo + hi) / 2 + 9;
            }
        }
        else Height = _heightBeforeInline + AutomationExpansionHeight +
            TakeExpansionHeight;
    }

    /// <summary>
    /// A change to IsFrozen also affects CanFreeze.
    /// </summary>
    public bool IsFrozen { get => _isFrozen; private set { if (Set(ref _isFrozen, value, nameof(IsFrozen))) Raise(nameof(CanFreeze)); } }
    public bool IsDisabled { get => _isDisabled; private set { if (Set(ref _isDisabled, value, nameof(IsDisabled))) Raise(nameof(TrackOpacity)); } }
    /// <summary>
    /// Disabled tracks draw at 45% opacity.
    /// </summary>
    public double TrackOpacity => IsDisabled ? 0.45 : 1.0;
    public bool IsHidden { get; private set; }
    public ulong ActiveAlternative { get; private set; }
    /// <summary>
    /// Needs more than one alternative, so a single one shows no switcher.
    /// </summary>
    public bool HasAlternatives => Alternatives.Count > 1;
    /// <summary>Name of the active alternative.</summary>
    public string AlternativeName =>
        Alternatives.FirstOrDefault(a => a.Id == ActiveAlternative)?.Name ?? "";
    public bool HasClipsToRender { get; private set; }
    /// <summary>
    /// True while frozen even when there are no clips to render.
    /// </summary>
    public bool CanFreeze => IsFrozen || HasClipsToRender;

    public bool IsAudio => Type == TrackType.Audio;
    public bool IsReturn => Type == TrackType.Return;
    public bool IsGroup => Type == TrackType.Group;

    public bool HasClips => Type is TrackType.Audio or TrackType.Midi;

    public int Depth { get => _depth; private set { if (Set(ref _depth, value, nameof(Depth))) Raise(nameof(IndentMargin)); } }
    /// <summary>
    /// 10 pixels of left margin per nesting level.
    /// </summary>
    public Thickness IndentMargin => new(Depth * 10.0, 0, 0, 0);

    public bool IsFolded
    {
        get => _isFolded;
        // A fold change makes the owner rebuild its track list.
        set { if (Set(ref _isFolded, value, nameof(IsFolded))) { Raise(nameof(FoldIcon)); _owner.RefreshTrackList(); } }
    }
    public IconKind FoldIcon => IsFolded ? IconKind.ChevronRight : IconKind.ChevronDown;

    public ulong Output { get; private set; }
    public string OutputText { get => _outputText; private set => Set(ref _outputText, value, nameof(OutputText)); }

    public bool PreFader { get => _preFader; private set { if (Set(ref _preFader, value, nameof(PreFader))) Raise(nameof(SendTapText)); } }
    public string SendTapText => PreFader ? "Pre" : "Post";
    public bool HasSends => Sends.Count > 0;

    /// <summary>Two-column grid wraps when there are more than two returns.</summary>
    public double MixerSendsHeight => 18 + 52 * Math.Min(2,
        (_owner.Session.Project.Returns.Count() + 1) / 2);

    public bool InsertsExpanded => _owner.MixerInsertsExpanded;
    public IconKind InsertsToggleIcon =>
        InsertsExpanded ? IconKind.Minus : IconKind.Plus;

    /// <summary>
    /// The flag is owned by the owner and shared by all tracks; each track picks up a change
    /// through RaiseInsertsVisibility.
    /// </summary>
    public void ToggleInserts() => _owner.MixerInsertsExpanded = !InsertsExpanded;

    internal void RaiseInsertsVisibility()
    {
        Raise(nameof(InsertsExpanded));
        Raise(nameof(InsertsToggleIcon));
    }

    public bool ShowsSpaceRow => _owner.MixerShowsSpace;

    /// <summary>The master and returns show no space panner.</summary>
    public bool ShowsSpacePanner =>
        ShowsSpaceRow && Type is not null and not TrackType.Return;

    internal void RaiseSpaceVisibility()
    {
        Raise(nameof(ShowsSpaceRow));
        Raise(nameof(ShowsSpacePanner));
    }

    private string _instrumentName = "";
    public string InstrumentName
    {
        get => _instrumentName;
        private set { if (Set(ref _instrumentName, value, nameof(InstrumentName))) Raise(nameof(HasInstrument)); }
    }
    /// <summary>
    /// An empty name means there is no instrument.
    /// </summary>
    public bool HasInstrument => _instrumentName.Length > 0;

    private ChannelModel _channel = ChannelModel.Default;
    /// <summary>
    /// Compared by reference, so a new ChannelModel instance re-raises Channel and ModuleStates
    /// even when its content is equal.
    /// </summary>
    public ChannelModel Channel
    {
        get => _channel;
        private set
        {
            if (ReferenceEquals(_channel, value)) return;
            _channel = value;
            Raise(nameof(Channel));
            Raise(nameof(ModuleStates));
        }
    }

    /// <summary>
    /// Channel-strip modules in signal-flow order (low cut → gate →
    /// compressor → equalizer → saturation → limiter).
    /// </summary>
    public static IReadOnlyList<ChannelModule> Modules { get; } =
    [
        new ChannelModule("LC", "Low Cut", PreDeviceId, "hpf_on"),
        new ChannelModule("G", "Gate", StripDeviceId, "gate_on"),
        new ChannelModule("C", "Compressor", StripDeviceId, "comp_on"),
        new ChannelModule("EQ", "Equalizer", StripDeviceId, "eq_on"),
        new ChannelModule("S", "Saturation", StripDeviceId, "sat_on"),
        new ChannelModule("L", "Limiter", StripDeviceId, "lim_on")
    ];

    /// <summary>One on/off flag per entry of <see cref="Modules"/>.</summary>
    public IReadOnlyList<bool> ModuleStates =>
        Modules.Select(IsModuleOn).ToList();

    /// <summary>A module is on while its device is not bypassed and its enable parameter reads ≥ 0.5.</summary>
    public bool IsModuleOn(ChannelModule module)
    {
        // The pre and strip sections are looked up by the reserved device ids PreDeviceId and
        // StripDeviceId.
        var device = _channel.Get(module.DeviceId);
        return !device.Bypass && ChannelResponse.Param(device, module.OnParam) >= 0.5;
    }

    /// <summary>
    /// Sends 0 when the module counts as on and 1 otherwise. A bypassed module counts as off, so it
    /// gets 1 even if its enable parameter already reads 1.
    /// </summary>
    public void ToggleModule(ChannelModule module) => _owner.Execute("channel.setParam", new JsonObject
    {
        ["trackId"] = Id,
        ["section"] = module.DeviceId == PreDeviceId ? "pre" : "strip",
        ["param"] = module.OnParam,
        ["value"] = IsModuleOn(module) ? 0 : 1
    });

    /// <summary>
    /// The band index is zero-based and the parameter names are one-based: band 0 writes eq1_freq
    /// and eq1_gain. Frequency and gain go out as two separate commands.
    /// </summary>
    public void SetEqBand(int band, double freq, double gain)
    {
        int n = band + 1;
        _owner.Execute("channel.setParam", new JsonObject
        {
            ["trackId"] = Id, ["section"] = "strip", ["param"] = $"eq{n}_freq", ["value"] = freq
        });
        _owner.Execute("channel.setParam", new JsonObject
        {
            ["trackId"] = Id, ["section"] = "strip", ["param"] = $"eq{n}_gain", ["value"] = gain
        });
    }

    public void SetEqQ(int band, double q) => _owner.Execute("channel.setParam", new JsonObject
    {
        ["trackId"] = Id, ["section"] = "strip", ["param"] = $"eq{band + 1}_q", ["value"] = q
    });

    internal MainViewModel Owner => _owner;

    /// <summary>
    /// Trims or pads Inserts to the owner's row count, reusing the existing slot view models. A
    /// slot with no mapped device gets the default tuple, so Update receives null and false.
    /// Devices mapped to slots beyond the row count are not shown.
    /// </summary>
    private void UpdateInserts(IReadOnlyList<DeviceModel> devices)
    {
        int rows = _owner.MixerInsertRows;
        // Raised on every update because MixerSendsHeight reads the project's return count.
        Raise(nameof(MixerSendsHeight));
        while (Inserts.Count > rows) Inserts.RemoveAt(Inserts.Count - 1);
        while (Inserts.Count < rows)
            Inserts.Add(new InsertSlotViewModel(this, Inserts.Count));
        // Racks and bypass are folded in before devices map to slots.
        var positions = DeviceSlots.Positions(
            DeviceRacks.ApplyBypass(devices.ToImmutableList(),
                _owner.Session.RacksOf(Id)));
        for (var slot = 0; slot < Inserts.Count; slot++)
        {
            var device = positions
                .FirstOrDefault(p => p.Item2 == slot).Item1;
            Inserts[slot].Update(
                device,
                device is not null
                    && _owner.Session.IsDeviceMissing(Id, device.Id));
        }
    }

    // ---- metering ---------------------------------------------
    public event EventHandler? MeterChanged;

    /// <summary>
    /// The readouts the UI tick sets while audio runs (UpdateMeter, UpdateCpu, UpdateLoudness):
    /// views that draw none of them leave these changes alone.
    /// </summary>
    internal static readonly IReadOnlySet<string> TickReadouts = new HashSet<string>
    {
        nameof(TruePeakHold), nameof(TruePeakText), nameof(IsClipping), nameof(PeakHoldText), nameof(IsPeakOver),
        nameof(CpuPercent), nameof(CpuText),
        nameof(LoudnessMomentaryText), nameof(LoudnessShortTermText), nameof(LoudnessIntegratedText), nameof(LoudnessRangeText),
    };

    /// <summary>
    /// Pushed only by UpdateMeter, which signals MeterChanged instead of a property change for
    /// these four values.
    /// </summary>
    public double MeterPeakLeft { get; private set; }
    public double MeterPeakRight { get; private set; }
    public double MeterRmsLeft { get; private set; }
    public double MeterRmsRight { get; private set; }

    public double TruePeakHold
    {
        get => _truePeakHold;
        // A change to the hold also refreshes the text and the clipping flag.
        private set { if (Set(ref _truePeakHold, value, nameof(TruePeakHold))) { Raise(nameof(TruePeakText)); Raise(nameof(IsClipping)); } }
    }
    /// <summary>
    /// Example: a hold of 0.5 reads as about "-6.0"; a hold of 0 reads "-inf".
    /// </summary>
    public string TruePeakText => TruePeakHold > 0 ? Decibels.FromGain(TruePeakHold).ToString("0.0", CultureInfo.InvariantCulture) : "-inf";
    public bool IsClipping => TruePeakHold > 1.0;

    // A held maximum, reset on click, mirroring the True Peak readout's style.
    private double _peakHold;
    /// <summary>
    /// Notifies only when the formatted text changes, so small rises within the same 0.1 dB step do
    /// not repaint.
    /// </summary>
    public double PeakHold { get => _peakHold; private set { var old = PeakHoldText; _peakHold = value; if (PeakHoldText != old) { Raise(nameof(PeakHoldText)); Raise(nameof(IsPeakOver)); } } }
    public string PeakHoldText => FormatLevel(_peakHold);
    public bool IsPeakOver => _peakHold > 1.0;
    /// <summary>
    /// Setting 0 makes PeakHoldText "-inf", which raises a change whenever the text was not already
    /// "-inf".
    /// </summary>
    public void ResetPeakHold() => PeakHold = 0;

    /// <summary>Linear gain formatted in dBFS, "-inf" at or below silence.</summary>
    public static string FormatLevel(double gain)
    {
        // Example: gain 0.5 gives 20·log10(0.5) ≈ -6.0 dB. Below -99.9 dB (a gain of about 1e-5 or
        // less) the text is "-inf".
        if (gain <= 0) return "-inf";
        var db = 20 * Math.Log10(gain);
        return db >= -99.9 ? db.ToString("0.0", CultureInfo.InvariantCulture) : "-inf";
    }

    /// <summary>
    /// The decay factor k comes from the elapsed seconds: 0.05 s gives 10^(-0.06) ≈ 0.871, a drop
    /// of 1.2 dB. Each peak is the larger of the new reading and the decayed old value, while RMS
    /// is taken as read. MeterChanged fires on every call.
    /// </summary>
    internal void UpdateMeter(MeterReading m, double seconds)
    {
        // Peaks decay at 24 dB/s.
        double k = Math.Pow(10, -24.0 * seconds / 20.0);
        MeterPeakLeft = Math.Max(m.PeakLeft, MeterPeakLeft * k);
        MeterPeakRight = Math.Max(m.PeakRight, MeterPeakRight * k);
        MeterRmsLeft = m.RmsLeft;
        MeterRmsRight = m.RmsRight;
        // True-peak hold is tracked for the master only, and only rises here until ResetTruePeak.
        if (IsMaster)
            TruePeakHold = Math.Max(TruePeakHold, (double)Math.Max(m.TruePeakLeft, m.TruePeakRight));
        // Track the held maximum.
        if (Math.Max(m.PeakLeft, m.PeakRight) > _peakHold)
            PeakHold = Math.Max(m.PeakLeft, m.PeakRight);
        MeterChanged?.Invoke(this, EventArgs.Empty);
    }
    public void ResetTruePeak() => TruePeakHold = 0;

    public bool ShowCpu => _owner.ShowTrackCpu;

    /// <summary>DSP load of this channel's chain, 0..100.</summary>
    private int _cpuPercent;
    public int CpuPercent { get => _cpuPercent; private set => Set(ref _cpuPercent, value, nameof(CpuPercent)); }
    public string CpuText => $"{_cpuPercent}%";

    /// <summary>
    /// Example: a load of 37.6 becomes 38; loads outside 0..100 are clamped first.
    /// </summary>
    internal void UpdateCpu(float load)
    {
        // Whole-percent steps; the strip repaints only then.
        int next = (int)Math.Round(Math.Clamp(load, 0f, 100f));
        if (next == _cpuPercent) return;
        CpuPercent = next;
        Raise(nameof(CpuText));
    }

    internal void RaiseShowCpu() => Raise(nameof(ShowCpu));

    // ---- loudness, master only --------------------------------
    private readonly float[] _loudnessBlocks = new float[256];
    /// <summary>
    /// Recreated whenever the engine's sample rate differs from the meter's.
    /// </summary>
    private LoudnessMeter? _loudness;
    /// <summary>
    /// Read position in the engine's master loudness stream, advanced by ReadMasterLoudness.
    /// </summary>
    private ulong _loudnessCursor;

    private string _momentaryText = "-inf";
    public string LoudnessMomentaryText { get => _momentaryText; private set => Set(ref _momentaryText, value, nameof(LoudnessMomentaryText)); }
    private string _shortTermText = "-inf";
    public string LoudnessShortTermText { get => _shortTermText; private set => Set(ref _shortTermText, value, nameof(LoudnessShortTermText)); }
    private string _integratedText = "-inf";
    public string LoudnessIntegratedText { get => _integratedText; private set => Set(ref _integratedText, value, nameof(LoudnessIntegratedText)); }
    private string _rangeText = "0.0";
    public string LoudnessRangeText { get => _rangeText; private set => Set(ref _rangeText, value, nameof(LoudnessRangeText)); }

    /// <summary>
    /// Runs for the master only. When the meter is created or rebuilt, the blocks already buffered
    /// are read and discarded: the loop keeps going while a full 256-block buffer comes back. The
    /// new meter therefore starts from current audio, and the texts stay unchanged on that call.
    /// </summary>
    internal void UpdateLoudness(AudioEngine engine)
    {
        if (!IsMaster) return;
        bool overrun = false;
        if (_loudness is null || _loudness.SampleRate != engine.SampleRate)
        {
            _loudness = new LoudnessMeter(engine.SampleRate);
            _loudnessCursor = 0;
            while (engine.ReadMasterLoudness(_loudnessBlocks, ref _loudnessCursor, out overrun) == _loudnessBlocks.Length) { }
            return;
        }
        int written;
        bool fed = false;
        // Feeds each block as one sub-block in chunks of up to 256. A short read means the stream
        // is drained, which ends the loop.
        while ((written = engine.ReadMasterLoudness(_loudnessBlocks, ref _loudnessCursor, out overrun)) > 0)
        {
            for (int i = 0; i < written; ++i) _loudness.AddSubBlock(_loudnessBlocks[i]);
            fed = true;
            if (written < _loudnessBlocks.Length) break;
        }
        // The texts are updated only when at least one block was fed.
        if (!fed) return;
        LoudnessMomentaryText = Lufs(_loudness.Momentary);
        LoudnessShortTermText = Lufs(_loudness.ShortTerm);
        LoudnessIntegratedText = Lufs(_loudness.Integrated);
        LoudnessRangeText = _loudness.LoudnessRange.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Clears the meter's state if it exists; the texts are reset either way.
    /// </summary>
    public void ResetLoudness()
    {
        _loudness?.Reset();
        LoudnessMomentaryText = LoudnessShortTermText = LoudnessIntegratedText = "-inf";
        LoudnessRangeText = "0.0";
    }

    /// <summary>
    /// Non-finite values and values at or below -70 read as "-inf"; -23.04 reads as "-23.0".
    /// </summary>
    internal static string Lufs(double v) =>
        double.IsFinite(v) && v > -70 ? v.ToString("0.0", CultureInfo.InvariantCulture) : "-inf";
}
