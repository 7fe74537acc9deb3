using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Input;
using Avalonia.Platform;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using AlsaFen.Core.Scripting;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;

namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    public DeviceBoxViewModel? OpenInsert(InsertSlotViewModel slot)
    {
        if (slot.DeviceId is not ulong id) return null;
        if (Session.SelectedTrackId != slot.Track.Id) Session.SelectTrack(slot.Track.Id);

        var device = Device.Devices.FirstOrDefault(d => d.DeviceId == id && !d.IsInstrument);
        if (device is null || device.IsMissing) { InfoText = $"{slot.Name} is not loaded."; return null; }
        if (device.HasEditor) { Device.OpenEditor(device); return null; }
        return device;
    }

    /// <summary>
    /// Reveal a freshly added plugin: always select its track so the controls
    /// are relevant; open the editor if the plugin has one and the preference
    /// allows, otherwise open the device panel with its parameters.
    /// </summary>
    public void ShowAddedDeviceEditor(ulong trackId, ulong deviceId)
    {
        if (Session.SelectedTrackId != trackId) Session.SelectTrack(trackId);
        // The added plug-in loads now rather than on a later tick, so its card knows its editor.
        Session.FlushPendingPlugins();

        var device = Device.Devices.FirstOrDefault(d => d.DeviceId == deviceId);
        if (device is null || !device.IsPlugin || device.IsMissing) return;

        if (device.HasEditor && !Settings.AutoOpenPluginEditors)
        {
            ShowDevices = true;
        }
        else if (device.HasEditor)
        {
            Device.OpenEditor(device);
        }
        else
        {
            device.ShowParameters = true;
            ShowDevices = true;
        }
    }

    public bool MidiMapMode => Session.MidiMapMode;

    DeviceBoxViewModel? _hotSwap;

    /// <summary>
    /// Hot-swap: while set, the browser offers the hotly swapped device's
    /// presets as single clicks; each click replaces its device on the
    /// selected track in place (routing and macros keep their wires) and the
    /// device window stays open on the new device.
    /// </summary>
    public DeviceBoxViewModel? HotSwap
    {
        get => _hotSwap;
        set
        {
            if (!Set(ref _hotSwap, value)) return;
            foreach (var d in Device.Devices) d.RaiseHotSwap();
            if (value is not null && !value.IsSampleHotSwap)
            {
                ShowBrowser = true;
                Browser.ShowPresets(value.Type);
                InfoText = $"Hot-swap: presets you select in the browser load into {value.Name}. Esc ends.";
            }
            else if (value is not null)
            {
                ShowBrowser = true;
                Browser.ShowSamples();
                InfoText = value.IsDrumRack
                    ? $"Hot-swap: samples you select in the browser go to pad {value.SelectedPad + 1}, " +
                      "kits replace all pads. Esc ends."
                    : "Hot-swap: samples you select in the browser load into the Sampler. Esc ends.";
            }
            else InfoText = "";
        }
    }

    /// <summary>Which LFO output the mapping gesture wires (0-based).</summary>
    public int ModulationMapOutput { get; set; }

    (ulong Track, ulong Id)? _modulationMapSource;

    /// <summary>
    /// Modulation mapping mode: set to a modulator device, then the next
    /// parameter control you pick (Modular style) becomes modulation-mapped
    /// by it. Esc or the Map button's second click cancels.
    /// </summary>
    public (ulong Track, ulong Id)? ModulationMapSource
    {
        get => _modulationMapSource;
        set
        {
            if (!Set(ref _modulationMapSource, value)) return;
            foreach (var d in Device.Devices) d.RaiseMapping();
            InfoText = value is null ? "" : "Click a parameter of any device to map the modulator; Esc cancels.";
        }
    }

    /// <summary>Called by ParamViewModel when picked while mapping a modulation.</summary>
    public bool TryMapModulation(ParamViewModel param)
    {
        if (ModulationMapSource is not (var srcTrack, var srcId)) return false;
        if (param.Owner.ParamDevice is not (var targetTrack, var targetId)) return false;
        // Mapping a device onto itself is refused unless it is a macro rack and the parameter
        // belongs to a different macro output than the one being wired. The empty branch is the
        // allowed case, and control falls through to the mapping.
        if ((targetTrack, targetId) == (srcTrack, srcId))
        {
            // Routing a modulator into its own source parameter forms a cycle.
            if (Session.IsMacroRack(srcTrack, srcId) &&
                MacroDependencies.OutputOf(param.Info.Id) != ModulationMapOutput) {}
            else
            {
                InfoText = "A modulator cannot control its own source parameter.";
                // The result is true even though nothing was mapped: the pick was consumed, so the
                // caller does not treat the click as a normal parameter click. Mapping mode stays
                // on so another parameter can be picked.
                return true;
            }
        }

        // Mapping mode is cleared before executing, so only the first valid pick maps.
        ModulationMapSource = null;
        var args = new JsonObject
        {
            ["sourceTrackId"] = srcTrack,
            ["sourceDeviceId"] = srcId,
            ["targetTrackId"] = targetTrack,
            ["targetDeviceId"] = targetId,
            ["param"] = param.Info.Id,
        };
        var isMacro = Session.IsMacroRack(srcTrack, srcId);
        // Macro outputs are numbered from 1 by the command and from 0 by ModulationMapOutput.
        // Output 0 becomes macro 1.
        if (isMacro) args["macro"] = ModulationMapOutput + 1;
        Execute(isMacro ? "macro.map" : "modulation.map", args);
        return true;
    }

    /// <summary>Enters or leaves MIDI map mode. While on, clicking any knob, fader, pad or key picks it for learning.</summary>
    public void ToggleMidiMapMode()
        => Execute("midi.setMapMode", new JsonObject { ["on"] = !Session.MidiMapMode });

    /// <summary>
    /// Arms 'touch-to-learn': a click on a controller gesture assigns the next
    /// incoming message (which note/CC the pad sends) to this target.
    /// </summary>
    public void StartMidiLearn(ulong trackId, MidiMapTarget target)
        => Execute("midi.learn", new JsonObject { ["trackId"] = trackId, ["target"] = target.ToString() });

    /// <summary>Removes the mapping on the target an overlay is showing hints for.</summary>
    public bool UnmapLearnTarget()
    {
        if (Session.MidiLearnTarget is not var (trackId, target)) return false;
        if (Session.FindMidiMapping(trackId, target) is not { } mapping) return false;
        Execute("midi.unmap", new JsonObject { ["source"] = mapping.Source.ToString() });
        return true;
    }

    /// <summary>Human-readable name of a mappable target, resolved against the current song.</summary>
    public string MidiTargetName(ulong trackId, MidiMapTarget target)
    {
        if (target.IsGlobal) return target.Kind.ToString();

        var owner = trackId == 0 ? "Master" : Session.Project.FindTrack(trackId)?.Name ?? "?";
        var param = target.Param is { } t ? AutomationTargetName(trackId, t) : target.Kind.ToString();
        return $"{owner}: {param}";
    }

    string MidiMapStatus()
    {
        if (Session.MidiLearnTarget is not var (trackId, target))
            return "MIDI Map Mode: click a control to map it. Cmd/Ctrl+M or Esc leaves the mode.";

        var name = MidiTargetName(trackId, target);
        return Session.FindMidiMapping(trackId, target) is { } mapping
            ? $"{name} — mapped to {mapping.Source.Display}. Move another controller to remap, Delete removes the mapping."
            : $"{name} — move a knob or press a key on a MIDI controller.";
    }

    /// <summary>Human-readable name of a mappable parameter, resolved against the current song.</summary>
    public string AutomationTargetName(ulong trackId, AutomationTarget target)
    {
        switch (target.Kind)
        {
            case AutomationKind.Volume: return "Volume";
            case AutomationKind.Pan: return "Pan";
            case AutomationKind.Send: return $"Send {Session.Project.ReturnLetter(target.Id)}";
            default:
                // AutomationDevices returns value tuples, so a missing id yields default with a
                // null Name. The `device ?? "Device"` fallback below covers that case.
                var device = AutomationDevices(trackId).FirstOrDefault(d => d.Id == target.Id).Name;
                string? param = null;
                try
                {
                    param = Session.WithMacroNames(trackId, target.Id,
                        Session.DeviceParameters(trackId, target.Id)).FirstOrDefault(p => p.Id == target.Param)?.Name;
                }
                catch (ArgumentException) { /* device gone; fall back to the id below */ }
                return $"{device ?? "Device"}: {param ?? target.Param}";
        }
    }

    /// <summary>Every automatable parameter of a track, for the automation panel's target picker.</summary>
    public IReadOnlyList<(string Group, string Label, AutomationTarget Target)> AutomationChoices(ulong trackId)
    {
        var list = new List<(string, string, AutomationTarget)>
        {
            ("Mixer", "Volume", AutomationTarget.Volume),
            ("Mixer", "Pan", AutomationTarget.Pan),
        };
        var project = Session.Project;
        var track = project.FindTrack(trackId);
        if (track is { IsReturn: false })
            foreach (var ret in project.Returns)
                list.Add(("Mixer", $"Send {project.ReturnLetter(ret.Id)}", AutomationTarget.Send(ret.Id)));

        foreach (var (deviceId, deviceName) in AutomationDevices(trackId))
        {
            // Only devices the session can resolve to a slot are listed. Otherwise
            // DeviceParameters could fail for a stale id.
            if (Session.DeviceSlot(trackId, deviceId) is not { } slot) continue;
            foreach (var p in Session.WithMacroNames(trackId, deviceId, Session.DeviceParameters(trackId, deviceId)))
                list.Add((deviceName, p.Name, AutomationTarget.Device(deviceId, p.Id)));
        }
        return list;
    }

    IReadOnlyList<(ulong Id, string Name)> AutomationDevices(ulong trackId)
    {
        var list = new List<(ulong Id, string Name)>();
        if (Session.Project.FindTrack(trackId)?.Instrument is { } instrument)
            list.Add((0, instrument.DisplayName));
        list.AddRange(Session.DevicesOf(trackId).Select(d => (d.Id, d.Name)));

        // Devices that share a name each get a running number so the
        // picker can tell them apart.
        var counts = list.GroupBy(d => d.Name).ToDictionary(g => g.Key, g => g.Count());
        var seen = new Dictionary<string, int>();
        return list.Select(d =>
        {
            seen[d.Name] = seen.GetValueOrDefault(d.Name) + 1;
            return (d.Id, counts[d.Name] > 1 ? $"{d.Name} ({seen[d.Name]})" : d.Name);
        }).ToList();
    }

    internal void RefreshTrackList() => SyncFromSession();

    bool _loudnessWasPlaying;

    private void UpdateMeters()
    {
        // The elapsed time since the previous tick is measured, not assumed, so meter decay stays
        // correct when ticks arrive late.
        var elapsed = _meterClock.Elapsed.TotalSeconds;
        _meterClock.Restart();
        foreach (var track in Tracks) track.UpdateMeter(Session.ReadMeter(track.Id), elapsed);
        Master.UpdateMeter(Session.ReadMeter(0), elapsed);

        if (ShowTrackCpu)
        {
            var engine = Session.Engine;
            foreach (var track in Tracks) track.UpdateCpu(engine.TrackCpuLoad(track.Id));
            Master.UpdateCpu(engine.TrackCpuLoad(0));
        }

        // Loudness is reset only on the stopped-to-playing edge, so each playback run measures
        // from zero.
        if (IsPlaying && !_loudnessWasPlaying) Master.ResetLoudness();
        _loudnessWasPlaying = IsPlaying;
        Master.UpdateLoudness(Session.Engine);
    }

    public JsonNode? Execute(string name, JsonObject? args = null)
    {
        // Async and render commands are fired without awaiting. The result is always null, and
        // errors surface through InfoText in ExecuteAsync.
        if (Commands.IsAsync(name) || IsTrackRenderOperation(name))
        {
            ExecuteAsync(name, args);
            return null;
        }
        try
        {
            return Commands.Execute(name, args);
        }
        catch (CommandException ex)
        {
            InfoText = ex.Message;
            return null;
        }
    }

    static bool IsTrackRenderOperation(string name) =>
        name is "track.freeze" or "track.bounceInPlace" or "track.bounceToNewTrack";

    public async Task<JsonNode?> ExecuteAsync(string name, JsonObject? args = null)
    {
        // Render operations are routed to their Async variants, so a synchronous name still
        // renders off the UI thread.
        if (IsTrackRenderOperation(name)) name += "Async";
        var rendering = name is "track.freezeAsync" or "track.bounceInPlaceAsync" or "track.bounceToNewTrackAsync";
        if (rendering) InfoText = "Rendering track… Right-click a track → Cancel Bounce / Freeze to stop.";
        try
        {
            var result = await Commands.ExecuteAsync(name, args ?? new JsonObject());
            // After Dispose, InfoText is left alone, because a render can complete after the view
            // model has been torn down.
            if (rendering && !_disposed) InfoText = "Track render completed.";
            return result;
        }
        catch (OperationCanceledException)
        {
            if (!_disposed) InfoText = rendering ? "Track render cancelled." : "Operation cancelled.";
            return null;
        }
        catch (CommandException ex)
        {
            if (!_disposed) InfoText = ex.Message;
            return null;
        }
    }

    public IDisposable BeginGesture(string label) => Session.BeginUndoGroup(label);

    public void SetTempo(double bpm)
        => Execute("song.setTempo", new JsonObject { ["bpm"] = bpm });

    public void SetTimeSignature(int numerator, int denominator)
        => Execute("song.setTimeSignature", new JsonObject { ["numerator"] = numerator, ["denominator"] = denominator });

    public void SetLoop(LoopRegion loop)
        => Execute("song.setLoop", new JsonObject { ["enabled"] = loop.Enabled, ["start"] = loop.Start, ["end"] = loop.End });

    /// <summary>Sets the loop's start in beats, keeping its length (a drag of the ruler's Loop In handle).</summary>
    public void SetLoopStart(double start)
        => Execute("song.setLoop", new JsonObject { ["start"] = start, ["end"] = start + Session.Project.Loop.Length });

    /// <summary>Sets the loop's length in beats, keeping its start (a drag of the ruler's Loop Out handle).</summary>
    public void SetLoopLength(double length)
        => Execute("song.setLoop", new JsonObject { ["end"] = Session.Project.Loop.Start + length });

    /// <summary>
    /// Sets a track's height. Source is the track whose drag/gesture started the
    /// resize; when "all tracks" is on, every track gets the source's base height
    /// plus its own expansion.
    /// </summary>
    public void ResizeTracks(TrackViewModel source, double height, bool allTracks)
    {
        if (allTracks)
        {
            // Keep each track's extra (automation lanes, takes) so a
            // shared height change never wipes out their expansion.
            foreach (var track in Tracks)
                track.Height = height - source.AutomationExpansionHeight
                                      - source.TakeExpansionHeight
                                      + track.AutomationExpansionHeight
                                      + track.TakeExpansionHeight;
        }
        else
        {
            source.Height = height;
        }
    }

    /// <summary>Step the selected track's height by <c>+12</c> (taller) or <c>-12</c> (shorter) px.</summary>
    public void StepSelectedTrackHeight(int direction)
    {
        if (SelectedTrack is { } t) t.Height += direction * 12;
    }

    /// <summary>Scales every track's height by a factor, leaving the zoom-exclusive mode.</summary>
    public void ZoomTracks(double factor)
    {
        _zoomedFrom.Clear();
        foreach (var track in Tracks) track.Height *= factor;
        RaiseTrackZoom();
    }

    /// <summary>Sets every track to the minimum height plus its own expansion.</summary>
    public void EqualizeTrackHeights()
    {
        _zoomedFrom.Clear();
        foreach (var track in Tracks)
            track.Height = 56 + track.AutomationExpansionHeight + track.TakeExpansionHeight;
        RaiseTrackZoom();
    }

    /// <summary>
    /// True while the selected track is zoomed to the viewport height; toggling
    /// back restores its prior height.
    /// </summary>
    public bool IsTrackZoomExclusive
    {
        get
        {
            var target = SelectedTrack;
            return target is not null && IsTrackZoomed(target);
        }
    }

    public bool IsTrackZoomed(TrackViewModel track) => _zoomedFrom.ContainsKey(track.Id);

    public void ToggleTrackZoomExclusive(double availableHeight, TrackViewModel? targetTrack = null)
    {
        // Heights of 50 or less are treated as not yet measured. The last known viewport is used
        // instead, never less than 200.
        if (availableHeight > 50) TracksViewportHeight = availableHeight;
        else availableHeight = Math.Max(200, TracksViewportHeight);

        if (targetTrack is not null && !ReferenceEquals(targetTrack, SelectedTrack))
            targetTrack.Select();

        if (SelectedTrack is not { } target) return;

        var extras = target.AutomationExpansionHeight + target.TakeExpansionHeight;
        // A zoomed track toggles back to its stored base height. The current expansion is re-added
        // because lanes may have changed while zoomed.
        if (_zoomedFrom.Remove(target.Id, out var prior))
            target.Height = prior + extras;
        else if (target.IsTrackExpanded)
            target.Height = 56 + extras;
        else
        {
            // Only the base height is stored, so the expansion can be recomputed on restore. The
            // zoom height is kept between 56 and 400.
            _zoomedFrom[target.Id] = target.BaseHeight;
            target.Height = Math.Clamp(availableHeight, 56, 400) + extras;
        }
        RaiseTrackZoom();
    }

    void RaiseTrackZoom()
    {
        Raise(nameof(IsTrackZoomExclusive));
        foreach (var track in Tracks) track.RaiseUnfoldChanged();
    }

    public void SelectAdjacentTrack(int direction)
    {
        if (Tracks.Count == 0) return;
        // With no selection the index is -1, so direction +1 selects the first track. The clamp
        // keeps the selection at the list ends instead of wrapping.
        var i = SelectedTrack is { } t ? Tracks.IndexOf(t) : -1;
        Tracks[Math.Clamp(i + direction, 0, Tracks.Count - 1)].Select();
    }

    public bool MasterCaptureRunning => Session.MasterCaptureRunning;

    public void Tick()
    {
        var engine = Session.Engine;
        engine.Idle();
        PollAudioDeviceEvents(engine);
        Session.PollSampleLoads();
        Session.PollPendingPlugins();
        Session.PollIsolatedDevices();
        if (ShowDj) DjTick?.Invoke(this, EventArgs.Empty);
        Session.PollMasterCapture();
        Raise(nameof(MasterCaptureRunning));
        var transport = engine.GetTransportState();
        var signature = new TimeSignature(transport.Numerator, transport.Denominator);
        Tempo = transport.Tempo;
        // With the DJ view shown, report the selected deck's transport
        // instead of the song's.
        IsPlaying = ShowDj ? Session.GetDjState(Session.DjSelectedDeck).Playing : transport.Playing;
        IsRecording = transport.Recording;
        IsCountingIn = transport.CountingIn;
        Session.WorkTime.Tick(transport.Playing || transport.Recording);
        // _tickCount is only incremented further down, so every modulo check in this method before
        // that point sees the same count.
        if (_tickCount % 15 == 0) { RefreshWorkTime(); RefreshSectionEnergy(); }

        if (transport.CountingIn)
        {
            // Elapsed count-in beats are computed from bars × beats per bar minus the remaining
            // beats. The bar shown counts down, for example -2, then -1.
            var elapsed = signature.BeatsPerBar * transport.CountInBars - transport.CountInRemaining;
            var eighth = MusicalPosition.FromBeats(elapsed, signature);
            PositionText = $"-{transport.CountInBars - eighth.Bar + 1}. {eighth.Beat}. {eighth.Sixteenth}";
        }
        else
        {
            var pos = MusicalPosition.FromBeats(transport.Beat, signature);
            PositionText = pos.ToString();
        }
        TimeText = FormatTime(transport.Seconds);
        Timeline.PlayheadBeat = transport.Beat;
        Timeline.Playing = transport.Playing;
        Timeline.StartMarker = Session.StartMarker;
        // A selected launcher slot shows its position only while that slot's scene is the one
        // playing. Otherwise the editor shows the arrangement beat relative to the clip start, and
        // -1 hides the playhead.
        Editor.Playhead = SelectedSessionSlot is (var slotTrackId, var slotSceneId)
            ? (Session.LauncherState(slotTrackId).Playing == Session.Project.IndexOfScene(slotSceneId)
                ? Session.LauncherState(slotTrackId).Position
                : -1)
            : Editor.Clip is { } clip
                ? transport.Beat - clip.Start
                : -1;
        if (ShowSessionEnvelope) SessionEnvelope.RefreshPlayback();
        Session.PollRecording();
        RefreshTransitionAudition();
        RefreshLiveTransition();
        RefreshFitAudition();
        Raise(nameof(IsArrangementOverridden));
        Session.PollMidiInput();
        Session.PollLoopers();
        Session.PollCapturedMidi();
        Raise(nameof(CanCaptureMidi));
        UpdateMeters();
        // Warn when the engine reports new disk-streaming misses.
        if (_tickCount % 30 == 0 && engine.StreamMisses is var misses && misses > _streamMisses)
        {
            _streamMisses = misses;
            InfoText = "Disk streaming fell behind: a long audio file dropped out. " +
                       "Use a faster disk or a larger audio buffer.";
        }
        // The CPU readout updates every sixth tick, clamped to 0–100.
        if (_tickCount % 6 == 0)
        {
            var cpu = Math.Clamp(Math.Round((double)Session.Engine.CpuLoad), 0, 100);
            CpuPercent = cpu;
            CpuText = $"{(int)cpu}%";
        }
        // The spectrum updates at half the meter rate.
        if (_tickCount % 2 == 0)
        {
            foreach (var track in _trackCache.Values) track.Spectrum.Update();
            Master.Spectrum.Update();
        }
        // The pre-increment here advances the tick counter once per Tick, for all the checks
        // above.
        if (++_tickCount % 10 == 0 && ShowDevices) Device.RefreshPluginValues();
        if (ShowDevices) foreach (var device in Device.Devices) device.RefreshModulation();
        Scripts.Host.Tick();
        External.Tick(this);
    }

    private void PollAudioDeviceEvents(AudioEngine engine)
    {
        var (serial, lastEvent) = engine.AudioDeviceEvents();
        // Events are detected by serial number, so a repeat of the same event kind still notifies,
        // and an unchanged serial does no work.
        if (serial == _audioDeviceEvents) return;
        _audioDeviceEvents = serial;
        RefreshAudioStatus();
        var status = engine.GetAudioStatus();
        InfoText = lastEvent switch
        {
            AudioDeviceEvent.Disconnected => $"Audio device disconnected — playing through {status.DeviceName}.",
            AudioDeviceEvent.DefaultChanged => $"Default output changed — playing through {status.DeviceName}.",
            AudioDeviceEvent.RateChanged => $"Audio device sample rate changed — audio restarted at {status.SampleRate / 1000.0:0.#} kHz.",
            AudioDeviceEvent.TrackingFailed => "Audio device disconnected and no output could be opened. Choose a device in Preferences → Audio.",
            _ => InfoText,
        };
    }

    public void RefreshAudioStatus()
    {
        var status = Session.Engine.GetAudioStatus();
        AudioStatusText = status.Running
            ? $"{status.DeviceName} · {status.SampleRate / 1000.0:0.#} kHz · {status.BufferSize}{(status.InputChannels > 0 ? $" · in {status.InputChannels}" : "")}"
            : "Audio off";
        // Track input availability is refreshed only when the channel count changes. A stopped
        // engine counts as 0 inputs.
        var inputChannels = status.Running ? status.InputChannels : 0;
        if (InputChannelCount != inputChannels)
        {
            InputChannelCount = inputChannels;
            foreach (var track in _trackCache.Values) track.RefreshInputAvailability();
        }
    }

    /// <summary>Re-applies the MIDI inputs disabled in preferences.</summary>
    public void ApplyMidiSettings()
    {
        foreach (var name in Settings.DisabledMidiInputs)
        {
            // A device named in preferences may no longer exist. Its failure is skipped so the
            // remaining inputs are still disabled.
            try { Session.Engine.SetMidiInputEnabled(name, false); }
            catch (EngineException) { }
        }
    }

    public bool StartAudio()
    {
        var prefs = Settings.Audio;
        try
        {
            // Preference values are clamped before reaching the engine, so an edited settings file
            // cannot pass out-of-range CV or offset values.
            Session.Engine.CvFullScale = Math.Clamp(prefs.CvFullScale, 0.1f, 100);
            Session.Engine.SetCvTiming(prefs.CvCompensate, Math.Clamp(prefs.CvOffsetMs, -100f, 100f));
            Session.Engine.SetRecordOffset(Math.Clamp(prefs.RecordOffsetMs, -200f, 200f));
            LoadCvCalibrations();
            Session.Engine.ConfigureAudio(new AudioSettings(
                prefs.DeviceId, prefs.SampleRate, prefs.BufferSize, prefs.InputChannels, prefs.OutputChannels));
            Session.Engine.SetAudioThreads(AudioWorkerThreads(prefs.Threads));
            Session.Engine.StartAudio();
            InfoText = "";
            return true;
        }
        catch (EngineException ex)
        {
            InfoText = $"Audio device error: {ex.Detail}. Choose another device in Preferences.";
            return false;
        }
        finally
        {
            // The status line is refreshed on success and on failure alike, so it shows "Audio
            // off" after an error.
            RefreshAudioStatus();
        }
    }

    /// <summary>
    /// Audio worker thread count: 0 = automatic (CPU count minus one,
    /// capped), otherwise an explicit total that includes the calling thread.
    /// </summary>
    public static int AudioWorkerThreads(int threads)
        => threads <= 0
            ? Math.Clamp(Environment.ProcessorCount - 1, 0, 8)
            : Math.Clamp(threads - 1, 0, 32);

    public void SetInfo(string text) => InfoText = text;

    /// <summary>Persists preferences. Best effort: a read-only config directory must not crash the app.</summary>
    public void SaveSettings()
    {
        try { SettingsStore.Save(Settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            InfoText = $"Could not save settings: {ex.Message}";
        }
    }

    public void Dispose()
    {
        // Dispose is idempotent. The flag is also read by ExecuteAsync, so late completions leave
        // InfoText alone.
        if (_disposed) return;
        _disposed = true;
        (_macroRunOwner ?? this)._actionMacroCancellation?.Cancel();
        Plugins.Changed -= _pluginChanged;
        Session.Changed -= _sessionChanged;
        Session.Warning -= _sessionWarning;
        Settings.ActionMacrosChanged -= new EventHandler(OnActionMacrosChanged);
        Scripts.Dispose();
        PluginThumbnails.Dispose();
        Browser.StopPictures();
        External.ClearTarget(this);
        if (_ownsExternal) External.Dispose();
        License.Changed -= _licenseChanged;
        ShutdownCollaboration();
        if (_ownsLicense) License.Dispose();
        // The session is disposed last, after every handler has been detached from it and its
        // collaborators.
        Session.Dispose();
    }

    internal bool MixerShowsSpace { get; private set; }
}
