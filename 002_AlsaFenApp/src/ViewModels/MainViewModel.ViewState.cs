/*
 * Holds the main view model's view state: importing audio and MIDI files with optional Smart
 * Tempo, layout toggles and panel sizes, status-bar text, track selection, automation view flags
 * and the insert menu list. Most setters follow one pattern. They compare the new value with the
 * stored one, store it in a field or in Settings, usually call SaveSettings, and raise change
 * notifications so bound views refresh. Project changes do not edit the session model directly;
 * they go through Execute with a command name and JSON arguments. The status bar combines InfoText
 * and HintText, and the hint wins unless MIDI map mode is on.
 */
using System.IO;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Themes;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;

namespace AlsaFen.App.ViewModels;

// The application's main view model, wrapping the core session with observable state.
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    // Import audio files into a track (or a new one) at a beat, reporting what was not supported.
    public async Task ImportFilesAsync(IReadOnlyList<string> paths, TrackViewModel? track, double beat)
    {
        // The message is set before the awaits so it shows while samples preload.
        InfoText = paths.Count == 1 ? $"Importing {Path.GetFileName(paths[0])}…" : $"Importing {paths.Count} files…";
        // Only non-MIDI paths are preloaded, so MIDI library files never appear in failed. Paths
        // in failed are skipped below and named in the final message.
        var failed = await Session.Samples.PreloadAsync(paths.Where(p => !DawSession.IsMidiLibraryFile(p)).ToList());
        // Auto-naming is prepared only from audio that preloaded successfully.
        await PrepareAutoNameAsync(paths.Where(p => !failed.Contains(p) && !DawSession.IsMidiLibraryFile(p)));
        // A null target lets the first command choose or create a track. After each success,
        // target becomes the returned track, so every later file in the batch lands on that same
        // track.
        ulong? target = track?.Id;
        // Each later file starts where the previous clip ends. For example, two 4-beat files
        // dropped at beat 8 start at 8 and 12.
        double at = beat;
        int imported = 0;
        var touched = new List<ulong>();
        // All import commands and the naming below run inside one gesture named "Import Audio".
        using (BeginGesture("Import Audio"))
        {
            foreach (string path in paths.Where(p => !failed.Contains(p)))
            {
                var args = new JsonObject { ["path"] = path, ["start"] = at };
                if (target.HasValue) args["trackId"] = target.Value;
                JsonNode? result = Execute(
                    DawSession.IsMidiLibraryFile(path) ? "clip.importMidi" : "audio.import", args);
                // A null result means the command did not produce a clip. That file is skipped, is
                // not counted, and does not move the position.
                if (result is null) continue;
                target = result["trackId"]!.GetValue<ulong>();
                ulong cid = result["clipId"]!.GetValue<ulong>();
                // imported is the number of files already placed in this batch; auto mode uses it
                // to pick project or audio tempo.
                if (!DawSession.IsMidiLibraryFile(path)) SmartTempoOnImport(target.Value, cid, imported);
                // This relies on the track and clip ids just returned by the command being present
                // in the project.
                at = Session.Project.FindTrack(target.Value)!.FindClip(cid)!.End;
                // touched lists each affected track once, in the order it was first used.
                if (!touched.Contains(target.Value)) touched.Add(target.Value);
                imported++;
            }
            // Naming runs once per track after every file is placed, and only on tracks that are
            // still unnamed.
            foreach (ulong id in touched) AutoNameIfUnnamed(id);
        }
        // imported counts successful commands, while failed holds only preload failures. A file
        // whose command returned null therefore lowers the count without being named here.
        InfoText = failed.Count > 0
            ? $"Imported {imported} file(s); not supported: {string.Join(", ", failed.Select(Path.GetFileName))}"
            : $"Imported {imported} file(s).";
    }

    // Smart Tempo at import time: "project", "audio", or "auto" (project only when nothing else
    // exists); any other setting skips detection.
    void SmartTempoOnImport(ulong trackId, ulong clipId, int importedBefore)
    {
        string mode = Settings.SmartTempoOnImport;
        // An empty or unrecognised setting returns before any detection work.
        if (mode is not ("auto" or "project" or "audio")) return;
        // Arrangement and session clips on all tracks are counted. Subtracting one leaves out the
        // clip just imported, which is already in the project.
        int existingOtherClips = Session.Project.Tracks.Sum(t => t.Clips.Count + t.SessionClips.Count) - 1;
        // In auto mode "project" is chosen only when the new clip is the only one in the project
        // and the first of this batch. Importing two files into an empty project gives "project"
        // for the first and "audio" for the second.
        string apply = mode == "auto"
            ? existingOtherClips == 0 && importedBefore == 0 ? "project" : "audio"
            : mode;
        // Detection here only decides whether to run the command; the clip.smartTempo command does
        // the actual work.
        try
        {
            SmartTempoResult? result = Session.DetectTempo(trackId, clipId);
            // Results below 0.35 confidence are skipped. A NaN confidence is skipped too, because
            // !(NaN >= 0.35) is true.
            if (result is null || !(result.Confidence >= 0.35)) return;
        }
        catch (ArgumentException) { return; }
        Execute("clip.smartTempo", new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId, ["mode"] = apply });
    }

    public DeviceViewModel Device { get; }
    public PluginCatalog Plugins { get; }
    public BrowserViewModel Browser { get; }
    // Whether the Master strip is shown at the right end of the track row.
    public bool ShowMasterZone
    {
        get => _showMasterZone;
        set
        {
            // Set returns false when the value is unchanged, so nothing is saved in that case.
            if (!Set(ref _showMasterZone, value)) return;
            Settings.ShowMasterZone = value;
            SaveSettings();
        }
    }

    public bool BoldDevices
    {
        get => _boldDevices;
        set
        {
            if (!Set(ref _boldDevices, value)) return;
            Settings.DeviceStyle = value ? "bold" : "live";
            // Device styles are reapplied to the running application only when Application.Current
            // is available.
            if (Application.Current is Avalonia.Application app) DeviceStyles.Apply(app, Settings);
            SaveSettings();
        }
    }

    public bool ShowDisabledTracks
    {
        get => _showDisabledTracks;
        set
        {
            if (!Set(ref _showDisabledTracks, value)) return;
            Settings.ShowDisabledTracks = value;
            SaveSettings();
            // Resyncs from the session after saving, so the track list follows the new setting.
            SyncFromSession();
        }
    }

    // Show per-track CPU rows in the mixer.
    public bool ShowTrackCpu
    {
        get => Settings.ShowTrackCpu;
        set
        {
            // There is no backing field; Settings is the only store for this value.
            if (Settings.ShowTrackCpu == value) return;
            Settings.ShowTrackCpu = value;
            SaveSettings();
            Raise();
            // Each cached track view model and the master strip are told to refresh, so their CPU
            // rows appear or disappear.
            foreach (var t in _trackCache.Values) t.RaiseShowCpu();
            Master.RaiseShowCpu();
        }
    }

    // Put the transport at the bottom of the window (with undo/save above it).
    public bool TransportAtBottom
    {
        get => Settings.TransportAtBottom;
        set
        {
            if (Settings.TransportAtBottom == value) return;
            Settings.TransportAtBottom = value;
            SaveSettings();
            Raise();
        }
    }

    // Whether the open-projects row shows ("auto" = only with more than one, "always").
    public string ProjectTabsMode
    {
        get => Settings.ProjectTabs;
        set
        {
            // Any value other than the two modes throws before the comparison, so an invalid mode
            // never reaches Settings.
            if (value != "auto" && value != "always") throw new ArgumentException("Choose auto or always.");
            if (Settings.ProjectTabs == value) return;
            Settings.ProjectTabs = value;
            SaveSettings();
            Raise();
        }
    }

    public bool DjStackedWaves
    {
        get => _djStackedWaves;
        set { if (Set(ref _djStackedWaves, value)) { Settings.DjStackedWaves = value; SaveSettings(); } }
    }

    public bool IsolationSafeLatency
    {
        // The live value lives on the session, and Settings keeps a copy so it is saved.
        get => Session.IsolationSafeLatency;
        set
        {
            if (Session.IsolationSafeLatency == value) return;
            Session.IsolationSafeLatency = value;
            Settings.IsolationSafeLatency = value;
            SaveSettings();
            Raise();
        }
    }

    public bool IsolateNewEffects
    {
        get => Settings.IsolateNewEffects;
        set
        {
            if (Settings.IsolateNewEffects == value) return;
            Settings.IsolateNewEffects = value;
            SaveSettings();
            Raise();
        }
    }

    /// <summary>
    /// True only when the option is on, the type is an external plug-in, and that type is not
    /// trusted. Built-in devices are never isolated by default.
    /// </summary>
    public bool IsolateByDefault(string type) =>
        IsolateNewEffects && type is not null && DeviceTypes.IsPlugin(type) && !IsPluginTrusted(type);

    /// <summary>
    /// Trust uses an exact, case-sensitive match on the type string.
    /// </summary>
    public bool IsPluginTrusted(string type) =>
        type is not null && Settings.TrustedPlugins.Contains(type, StringComparer.Ordinal);

    public void SetPluginTrusted(string type, bool trusted)
    {
        // Only external plug-in types can be added to or removed from the trusted list.
        if (!DeviceTypes.IsPlugin(type)) throw new ArgumentException("Only external plug-ins can be trusted.");
        if (IsPluginTrusted(type) == trusted) return;
        // The early return above stops duplicate adds, and RemoveAll removes every copy of the
        // type.
        if (trusted) Settings.TrustedPlugins.Add(type);
        else Settings.TrustedPlugins.RemoveAll(t => t == type);
        SaveSettings();
        // IsolateNewEffects is raised so bindings that depend on trust are evaluated again.
        Raise(nameof(IsolateNewEffects));
    }

    public bool DjAutoGain
    {
        get => Session.DjAutoGain;
        set
        {
            if (Session.DjAutoGain == value) return;
            Session.DjAutoGain = value;
            Settings.DjAutoGain = value;
            SaveSettings();
            Raise();
        }
    }

    public bool ShowBrowser
    {
        get => _showBrowser;
        set { if (Set(ref _showBrowser, value)) { Settings.ShowBrowser = value; SaveSettings(); } }
    }

    void OnPluginsChanged()
    {
        // The browser is refreshed on every catalog change, including while a scan is still
        // running.
        Browser.OnCatalogChanged(null);
        bool scanning = Plugins.IsScanning;
        // _wasScanning holds the state from the previous call. The retry and the summary run only
        // when a scan has just finished.
        if (_wasScanning && !scanning)
        {
            // A scan finished: give missing plug-ins another try.
            Session.RetryMissingDevices();
            InfoText = Plugins.Failures.Count > 0
                ? $"Plug-in scan finished: {Plugins.Plugins.Count} found, {Plugins.Failures.Count} could not be loaded."
                : $"Plug-in scan finished: {Plugins.Plugins.Count} found.";
        }
        // This has to be updated on every call, or the next scan's finish would not be detected.
        _wasScanning = scanning;
    }

    public bool ShowDevices
    {
        get => _showDevices;
        set
        {
            if (!Set(ref _showDevices, value)) return;
            // Devices and scripts views exclude each other. ShowClip is raised because it is
            // derived from both.
            if (value) ShowScripts = false;
            Raise(nameof(ShowClip));
        }
    }

    public bool ShowMixer
    {
        get => _showMixer;
        set => Set(ref _showMixer, value);
    }

    // Expand every mixer strip's inserts.
    public bool MixerInsertsExpanded
    {
        get => _mixerInsertsExpanded;
        set
        {
            if (!Set(ref _mixerInsertsExpanded, value)) return;
            foreach (var t in Tracks) t.RaiseInsertsVisibility();
            Master.RaiseInsertsVisibility();
        }
    }

    public bool ShowScripts
    {
        get => _showScripts;
        set
        {
            if (!Set(ref _showScripts, value)) return;
            if (value) ShowDevices = false;
            Raise(nameof(ShowClip));
        }
    }

    // The central editor shows the clip view when neither devices nor scripts are shown.
    public bool ShowClip => !_showDevices && !_showScripts;

    public void ShowClipView()
    {
        ShowScripts = false;
        ShowDevices = false;
    }

    public event EventHandler? ClipEditorOpenRequested;

    public void OpenClipEditor()
    {
        // Does nothing while the DJ view is active.
        if (ShowDj) return;
        ShowClipView();
        ExpandedDevice = null;
        // Listeners are notified only after the clip view is shown and any expanded device is
        // collapsed.
        ClipEditorOpenRequested?.Invoke(this, EventArgs.Empty);
    }

    public DeviceBoxViewModel? ExpandedDevice
    {
        get => _expandedDevice;
        set
        {
            // This is a reference comparison: a different box object for the same device counts as
            // a change. ToggleExpandedDevice compares by ids instead.
            if (ReferenceEquals(_expandedDevice, value)) return;
            _expandedDevice = value;
            // Expanding a device hides the mixer; collapsing it leaves the mixer hidden.
            if (value is not null) ShowMixer = false;
            Raise();
        }
    }

    public void ToggleExpandedDevice(DeviceBoxViewModel box)
    {
        var current = ExpandedDevice;
        // Clicking the box of the device that is already expanded collapses it. Any other box
        // becomes the expanded one.
        ExpandedDevice = current is not null && current.TrackId == box.TrackId && current.DeviceId == box.DeviceId ? null : box;
    }

    public double DetailPanelHeight
    {
        get => Settings.DetailPanelHeight;
        set
        {
            // A non-finite value becomes 260 before being clamped between MinDetailPanelHeight and
            // 2000. Changes under half a pixel are ignored, and this setter does not call
            // SaveSettings.
            double clamped = Math.Clamp(double.IsFinite(value) ? value : 260, MinDetailPanelHeight, 2000);
            if (Math.Abs(clamped - Settings.DetailPanelHeight) < 0.5) return;
            Settings.DetailPanelHeight = clamped;
            Raise();
        }
    }

    // The detail area's height in expanded mode; 0 = reuse the above.
    public double ExpandedPanelHeight
    {
        // A stored value of 0 or less means reuse the detail panel height.
        get => Settings.ExpandedPanelHeight > 0 ? Settings.ExpandedPanelHeight : DetailPanelHeight;
        set
        {
            // Zero, negative or non-finite input stores 0, meaning reuse. Other input is clamped,
            // so 100 becomes 160.
            double clamped = value <= 0 || !double.IsFinite(value) ? 0 : Math.Clamp(value, 160, 2000);
            if (Math.Abs(clamped - Settings.ExpandedPanelHeight) < 0.5) return;
            Settings.ExpandedPanelHeight = clamped;
            Raise();
        }
    }

    // Mixer-only height, clamped to 160–2000.
    public double MixerPanelHeight
    {
        get => Settings.MixerPanelHeight;
        set
        {
            // A non-finite value becomes 470 before clamping.
            double clamped = Math.Clamp(double.IsFinite(value) ? value : 470, 160, 2000);
            if (Math.Abs(clamped - Settings.MixerPanelHeight) < 0.5) return;
            Settings.MixerPanelHeight = clamped;
            Raise();
        }
    }

    // Interface size in percent (50–200), applied to the whole app.
    public int InterfaceScalePercent
    {
        // The value is clamped when read too, so an out-of-range saved setting still shows within
        // 50–200.
        get => Math.Clamp(Settings.InterfaceScalePercent, 50, 200);
        set
        {
            int clamped = Math.Clamp(value, 50, 200);
            // The comparison uses the clamped value, so asking for 300 while already at 200 does
            // nothing.
            if (clamped == InterfaceScalePercent) return;
            Settings.InterfaceScalePercent = clamped;
            SaveSettings();
            Raise();
            // Scaling is refreshed after the new percent is stored, because the refresh is given
            // this view model.
            AlsaFen.App.Infrastructure.InterfaceScaling.Refresh(this);
        }
    }

    // Accent color derived from the color theme.
    public string AccentColor => NdThemes.AccentFor(Settings, Settings.Theme);

    // Waveform display color; empty falls back to the default.
    public string WaveformColor
    {
        // A null or empty setting falls back to a fixed default colour. Storing an empty string
        // therefore brings the default back.
        get => string.IsNullOrEmpty(Settings.WaveformColor) ? "#00A8F3" : Settings.WaveformColor;
        set
        {
            if (Settings.WaveformColor == value) return;
            Settings.WaveformColor = value;
            SaveSettings();
            Raise();
        }
    }

    public string? EditorTitle { get => _editorTitle; private set => Set(ref _editorTitle, value); }

    public bool ComputerKeyboard { get => _computerKeyboard; set => Set(ref _computerKeyboard, value); }

    public static string ProductVersion => ReleaseInfo.Version;
    // How long ago the current action description was set.
    public TimeSpan InfoTextAge => TimeSpan.FromMilliseconds(Environment.TickCount64 - _infoTextSetAt);
    public string? Title { get => _title; private set => Set(ref _title, value); }

    // Last action description, shown in the status bar unless a hover description takes over.
    public string? InfoText
    {
        get => _infoText;
        // The timestamp updates only when the text actually changes, so setting the same message
        // again does not reset its age.
        set { if (Set(ref _infoText, value)) { _infoTextSetAt = Environment.TickCount64; Raise(nameof(StatusText)); } }
    }

    // Hover/focus description; while set it overrides the last action description
    // (except in MIDI map mode).
    public string? HintText
    {
        get => _hintText;
        set { if (Set(ref _hintText, value)) Raise(nameof(StatusText)); }
    }

    /// <summary>
    /// In MIDI map mode the hint is ignored and the last action description stays visible.
    /// </summary>
    public string? StatusText => !string.IsNullOrEmpty(HintText) && !Session.MidiMapMode ? HintText : InfoText;
    public string? PositionText { get => _positionText; private set => Set(ref _positionText, value); }
    public string? TimeText { get => _timeText; private set => Set(ref _timeText, value); }

    public bool IsPlaying { get => _isPlaying; private set => Set(ref _isPlaying, value); }
    public bool IsRecording { get => _isRecording; private set => Set(ref _isRecording, value); }
    public bool IsCountingIn { get => _isCountingIn; private set => Set(ref _isCountingIn, value); }
    public double Tempo { get => _tempo; private set => Set(ref _tempo, value); }
    public int Numerator { get => _numerator; private set => Set(ref _numerator, value); }
    public int Denominator { get => _denominator; private set => Set(ref _denominator, value); }

    public bool Metronome { get => _metronome; private set => Set(ref _metronome, value); }
    public int CountInBars { get => _countInBars; private set => Set(ref _countInBars, value); }
    public int PreRollBars { get => _preRollBars; private set => Set(ref _preRollBars, value); }
    public bool PunchIn { get => _punchIn; private set => Set(ref _punchIn, value); }
    public bool PunchOut { get => _punchOut; private set => Set(ref _punchOut, value); }

    public bool LoopEnabled { get => _loopEnabled; private set => Set(ref _loopEnabled, value); }
    public double LoopStart { get => _loopStart; private set => Set(ref _loopStart, value); }
    public double LoopLength { get => _loopLength; private set => Set(ref _loopLength, value); }
    public string? AudioStatusText { get => _audioStatusText; private set => Set(ref _audioStatusText, value); }
    public double CpuPercent { get => _cpuPercent; private set => Set(ref _cpuPercent, value); }
    public string? CpuText { get => _cpuText; private set => Set(ref _cpuText, value); }
    public string? WorkTimeText { get => _workTimeText; private set => Set(ref _workTimeText, value); }
    public bool WorkTimeActive { get => _workTimeActive; private set => Set(ref _workTimeActive, value); }

    void RefreshWorkTime()
    {
        var wt = Session.WorkTime;
        // The text is today's time followed by the total time, both formatted by ProjectWorkTime.
        WorkTimeText = $"{ProjectWorkTime.Format(wt.TodaySeconds)} · {ProjectWorkTime.Format(wt.TotalSeconds)}";
        WorkTimeActive = wt.Active;
        // Each work-time refresh also refreshes mix health and the finish state.
        RefreshMixHealth();
        RefreshFinish();
    }

    public string? MixHealthText { get => _mixHealthText; private set => Set(ref _mixHealthText, value); }

    // Edits set the dirty flag; the regular refresh only formats when dirty.
    internal void RefreshMixHealthNow() { _mixHealthDirty = true; RefreshMixHealth(); }

    void RefreshMixHealth()
    {
        // Nothing happens after the session is disposed or when no edit has set the dirty flag.
        // The flag is cleared before formatting.
        if (Session.IsDisposed || !_mixHealthDirty) return;
        _mixHealthDirty = false;
        var analysis = Session.AutoMix;
        // No analysis gives an empty text, and a stale one asks for a new analysis. Otherwise the
        // score is shown plus any findings with severity of at least 0.7. A score of 82 with two
        // such findings gives "Mix 82/100 · 2 serious".
        MixHealthText = analysis is null ? "" : analysis.Stale
            ? "Mix: analyze again"
            : $"Mix {analysis.Score}/100"
              + (analysis.Findings.Count(f => f.Severity >= 0.7) is > 0 and var n ? $" · {n} serious" : "");
    }

    public int InputChannelCount { get; private set; }
    public string? UndoText { get => _undoText; private set => Set(ref _undoText, value); }

    /// <summary>
    /// Looked up from the session's id on every read. It is null when nothing is selected or the id
    /// is not in Tracks.
    /// </summary>
    public TrackViewModel? SelectedTrack =>
        Session.SelectedTrackId is { } id ? Tracks.FirstOrDefault(t => t.Id == id) : null;

    /// <summary>
    /// The result is in project order and joins the session's selected track with the
    /// multi-selection.
    /// </summary>
    public IReadOnlyList<ulong> SelectedTrackIds =>
        Session.Project.Tracks.Where(t => t.Id == Session.SelectedTrackId || _multiSelection.Contains(t.Id))
            .Select(t => t.Id).ToList();

    public void ClickTrack(TrackViewModel track, bool toggle, bool range)
    {
        // Clicking the master track clears the multi-selection and selects only the master.
        if (track.IsMaster)
        {
            _multiSelection.Clear();
            track.Select();
            return;
        }
        // Toggling needs a nonzero anchor. A track that was in the set is removed; otherwise both
        // the anchor and the clicked track are added. When the anchor itself is removed and others
        // remain, the first remaining track becomes selected.
        if (toggle && Session.SelectedTrackId is { } anchor and not 0)
        {
            if (!_multiSelection.Remove(track.Id)) { _multiSelection.Add(anchor); _multiSelection.Add(track.Id); }
            if (track.Id == anchor && _multiSelection.Count > 0) Session.SelectTrack(_multiSelection.First());
            else track.Select();
            SyncFromSession();
            return;
        }
        // A range runs from the selected track to the clicked one, both included, and replaces the
        // multi-selection. An anchor at index 5 and a click at index 2 select indices 2 to 5.
        if (range && SelectedTrack is { } anchorTrack)
        {
            int first = Tracks.IndexOf(anchorTrack), second = Tracks.IndexOf(track);
            _multiSelection.Clear();
            for (int i = Math.Min(first, second); i <= Math.Max(first, second); i++)
                _multiSelection.Add(Tracks[i].Id);
            SyncFromSession();
            return;
        }
        _multiSelection.Clear();
        track.Select();
        SyncFromSession();
    }

    public void GroupSelectedTracks()
    {
        // Return tracks and ids no longer in the project are left out of the group.
        var ids = SelectedTrackIds.Where(id => Session.Project.FindTrack(id) is { IsReturn: false }).ToList();
        if (ids.Count == 0) { InfoText = "Select the tracks to group."; return; }
        // The multi-selection is cleared only when the group command returns a result.
        if (Execute("track.group", new JsonObject { ["trackIds"] = new JsonArray(ids.Select(id => (JsonNode)id).ToArray()) }) is not null)
            _multiSelection.Clear();
        SyncFromSession();
    }

    public void UngroupSelectedTrack()
    {
        if (SelectedTrack is { IsGroup: true } group)
            Execute("track.ungroup", new JsonObject { ["trackId"] = group.Id });
        else InfoText = "Select a group track to ungroup.";
    }

    // Automation: mode and Show All are view state; the arm state comes from the session.
    public bool AutomationMode
    {
        get => _automationMode;
        set
        {
            if (!Set(ref _automationMode, value)) return;
            // The timeline follows the mode, every track and the master are notified, and then
            // touched automation is shown.
            Timeline.AutomationMode = value;
            Raise(nameof(AllAutomationVisible));
            foreach (var t in Tracks) t.RaiseAutomationMode();
            Master.RaiseAutomationMode();
            ShowTouchedOnEnteringAutomation();
        }
    }

    public bool AllAutomationVisible => AutomationMode && ShowAllAutomation;
    public bool ShowAllAutomation
    {
        get => _showAllAutomation;
        set
        {
            // Turning Show All on always forces automation mode on, even when Show All was already
            // on. Turning it off leaves the mode as it is.
            bool changed = Set(ref _showAllAutomation, value);
            if (value) AutomationMode = true;
            if (!changed) return;
            Raise(nameof(AllAutomationVisible));
            foreach (var t in Tracks) t.RaiseAutomationMode();
            Master.RaiseAutomationMode();
        }
    }

    public bool AutomationArm => Session.AutomationArm;
    public bool HasOverriddenAutomation => Session.HasOverriddenAutomation;
    public void ToggleAutomationArm() =>
        Execute("automation.setArm", new JsonObject { ["arm"] = !Session.AutomationArm });
    public void ReEnableAutomation() => Execute("automation.reenable", null);

    public IReadOnlyList<(string Group, BrowserItem Item)> InsertChoices(ulong? trackId = null)
    {
        // Built-in devices come first under "Built-in". Plug-ins follow, sorted by vendor and then
        // by name ignoring case, and are grouped by vendor, or under "Plug-ins" when the vendor is
        // blank.
        IEnumerable<(string, BrowserItem)> builtIns = DeviceTypes.BuiltIn
            .Select(d => ("Built-in", new BrowserItem(d.Type, d.Name, "Built-in", false, BrowserItemKind.Device)));
        IEnumerable<(string, BrowserItem)> plugins = Plugins.Plugins
            .OrderBy(p => p.Vendor, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(p => (string.IsNullOrWhiteSpace(p.Vendor) ? "Plug-ins" : p.Vendor,
                         new BrowserItem(p.TypeId, p.Name, $"{p.Vendor} · {p.Format.ToUpperInvariant()}", false, BrowserItemKind.Device)));
        return builtIns.Concat(plugins).ToList();
    }
}
