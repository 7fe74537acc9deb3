/*
 * Registers the application-preference commands and exposes the main window's view state. That
 * state covers which view is visible, the saved panel widths, the session-slot selection, the
 * Smart Macros summary text and three long audio jobs built on stems. Preference commands check
 * their arguments first, then write through UpdateSettings or pass the work to another command.
 * Session and hybrid views turn the DJ view off through a command before they switch on. The three
 * async audio methods share one pattern: capture the session, subscribe a progress handler that
 * posts status text to the UI thread, run one command, and unsubscribe in finally. Result text is
 * written only while the view model is alive and the same session is still current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;

namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each call to Setting registers one command, so this method must run once before any
    /// preference command can be executed through Commands.
    /// </summary>
    void RegisterPreferenceOperations()
    {
        // Every preference command gets the same description, the Settings category and
        // AllowInScripts = false. The adapter calls run and returns null because these commands
        // produce no result.
        void Setting(string id, string title, IReadOnlyList<CommandParameter> parameters, Action<CommandArgs> run)
        {
            Commands.Register(
                new CommandInfo(id, title, "Application preference; saved at once.", parameters, "null", false)
                { Category = "Settings", AllowInScripts = false },
                new Func<CommandArgs, JsonNode?>(a =>
                {
                    run(a);
                    return null;
                }));
        }
        CommandParameter Arg(string name, CommandParamType type, string text) => new(name, type, text, true);

        Setting("preferences.setExclusiveSolo", "Exclusive Solo",
            [Arg("enabled", CommandParamType.Boolean, "A click on Solo clears the other tracks; the command key inverts it.")],
            a => UpdateSettings(() => Settings.ExclusiveSolo = a.Boolean("enabled", null)));
        Setting("preferences.setExclusiveArm", "Exclusive Arm",
            [Arg("enabled", CommandParamType.Boolean, "A click on Arm disarms the other tracks; the command key inverts it.")],
            a => UpdateSettings(() => Settings.ExclusiveArm = a.Boolean("enabled", null)));
        // IsFinite is checked before the range because NaN fails both comparisons and would
        // otherwise pass. For example, 7 throws, −60 is accepted and NaN throws. A throw happens
        // before UpdateSettings, so nothing is stored.
        Setting("preferences.setNewTrackVolume", "New Track Volume",
            [Arg("db", CommandParamType.Number, "−60..6 dB: the fader of tracks created from now on.")],
            a =>
            {
                double db = a.Number("db", null);
                if (!double.IsFinite(db) || db < -60 || db > 6)
                    throw new ArgumentException("New track volume must be −60..6 dB.");
                UpdateSettings(() => Settings.NewTrackVolumeDb = db);
            });
        Setting("preferences.setUndoSteps", "Undo Steps",
            [Arg("steps", CommandParamType.Integer, "10..1000 steps kept for each project.")],
            a =>
            {
                // Both bounds are inclusive: 10 and 1000 are accepted, while 9 and 1001 throw
                // before any setting changes.
                int steps = a.Integer("steps", null);
                if (steps < 10 || steps > 1000)
                    throw new ArgumentException("Undo steps must be 10..1000.");
                UpdateSettings(() => Settings.UndoSteps = steps);
            });
        Setting("preferences.setProjectBackups", "Project Backups",
            [Arg("count", CommandParamType.Integer, "1..100 dated copies kept in a project's Backup folder.")],
            a =>
            {
                int count = a.Integer("count", null);
                if (count < 1 || count > 100)
                    throw new ArgumentException("Project backups must be 1..100.");
                // One UpdateSettings call sets both the saved recovery setting and
                // ProjectBackups.Keep, so the two values change together.
                UpdateSettings(() =>
                {
                    Settings.Recovery.BackupsKept = count;
                    ProjectBackups.Keep = count;
                });
            });
        Setting("preferences.setPlayheadFollow", "Playhead Follow",
            [Arg("mode", CommandParamType.String, "page (jump at the edge), scroll (playhead in the middle) or off.")],
            a =>
            {
                string mode = a.String("mode", null);
                // The match is exact and case-sensitive, so "Page" or " page" is rejected.
                if (mode is not ("page" or "scroll" or "off"))
                    throw new ArgumentException("Choose page, scroll or off.");
                UpdateSettings(() => Settings.PlayheadFollow = mode);
            });
        Setting("preferences.setPreferredPluginFormat", "Preferred Plug-in Format",
            [Arg("format", CommandParamType.String, "all, clap, vst3 or au: a plug-in installed in several formats shows once.")],
            a =>
            {
                string format = a.String("format", null);
                // The format is checked against PluginFormatPreference.Choices and then handed to
                // the browser rather than written through UpdateSettings. Raise("Settings") still
                // notifies bindings that read settings.
                if (!PluginFormatPreference.Choices.Contains(format))
                    throw new ArgumentException("Choose all, clap, vst3 or au.");
                Browser.SetPreferredPluginFormat(format);
                Raise("Settings");
            });
        Setting("preferences.setAutoOpenPluginEditors", "Open Plug-in Windows",
            [Arg("enabled", CommandParamType.Boolean, "A plug-in added to a track opens its window.")],
            a => UpdateSettings(() => Settings.AutoOpenPluginEditors = a.Boolean("enabled", null)));
        Setting("preferences.setControllerTakeover", "Controller Takeover",
            [Arg("mode", CommandParamType.String, "pickup (waits until the fader reaches the value) or jump (applies at once).")],
            a =>
            {
                // Checking the mode is left to controller.setTakeover. If that command throws,
                // SaveSettings and the notification are never reached.
                Commands.Execute("controller.setTakeover", new JsonObject { ["mode"] = a.String("mode", null) });
                SaveSettings();
                Raise("Settings");
            });
        Setting("preferences.setOpenLastProject", "Open Last Project at Start",
            [Arg("enabled", CommandParamType.Boolean, "Open the most recent project when the application starts, instead of the start window.")],
            a => UpdateSettings(() => Settings.OpenLastProjectAtStart = a.Boolean("enabled", null)));
        Setting("preferences.exportSettings", "Export Settings",
            [Arg("path", CommandParamType.String, "File to write. The access token of external control is left out.")],
            a =>
            {
                // The path is made absolute against the process's current directory. IO and access
                // errors become ArgumentException, so they surface as a bad argument, while other
                // exception types propagate unchanged.
                try { SettingsStore.Export(Settings, Path.GetFullPath(a.String("path", null))); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    throw new ArgumentException("Cannot write the file: " + exception.Message);
                }
            });
        Setting("preferences.importSettings", "Import Settings",
            [Arg("path", CommandParamType.String, "An exported settings file; it applies at the next start.")],
            a =>
            {
                // Only the import is scheduled here. The raise makes bindings re-read
                // SettingsImportPending so the pending state shows.
                SettingsStore.ScheduleImport(Path.GetFullPath(a.String("path", null)));
                Raise("SettingsImportPending");
            });
        Setting("preferences.cancelSettingsImport", "Cancel Settings Import", Array.Empty<CommandParameter>(),
            _ =>
            {
                // Cancelling raises the same name as scheduling, so SettingsImportPending is read
                // again and the pending state clears in the view.
                SettingsStore.CancelImport();
                Raise("SettingsImportPending");
            });
    }

    public bool SettingsImportPending => SettingsStore.HasPendingImport;

    /// <summary>
    /// Returns the first entry of RecentProjects, in list order, that still exists as a directory
    /// or a file. It returns null when the setting is off or no entry exists.
    /// </summary>
    public string? StartupProject()
    {
        if (Settings.OpenLastProjectAtStart)
            return Settings.RecentProjects.FirstOrDefault(path => Directory.Exists(path) || File.Exists(path));
        return null;
    }

    public bool ShowSession
    {
        // The getter reports false while DJ mode is on, even if the stored flag is true, so the DJ
        // view wins.
        get => _showSession && !ShowDj;
        set
        {
            // Only switching on disables DJ, and it does so through the dj.setEnabled command.
            // Setting false leaves DJ mode alone.
            if (value && ShowDj)
                Execute("dj.setEnabled", new JsonObject { ["enabled"] = false });
            // ShowMatrix, ShowArrangement and ShowMasterCapturePanel are raised only when the
            // stored flag actually changed.
            if (Set(ref _showSession, value, "ShowSession"))
            {
                Raise("ShowMatrix");
                Raise("ShowArrangement");
                Raise("ShowMasterCapturePanel");
            }
            // The raw _showMatrix field is tested, so the matrix is switched off whenever session
            // view is switched on.
            if (value && _showMatrix)
                ShowMatrix = false;
        }
    }

    public bool ShowDj => Session.DjEnabled;

    public event EventHandler? DjTick;

    /// <summary>
    /// Arrangement is the fallback view, shown when none of session, DJ or matrix is shown. The
    /// hybrid flag plays no part in it.
    /// </summary>
    public bool ShowArrangement => !ShowSession && !ShowDj && !ShowMatrix;

    public bool ShowHybrid
    {
        get => _showHybrid && !ShowDj;
        set
        {
            if (value && ShowDj)
                Execute("dj.setEnabled", new JsonObject { ["enabled"] = false });
            // Session and matrix are turned off only when hybrid actually changed to true. Turning
            // hybrid off leaves the other views as they are.
            if (Set(ref _showHybrid, value, "ShowHybrid") && value)
            {
                ShowSession = false;
                ShowMatrix = false;
            }
        }
    }

    public double HybridWidth
    {
        get
        {
            double width = Settings.HybridWidth;
            // The test !(width > 0) rejects zero, negatives and NaN; IsFinite rejects infinity.
            // Such values read as 260, and others are clamped. For example, a stored 100 reads as
            // 160.
            if (!(width > 0) || !double.IsFinite(width)) return 260;
            return Math.Clamp(width, 160, MaxHybridWidth);
        }
        set
        {
            // Non-finite input becomes 260 before clamping. A result within half a unit of the
            // current value is ignored without a notification.
            double width = Math.Clamp(double.IsFinite(value) ? value : 260, 160, MaxHybridWidth);
            if (Math.Abs(width - HybridWidth) < 0.5) return;
            Settings.HybridWidth = width;
            Raise("HybridWidth");
        }
    }

    public double TrackHeaderWidth
    {
        get
        {
            double width = Settings.TrackHeaderWidth;
            // This uses the same scheme as HybridWidth, except that the default and the minimum
            // are both 236. A stored 200 reads as 236, and a stored 0 also reads as 236.
            if (!(width > 0) || !double.IsFinite(width)) return 236;
            return Math.Clamp(width, 236, MaxTrackHeaderWidth);
        }
        set
        {
            double width = Math.Clamp(double.IsFinite(value) ? value : 236, 236, MaxTrackHeaderWidth);
            // The comparison uses the clamped getter value, so setting 100 when the width is
            // already 236 changes nothing.
            if (Math.Abs(width - TrackHeaderWidth) < 0.5) return;
            Settings.TrackHeaderWidth = width;
            Raise("TrackHeaderWidth");
        }
    }

    public bool IsArrangementOverridden => Session.IsArrangementOverridden;

    public double? SessionRecordLength
    {
        get => _sessionRecordLength;
        set => Set(ref _sessionRecordLength, value, "SessionRecordLength");
    }

    public (ulong Track, ulong Scene)? SelectedSessionSlot => _selectedSessionSlot;

    public IReadOnlyList<(ulong Track, ulong Scene)> SelectedSessionSlots => _selectedSessionSlots;

    public (ulong Track, ulong Scene)? SessionPasteTarget => _sessionPasteTarget;

    /// <summary>
    /// Clears the clip selection and selects the slot's track. Without add, the selection becomes
    /// this one slot; with add, the click toggles the slot in or out.
    /// </summary>
    public void SelectSessionSlot(ulong trackId, ulong sceneId, bool add = false)
    {
        Session.SelectClip(null, null);
        Session.SelectTrack(trackId);
        if (!add)
            _selectedSessionSlots.Clear();
        if (add && _selectedSessionSlots.Contains((trackId, sceneId)))
            _selectedSessionSlots.Remove((trackId, sceneId));
        else
            _selectedSessionSlots.Add((trackId, sceneId));
        // The paste target is always the clicked slot, even when add toggled it out of the
        // selection. The project generation is recorded alongside it.
        _sessionPasteGeneration = Session.ProjectGeneration;
        Set<(ulong, ulong)?>(ref _sessionPasteTarget, (trackId, sceneId), "SessionPasteTarget");
        // SelectedSessionSlot is the last slot in the list, or null when empty. For example, with
        // the selection [(1,1)], an add-click on (1,1) empties the list, SelectedSessionSlot
        // becomes null and the paste target stays (1,1).
        Set<(ulong, ulong)?>(ref _selectedSessionSlot,
            _selectedSessionSlots.Count > 0 ? _selectedSessionSlots[^1] : null, "SelectedSessionSlot");
        Raise("SelectedSessionSlots");
        ShowDevices = false;
        SyncFromSession();
    }

    public void DeleteSessionSelection()
    {
        // Runs all deletions inside one gesture scope named "Delete Session Clips".
        using (BeginGesture("Delete Session Clips"))
        {
            // Iterates a copy, so changes to the selection list while commands run cannot break
            // the enumeration. Slots with no clip are skipped.
            foreach (var (trackId, sceneId) in _selectedSessionSlots.ToArray())
            {
                if (Session.SessionClip(trackId, sceneId) is not null)
                    Execute("session.deleteClip", SlotArgs(trackId, sceneId));
            }
        }
    }

    public async Task ImportSessionFilesAsync(IReadOnlyList<string> paths, ulong trackId, ulong sceneId)
    {
        // Only non-MIDI files are preloaded. The returned list names the files that could not be
        // loaded, and those are left out of the import.
        IReadOnlyList<string> failed = await Session.Samples.PreloadAsync(
            paths.Where(p => !DawSession.IsMidiLibraryFile(p)).ToList());
        TrackModel? track = Session.Project.FindTrack(trackId);
        // When the track is gone, has no clips, or the scene no longer exists after the await, the
        // method returns without importing anything and without reporting failures.
        if (track is null || !track.HasClips || Session.Project.IndexOfScene(sceneId) < 0)
            return;
        int scene = Session.Project.IndexOfScene(sceneId);
        using (BeginGesture("Import Session Audio"))
        {
            // Files fill consecutive scenes downward from the target, adding a scene when the
            // index passes the end. For example, three files dropped on index 4 of 5 scenes use
            // index 4 and then add scenes for indices 5 and 6.
            foreach (string path in paths.Where(p => !failed.Contains(p)))
            {
                if (scene >= Session.Scenes.Count)
                    Execute("session.addScene", null);
                JsonObject args = SlotArgs(trackId, Session.Scenes[scene++].Id);
                args["path"] = path;
                // MIDI library files go to clip.importMidi; all other files go to
                // session.importAudio.
                Execute(DawSession.IsMidiLibraryFile(path) ? "clip.importMidi" : "session.importAudio", args);
            }
        }
        // Failed files are listed by file name only, joined with commas.
        if (failed.Count > 0)
            InfoText = "Not supported: " + string.Join(", ", failed.Select(Path.GetFileName));
    }

    public static JsonObject SlotArgs(ulong trackId, ulong sceneId) =>
        new() { ["trackId"] = trackId, ["sceneId"] = sceneId };

    public bool BuildSmartMacros(ulong trackId, ulong? deviceId)
    {
        // Assignment is always "auto". deviceId is added only when one is given; without it the
        // command receives just the track.
        var args = new JsonObject { ["trackId"] = trackId, ["assign"] = "auto" };
        if (deviceId is { } id)
            args["deviceId"] = id;
        // Any result that is not a JSON object, null included, counts as failure, and the status
        // text is left unchanged.
        if (Execute("device.buildSmartMacros", args) is not JsonObject result)
            return false;
        InfoText = SmartMacrosSummary(trackId, deviceId, result);
        return true;
    }

    internal string SmartMacrosSummary(ulong trackId, ulong? deviceId, JsonObject result)
    {
        // A missing macros array counts as zero knobs. Each macro's touches value adds to the
        // total, and a missing one counts as 0.
        JsonArray macros = result["macros"] as JsonArray ?? new JsonArray();
        int knobs = macros.Count;
        int touches = macros.Sum(m => m?["touches"]?.GetValue<int>() ?? 0);
        // For example, two macros with 3 and 0 touches give "Smart Macros: 2 knobs from 3
        // touches", while no touches give the parameter-order wording.
        string text = $"Smart Macros: {knobs} {(knobs == 1 ? "knob" : "knobs")}";
        text += touches <= 0
            ? " in parameter order (no usage recorded yet)"
            : $" from {touches} {(touches == 1 ? "touch" : "touches")}";
        // The preset name is looked up only when usage was recorded and a specific device was
        // named.
        if (touches > 0 && deviceId is { } id)
        {
            string? preset = SmartMacrosPreset(trackId, id);
            if (preset != null)
                text = text + " (preset “" + preset + "”)";
        }
        bool keystep = result["keystep"]?.GetValue<bool>() ?? false;
        bool apc40 = result["apc40"]?.GetValue<bool>() ?? false;
        // The KeyStep and APC40 flags are optional in the result and default to false. Each
        // combination adds its own suffix before the final period.
        if (keystep && apc40)
            text += ", KeyStep A1–B4 and APC40 Device knobs";
        else if (keystep)
            text += ", KeyStep A1–B4";
        else if (apc40)
            text += ", APC40 Device knobs";
        return text + ".";
    }

    string? SmartMacrosPreset(ulong trackId, ulong deviceId)
    {
        string? preset = default;
        try
        {
            // When the device is itself a rack (the rack found has the device's own id), no preset
            // is reported.
            DeviceRackModel? rack = Session.RackOfDevice(trackId, deviceId);
            if (rack is not null && rack.Id == deviceId)
                return null;
            // Only the preset name given through the out parameter is used. An ArgumentException
            // from any of these session lookups yields null instead.
            Session.ParameterUsage.ForDevice(Session.DeviceTypeOf(trackId, deviceId), Session.PresetNameOf(trackId, deviceId), out preset);
            return preset;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public bool ParameterUsageEnabled => Settings.ParameterUsageEnabled;

    public bool IsSeparatingStems => Session.IsSeparatingStems;

    public bool CanSeparateStems => Session.CanSeparateStems;

    void ReportStemFailure(Exception ex)
    {
        // The full exception always goes to standard error. The status text is set only while the
        // view model is not disposed.
        Console.Error.WriteLine(ex);
        if (!_disposed)
            InfoText = "Stem separation failed: " + ex.Message;
    }

    public async Task SeparateStemsAsync(ulong trackId, ulong clipId, IReadOnlyList<string>? stems = null)
    {
        // The session is captured so that the later checks compare against, and the finally block
        // unsubscribes from, the session this job started on.
        DawSession session = Session;
        if (!session.CanSeparateStems)
        {
            InfoText = session.StemsUnavailableReason;
            return;
        }
        string name = session.Project.FindTrack(trackId)?.FindClip(clipId)?.Name ?? "the clip";
        InfoText = "Separating stems of " + name + "…";
        // The progress callback fires on the worker's reader thread, so the status text is set on
        // the UI thread. The view model can be disposed or the session replaced before the posted
        // action runs; both checks keep a stale run from writing over the status text.
        Action<double> progress = fraction => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_disposed && ReferenceEquals(session, Session))
                InfoText = $"Separating stems of {name}… {fraction:P0}";
        });
        session.StemSeparationProgress += progress;
        var args = new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId };
        // Stems are sent only when the list is non-empty; null or empty leaves the choice to the
        // command.
        if (stems != null && stems.Count > 0)
            args["stems"] = new JsonArray(stems.Select(s => (JsonNode?)s).ToArray());
        try
        {
            JsonNode? result = await Commands.ExecuteAsync("audio.separateStems", args);
            // The result is dropped when the view model was disposed, the session was replaced, or
            // the command returned null.
            if (_disposed || !ReferenceEquals(session, Session) || result == null)
                return;
            List<string> made = result["stems"] is JsonArray array
                ? array.Select(n => n!["stem"]!.GetValue<string>()).ToList()
                : new List<string>();
            double seconds = result["seconds"]!.GetValue<double>();
            // A cached result says so; otherwise the time is shown in whole seconds, so 42.6
            // becomes "43 s".
            InfoText = "Stems of " + name + ": " + string.Join(", ", made)
                + (result["cached"]!.GetValue<bool>() ? " (from the cache)" : $" ({seconds:0} s)")
                + ". The original clip is off; Undo brings it back.";
        }
        catch (CommandException exception)
        {
            // Any command error whose message contains "cancel", in any case, is shown as a
            // cancellation; other messages are shown as they are.
            if (!_disposed)
                InfoText = exception.Message.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? "Stem separation cancelled." : exception.Message;
        }
        catch (OperationCanceledException)
        {
            if (!_disposed)
                InfoText = "Stem separation cancelled.";
        }
        catch (Exception exception)
        {
            ReportStemFailure(exception);
        }
        finally
        {
            // Unsubscribing in finally removes the handler after success, error or early return
            // alike.
            session.StemSeparationProgress -= progress;
        }
    }

    public async Task DrumsToDrumRackAsync(ulong trackId, ulong clipId, bool fromStem = true, bool kickDesigner = false)
    {
        DawSession session = Session;
        // The stem-availability check applies only when fromStem is true, so detection straight
        // from the clip runs without it. The progress text always says "Separating the drums".
        if (fromStem && !session.CanSeparateStems)
        {
            InfoText = session.StemsUnavailableReason;
            return;
        }
        string name = session.Project.FindTrack(trackId)?.FindClip(clipId)?.Name ?? "the clip";
        InfoText = fromStem ? "Separating the drums of " + name + "…" : "Finding the drums of " + name + "…";
        Action<double> progress = fraction => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_disposed && ReferenceEquals(session, Session))
                InfoText = $"Separating the drums of {name}… {fraction:P0}";
        });
        session.StemSeparationProgress += progress;
        var args = new JsonObject
        {
            ["trackId"] = trackId,
            ["clipId"] = clipId,
            ["fromStem"] = fromStem,
            ["kickDesigner"] = kickDesigner,
        };
        try
        {
            JsonNode? result = await Commands.ExecuteAsync("audio.drumsToDrumRack", args);
            if (_disposed || !ReferenceEquals(session, Session) || result == null)
                return;
            // Each pad is shown as its name and hit count. For example, a pad named Kick with 12
            // hits reads "Kick ×12".
            List<string> pads = result["pads"] is JsonArray array
                ? array.Select(n => $"{n!["name"]!.GetValue<string>()} ×{n["hits"]!.GetValue<int>()}").ToList()
                : new List<string>();
            string? kick = result["kick"]?.GetValue<string>();
            // The kick suffix appears only when the result has a non-empty kick string.
            InfoText = "Drums of " + name + " on a Drum Rack: " + string.Join(", ", pads)
                + (!string.IsNullOrEmpty(kick) ? " (kick: " + kick + ")" : "") + ". Undo removes it.";
        }
        catch (CommandException exception)
        {
            if (!_disposed)
                InfoText = exception.Message.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? "Cancelled." : exception.Message;
        }
        catch (OperationCanceledException)
        {
            if (!_disposed)
                InfoText = "Cancelled.";
        }
        catch (Exception exception)
        {
            ReportStemFailure(exception);
        }
        finally
        {
            session.StemSeparationProgress -= progress;
        }
    }

    public async Task BassToMidiAsync(ulong trackId, ulong clipId, bool fromStem = true, bool kickLock = true)
    {
        DawSession session = Session;
        // As with drums, availability is checked only for the stem route.
        if (fromStem && !session.CanSeparateStems)
        {
            InfoText = session.StemsUnavailableReason;
            return;
        }
        string name = session.Project.FindTrack(trackId)?.FindClip(clipId)?.Name ?? "the clip";
        InfoText = fromStem ? "Separating the bass of " + name + "…" : "Finding the bass notes of " + name + "…";
        Action<double> progress = fraction => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_disposed && ReferenceEquals(session, Session))
                InfoText = $"Separating the bass of {name}… {fraction:P0}";
        });
        session.StemSeparationProgress += progress;
        var args = new JsonObject
        {
            ["trackId"] = trackId,
            ["clipId"] = clipId,
            ["fromStem"] = fromStem,
            ["kickLock"] = kickLock,
        };
        try
        {
            JsonNode? result = await Commands.ExecuteAsync("audio.bassToMidi", args);
            if (_disposed || !ReferenceEquals(session, Session) || result == null)
                return;
            string pattern = result["pattern"]!.GetValue<string>();
            // Kick-Lock is reported whenever the result carries a kickTrackId node, whatever its
            // value. This can differ from the kickLock argument.
            bool kickLocked = result["kickTrackId"] != null;
            // notes, range and pattern must be present in the result. The pattern "Off" is shown
            // as "as played", and any other pattern is shown by name.
            InfoText = $"Bass of {name} on Psy Bass: {result["notes"]!.GetValue<int>()} notes, {result["range"]!.GetValue<string>()}"
                + (pattern == "Off" ? ", as played" : ", pattern " + pattern)
                + (kickLocked ? ", Kick-Lock on the kick" : "")
                + ". Undo removes it.";
        }
        catch (CommandException exception)
        {
            if (!_disposed)
                InfoText = exception.Message.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? "Cancelled." : exception.Message;
        }
        catch (OperationCanceledException)
        {
            if (!_disposed)
                InfoText = "Cancelled.";
        }
        catch (Exception exception)
        {
            ReportStemFailure(exception);
        }
        finally
        {
            session.StemSeparationProgress -= progress;
        }
    }
}
