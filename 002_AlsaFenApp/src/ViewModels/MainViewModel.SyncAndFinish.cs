using System;
using System.Collections.Generic;
using System.Linq;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Commands;
using AlsaFen.Core.External;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AlsaFen.Core;
using AlsaFen.Core.Persistence;
using System.Text.Json.Nodes;
using System.IO;


namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private void SyncFromSession(){
        Raise(nameof(ShowDj));
        Raise(nameof(ShowArrangement));
        Raise(nameof(ShowSession));
        Raise(nameof(ShowHybrid));
        Raise(nameof(ShowMatrix));
        Raise(nameof(ShowMasterCapturePanel));
        PluginThumbnails.ResetGeneration(Session.ProjectGeneration);

        var p = Session.Project;
        var selId = Session.SelectedTrackId;

        // Single, unconditional mixer width: the widest device rack, plus room
        // to add one, never fewer than eight rows.
        MixerInsertRows = Math.Max(
            8,
            p.Tracks.Select(t => DeviceSlots.Count(t.Devices)).Append(DeviceSlots.Count(p.Master.Devices)).Max() + 1);
        bool mixerShowsSpace = p.Tracks.Any(
            t => !t.IsReturn && t.Devices.Any(d => d.Type == "mixspace"));
        // Every strip re-reads its space visibility only when the answer flips. Return tracks
        // carrying a mixspace device do not count toward showing it.
        if (mixerShowsSpace != MixerShowsSpace)
        {
            MixerShowsSpace = mixerShowsSpace;
            foreach (var tr in _trackCache.Values) tr.RaiseSpaceVisibility();
            Master.RaiseSpaceVisibility();
        }

        // Drop selected-strip ids for tracks the model no longer has.
        _multiSelection.RemoveWhere(id => p.FindTrack(id) is null);

        var live = new HashSet<ulong>();
        // Mixer and layout views hide hidden tracks, folded children and
        // (unless shown) disabled tracks — ONE visibility decision for every
        // surface, so the mixer strips, the track headers and the timeline rows
        // always agree.
        var visibleLayout = new List<TrackViewModel>();
        int returnIndex = 0;
        foreach (var model in p.Tracks)
        {
            live.Add(model.Id);
            // An id reused by a track of another type gets a fresh view model.
            if (!_trackCache.TryGetValue(model.Id, out var vm) || vm.Type != model.Type)
            {
                vm = new TrackViewModel(this, model.Id, model.Type);
                _trackCache[model.Id] = vm;
            }
            // Returns do not advance the counter, so a non-return track gets its 1-based position
            // among non-return tracks. A return passes on the number of the last non-return before
            // it, which is 0 when no such track comes first.
            if (!model.IsReturn) returnIndex++;
            vm.Update(model, returnIndex,
                model.Id == selId || _multiSelection.Contains(model.Id),
                Session.SelectedClip is { } sc && sc.Track == model.Id ? sc.Clip : null,
                p);
            // Ids only — no model lists cross this boundary.
            vm.SetSelectedClips(Session.SelectedClips.Where(k => k.Track == model.Id).Select(k => k.Clip).ToHashSet());
            if (model.IsReturn) vm.SetLetter(p.ReturnLetter(model.Id));
            bool hidden = model.Hidden || (model.Disabled && !_showDisabledTracks);
            var parent = p.ParentGroup(model);
            // Walk every enclosing group, not just the direct parent. A folded, hidden or (unless
            // shown) disabled group at any depth hides everything beneath it. A group whose view
            // model is not cached yet counts as unfolded.
            // The walk is capped by the track count, so a cycle in group outputs still ends.
            for (int steps = 0; parent is not null && steps <= p.Tracks.Count; steps++)
            {
                if ((_trackCache.TryGetValue(parent.Id, out var parentVm) && parentVm.IsFolded) || parent.Hidden ||
                    (parent.Disabled && !_showDisabledTracks)) { hidden = true; break; }
                parent = p.ParentGroup(parent);
            }
            if (!hidden) visibleLayout.Add(vm);
        }

        // Reorder Tracks in place instead of rebuilding it, so views bound to the collection keep
        // their existing row controls. Each pass puts visibleLayout[i] at index i: new view models
        // are inserted and cached ones are moved from wherever they sit. Once the loop finishes,
        // every entry past visibleLayout.Count is one that has just become hidden or been deleted.
        for (int i = 0; i < visibleLayout.Count; i++)
        {
            int cur = Tracks.IndexOf(visibleLayout[i]);
            if (cur < 0) Tracks.Insert(i, visibleLayout[i]);
            else if (cur != i) Tracks.Move(cur, i);
        }
        while (Tracks.Count > visibleLayout.Count) Tracks.RemoveAt(Tracks.Count - 1);
        // The ToList copy is needed because the loop removes keys from the dictionary it would
        // otherwise be enumerating. View models are kept in the cache while a track is only hidden
        // and dropped only once the model has no such track.
        foreach (var id in _trackCache.Keys.Where(id => !live.Contains(id)).ToList())
            _trackCache.Remove(id);

        var master = Master;
        master.UpdateMaster(p.Master, selId == 0);

        // Tempo is read from the engine's live transport state, while the timeline is given the
        // project's own tempo below.
        var t = Session.Engine.GetTransportState();
        Tempo = t.Tempo;
        Raise(nameof(TempoMapEnabled));
        Raise(nameof(ShowTempoLane));
        Numerator = p.TimeSignature.Numerator;
        Denominator = p.TimeSignature.Denominator;
        LoopEnabled = p.Loop.Enabled;
        PunchIn = p.Loop.PunchIn;
        PunchOut = p.Loop.PunchOut;
        LoopStart = p.Loop.Start;
        LoopLength = p.Loop.Length;
        Timeline.Loop = p.Loop;
        Timeline.Signature = p.TimeSignature;
        Timeline.Tempo = p.Tempo;
        Timeline.StartMarker = Session.StartMarker;

        // A session slot only stays selected while its clip exists. After a
        // jump, import, undo of a move, or anything that empties the slot, the
        // selection has to go with it — otherwise the live inspector and edit
        // commands keep reaching a clip the view no longer shows.
        if (SelectedSessionSlot is { } slot &&
            (Session.SessionClip(slot.Track, slot.Scene) is null
             || slot.Track != selId
             || Session.SelectedClip is not null
             || Session.TimeSelection is not null))
            Set(ref _selectedSessionSlot, null, nameof(SelectedSessionSlot));
        // An arrangement selection replaces the selected session slots; without
        // one, slots whose clip is gone drop out.
        if (Session.SelectedClip is not null || Session.TimeSelection is not null)
            _selectedSessionSlots.Clear();
        else
            _selectedSessionSlots.RemoveAll(
                s => Session.SessionClip(s.Track, s.Scene) is null);

        // A remembered paste cell is stale once the project changed or the cell
        // it pointed at no longer exists.
        if (_sessionPasteTarget is { } paste)
            if (_sessionPasteGeneration != Session.ProjectGeneration ||
                paste.Track != selId ||
                p.FindTrack(paste.Track) is not { HasClips: true } ||
                p.IndexOfScene(paste.Scene) < 0 ||
                Session.SelectedClip is not null ||
                Session.TimeSelection is not null)
                Set(ref _sessionPasteTarget, null, nameof(SessionPasteTarget));

        // An open session slot wins over the arrangement selection, so the editors show the slot's
        // clip keyed by its track and clip id. When no slot is open they fall back to
        // Session.SelectedClip.
        var editorSel = SelectedSessionSlot is { } es && Session.SessionClip(es.Track, es.Scene) is { } sc2
            ? (es.Track, sc2.Clip.Id)
            : Session.SelectedClip;
        Editor.Sync(p, editorSel, SelectedSessionSlot?.Scene);
        Editor.InvalidateGhosts();
        AudioEditor.Sync(p, editorSel, SelectedSessionSlot?.Scene);
        Device.Sync(p, Session.SelectedTrackId);
        EditorTitle = Editor.Clip?.Name ?? AudioEditor.Clip?.Name ?? "";
        RefreshClipInspector();

        Metronome = Session.TransportSettings.Metronome;
        CountInBars = Session.TransportSettings.CountInBars;
        PreRollBars = Session.TransportSettings.PreRollBars;
        Raise(nameof(AutomationArm));
        Raise(nameof(HasOverriddenAutomation));
        // A selection toggle while 'teaching' the controller changes the mode
        // too. InfoText stays while it is off, so a message like "too many
        // selected" survives; turning it on replaces the text with the status.
        if (Session.MidiMapMode) InfoText = MidiMapStatus();
        else if (_wasMidiMapMode) InfoText = "";
        _wasMidiMapMode = Session.MidiMapMode;
        Raise(nameof(MidiMapMode));
        Raise(nameof(StatusText));
        RefreshTitle();
        var undoLabel = Session.UndoLabel;
        UndoText = undoLabel is null ? "" : "Undo " + undoLabel;
        Raise(nameof(SelectedTrack));
        Raise(nameof(IsTrackZoomExclusive));
        Raise(nameof(RootNote));
        RaiseHarmony();
    }

    private static string FormatTime(double seconds)
    {
        // Negative input is clamped to zero. Example: 125.25 s gives m = 2 and s = 5.25, which
        // formats as "2:05:250". Minutes are not wrapped into hours, and the milliseconds are
        // truncated, not rounded.
        seconds = Math.Max(0, seconds);
        int m = (int)(seconds / 60); double s = seconds - m * 60;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{m}:{(int)s:00}:{(int)((s - Math.Floor(s)) * 1000):000}");
    }

    private void InitCvCalibrations()
    {
        // Every calibration change is saved under the current audio device id, with an empty key
        // when there is none. A copy of the session's dictionary is stored, not the live one.
        Session.CvCalibrationsChanged += (_, _) =>
        {
            if (_loadingCvCalibrations) return;
            // A device with no saved profiles loads an empty set, so calibrations from the
            // previous device do not carry over.
            Settings.CvCalibrations[Settings.Audio.DeviceId ?? ""] =
                new Dictionary<int, CvCalibrationProfile>(Session.CvCalibrations);
            SaveSettings();
        };
        LoadCvCalibrations();
    }

    private void LoadCvCalibrations()
    {
        // The flag stops the change handler from saving back the very profiles being loaded. The
        // finally block resets it even if the load throws.
        _loadingCvCalibrations = true;
        try
        {
            Session.LoadCvCalibrations(
                Settings.CvCalibrations.GetValueOrDefault(Settings.Audio.DeviceId ?? "")
                ?? new Dictionary<int, CvCalibrationProfile>());
        }
        finally { _loadingCvCalibrations = false; }
    }

    /// <summary>The project's Energy profile — a living-song genre target — or off.</summary>
    public void SetEnergyProfile(ArrangeGenre? genre)
    {
        // A null result means the command did not run. In that case nothing is marked dirty and
        // the message is left as it was.
        if (Execute("arrangement.setEnergyProfile", new JsonObject
            { ["genre"] = EnergyTargets.ProfileName(genre) }) is null)
            return;
        MarkSectionEnergyDirty();
        InfoText = genre is { } g
            ? "Energy profile: " + AutoArranger.GenreName(g) +
              " — the thin line on the energy curve is the target."
            : "Energy profile off.";
    }

    /// <summary>One section's own energy target; null takes it off.</summary>
    public void SetSectionEnergyTarget(SectionEnergy section, double? target)
    {
        var a = new JsonObject { ["id"] = section.MarkerId };
        // With no target, the argument is left out altogether, and that is how the target gets
        // cleared.
        if (target is { } v) a["target"] = v;
        if (Execute("arrangement.setEnergyTarget", a) is null) return;
        MarkSectionEnergyDirty();
        InfoText = target is { } t
            ? $"{section.Name}: energy target {t * 100:0}% (now {section.Percent}%)."
            : $"{section.Name}: energy target cleared.";
    }

    /// <summary>The advice both Arrange views list — the session's own ranking,
    /// not a copy of it that can drift.</summary>
    public IReadOnlyList<ArrangementAdvice> ArrangementAdvice()
    {
        // When the ranking throws ArgumentException, the views get an empty list and nothing is
        // raised to them.
        try { return Session.ArrangementAdvice(null, true).Advice; }
        catch (ArgumentException) { return []; }
    }

    /// <summary>Apply the item's own fix, if it has one and it still applies.</summary>
    public bool ApplyAdvice(ArrangementAdvice advice)
    {
        // Items without a Fix are rejected before any command runs. r["applied"] is read as a
        // string, so a successful result has to carry it.
        if (advice.Fix is null ||
            Execute("arrangement.applyAdvice", new JsonObject { ["id"] = advice.Id }) is not { } r)
            return false;
        MarkSectionEnergyDirty();
        InfoText = $"{r["applied"]!.GetValue<string>()} — {advice.Section}, bar {advice.Bar}. Undo takes it back.";
        return true;
    }

    // --- Finish Line ----------------------------------------------------------

    private void RegisterFinishOperations()
    {
        // The check stops registration from running twice, because Register would otherwise see a
        // duplicate name. AllowInScripts = false keeps the command to the local Fix button.
        if (Commands.Find("finish.runFix") is not null) return;
        Commands.Register(new CommandInfo("finish.runFix", "Run Finish Line Fix",
            "Run the Fix of a Finish Line item as the project is now — an operation AnnotationFixPolicy allows, checked again with its arguments — as one Undo step. The local user's Fix button only: not for scripts, action macros or remote control.",
            [new CommandParameter("id", CommandParamType.String, "Item id.", Required: true)],
            "result of the operation", false)
            { Category = "Finish Line", AllowInScripts = false },
            a => AnnotationFixPolicy.RunFinishFix(Commands, a.String("id")));
    }

    /// <summary>The Finish Line report for the project as it is now.</summary>
    public FinishReport FinishStatus() => Session.FinishStatus();

    /// <summary>Run the item's Fix (its own button) through the finish.runFix
    /// operation — the same operation AnnotationFixPolicy allows, checked again as it runs.</summary>
    public bool RunFinishFix(string id)
    {
        // The Fix is for this exact project as it stands now: the cached report's
        // Fix could be a generation old behind a command the UI mirrors without
        // raising the session's change events (the commands path refreshes).
        var fix = Session.FinishStatus().Find(id)?.Fix;
        // The report is built fresh so the Fix is resolved against the project as it stands now.
        // If the item is gone or no longer has a Fix, nothing runs.
        if (fix is null) return false;
        // Commands.Execute is called directly here so a CommandException can put its message in
        // InfoText. The Fix title comes from the report read before the run.
        try { Commands.Execute("finish.runFix", new JsonObject { ["id"] = id }); }
        catch (CommandException e) { InfoText = "Fix not run: " + e.Message; return false; }
        InfoText = "Fix: " + fix.Title + ". Undo takes it back.";
        RefreshFinishNow();
        return true;
    }

    /// <summary>Snooze or mark not applicable; nulls lift the mark.</summary>
    public void SetFinishItem(string id, FinishMarkKind? kind, int? days = null)
    {
        var a = new JsonObject { ["id"] = id };
        // A null kind, like any kind that is not listed, sends "clear", which lifts the mark.
        a["state"] = kind switch { FinishMarkKind.Snoozed => "snoozed", FinishMarkKind.NotApplicable => "notApplicable", _ => "clear" };
        // days is sent only with a snooze. Any other kind ignores it.
        if (kind is FinishMarkKind.Snoozed && days is { } d) a["days"] = d;
        Execute("finish.setItemState", a);
        RefreshFinishNow();
    }

    /// <summary>Set or clear the deadline + target %.</summary>
    public void SetFinishDeadline(DateOnly? date, int? target, bool clear = false)
    {
        var a = new JsonObject();
        // The date is written in invariant yyyy-MM-dd form so the command parses it the same way
        // under any culture.
        if (date is { } dt) a["date"] = dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (target is { } t) a["target"] = t;
        if (clear) a["clear"] = true;
        Execute("finish.setDeadline", a);
        RefreshFinishNow();
    }

    /// <summary>Send the item to project Notes so it can never be lost; returns the note id.</summary>
    public ulong? FinishToNotes(string id)
    {
        if (Execute("finish.toNotes", new JsonObject { ["id"] = id }) is not JsonObject r)
            return null;
        var noteId = r["id"]!.GetValue<ulong>();
        // The result carries "id" and "existing". The optional "fixDropped" is read only when it
        // is a JSON value, and the message then names what was dropped.
        InfoText = r["existing"]!.GetValue<bool>() ? "That item is already in Notes."
            : (r["fixDropped"] as JsonValue is { } f ? "Sent to Notes without its Fix: " + f.GetValue<string>()
                : "Sent to Notes.");
        return noteId;
    }

    /// <summary>Move the playhead to the item/note position and select its track.</summary>
    public void LocateFinishItem(FinishItem item)
    {
        if (item.Beat is { } beat)
            Execute("transport.locate", new JsonObject { ["beat"] = beat });
        // A track id of 0 is skipped; it is passed as the master to UpdateMaster. Ids that are no
        // longer in the project are skipped too, so track.select never gets a stale id.
        if (item.TrackId is { } track && track != 0 && Session.Project.FindTrack(track) is not null)
            Execute("track.select", new JsonObject { ["trackId"] = track });
    }

    /// <summary>The Finish Line status line and its tooltip.</summary>
    private string _finishText = "";
    public string FinishText { get => _finishText; private set => Set(ref _finishText, value); }
    private string _finishHint = "";
    public string FinishHint { get => _finishHint; private set => Set(ref _finishHint, value); }

    internal void RefreshFinishNow()
    {
        _finishDirty = true;
        RefreshFinish();
    }

    private void RefreshFinish()
    {
        if (Session.IsDisposed) return;
        var today = Session.Today;
        // The report is rebuilt only when something marked it dirty or the day has changed. The
        // day matters because snoozes and deadlines move with the date even when the project does
        // not.
        if (!_finishDirty && today == _finishDay) return;
        _finishDirty = false;
        _finishDay = today;
        FinishReport report;
        // If the report throws ArgumentException, the dirty flag has already been cleared, so a
        // retry waits for the next RefreshFinishNow or a change of day.
        try { report = Session.FinishStatus(); }
        catch (ArgumentException) { return; }
        FinishText = FinishLine.StatusText(report);
        int open = report.Items.Count(i => i.State == FinishState.Fail);
        FinishHint = "Finish Line: how ready the song is, from checks of the project (no render)"
            + (report.Current is { } stage ? $". Now: {FinishLine.StageTitle(stage)}, {open} item{(open == 1 ? "" : "s")} open"
                : open == 0 ? ". Nothing open" : "")
            + (report.Deadline.Date is { } d ? $". Deadline {d:yyyy-MM-dd}, target {report.Deadline.Target} %"
                : ". No deadline: set one in the Finish Line window")
            + ". Click to open Finish Line.";
    }

    /// <summary>Is a sample being auditioned on a pad right now?</summary>
    public bool IsAuditioningPad => Session.IsAuditioningPad;

    /// <summary>The sample-fit controls show this while an audition is live: which
    /// candidate is heard, its score, and whether there is anything to swap to.</summary>
    private string _fitAuditionText = "";
    public string FitAuditionText { get => _fitAuditionText; private set => Set(ref _fitAuditionText, value); }

    /// <summary>Step the live audition: +1 forward (›), −1 back (‹). A no-op unless an
    /// audition is live.</summary>
    public void StepFitAudition(int direction)
    {
        if (!Session.IsAuditioningPad)
        {
            InfoText = "Find Samples That Fit on a Drum Rack pad first: then ← and → swap its sample.";
            return;
        }
        // Zero counts as a step back, since only a positive direction goes forward.
        Execute(direction > 0 ? "drumrack.auditionNext" : "drumrack.auditionPrevious");
        RefreshFitAudition();
    }

    /// <summary>Keep the heard candidate as the pad's sample, as one Undo step.</summary>
    public void KeepFitAudition()
    {
        var status = Session.PadAudition;
        if (status is null) { InfoText = "No sample is being auditioned on a pad."; return; }
        // The name is captured before the commit, because after the commit PadAudition may no
        // longer describe the heard candidate. An index below zero means the original sample is
        // playing.
        var name = status.Index < 0 ? null : Path.GetFileNameWithoutExtension(status.Current);
        if (Execute("drumrack.auditionCommit") is null) return;
        // The backing field is written directly and the raises are done by hand. This keeps
        // RefreshFitAudition, which compares against _fitAuditionText, from reporting a second
        // "ended" message after this one.
        _fitAuditionText = "";
        Raise(nameof(FitAuditionText));
        Raise(nameof(IsAuditioningPad));
        InfoText = name is null ? $"Pad {status.Pad + 1} keeps its sample."
            : $"Pad {status.Pad + 1}: {name} kept (Undo brings the previous sample back).";
    }

    /// <summary>Put the pad's own sample back and stop hunting, without recording
    /// anything. <paramref name="quiet"/> for the teardown paths (closing the
    /// Browser or the window): the caller decides what replaces the message.</summary>
    public void CancelFitAudition(bool quiet = false)
    {
        var status = Session.PadAudition;
        if (status is null) { if (!quiet) InfoText = "No sample is being auditioned on a pad."; return; }
        Execute("drumrack.auditionCancel");
        _fitAuditionText = "";
        Raise(nameof(FitAuditionText));
        Raise(nameof(IsAuditioningPad));
        InfoText = $"Pad {status.Pad + 1}: its own sample is back.";
    }

    /// <summary>Open the Browser hunting for samples that fit one Drum Rack pad:
    /// the searches ask the session, the candidates land on the pad as heard.</summary>
    public void FindFitForPad(ulong trackId, int pad)
    {
        ShowBrowser = true;
        Browser.FindFitForPad(trackId, pad);
    }

    /// <summary>Find Samples That Fit for the pad the Browser's source currently
    /// samples (its drum-rack landing) — the pad-clip view's entry point. Opens the
    /// Browser when it is hidden; never switches the session.</summary>
    public void FindFitForSelectedPad()
    {
        if (Browser.SelectedPadTarget() is var t and not null) FindFitForPad(t.Value.TrackId, t.Value.Pad);
        else InfoText = "Select a Drum Rack pad with a sample to find samples that fit in its place.";
    }

    /// <summary>Mirror the session's live pad audition into the fit strip: the
    /// file being heard, its score, "i of n". Raised only on change. When the
    /// audition ends (a commit, a cancel, or the pad went away) the message says
    /// so: the strip rebuilds as an empty audition, and hiding that one empty
    /// state would leave the old summary standing.</summary>
    internal void RefreshFitAudition()
    {
        var text = Session.PadAudition is { } s ? FitAuditionSummary(s) : "";
        // Nothing is raised and InfoText is left alone unless the summary text actually changed.
        if (text == _fitAuditionText) return;
        var ended = text.Length == 0;
        FitAuditionText = text;
        Raise(nameof(IsAuditioningPad));
        InfoText = ended ? "The sample audition ended: the pad changed." : text;
    }

    internal string FitAuditionSummary(Core.DawSession.PadAuditionStatus a)
    {
        const string Keys = "← → swap · Enter keep · Esc restore";
        if (a.Index < 0)
            return $"Fit on pad {a.Pad + 1}: original"
                + (a.Original is null ? "" : " (" + Path.GetFileNameWithoutExtension(a.Original) + ")")
                + $", {a.Paths.Count} to try — {Keys}";
        var path = a.Paths[a.Index];
        // The searches store their hits in the Browser; anywhere else (a restored
        // session) the summary simply carries no score.
        var hit = Browser.FitHits.FirstOrDefault(h => h.Path == path);
        // A score of 0.834 shows as " 83%". A path with no stored hit shows no score.
        var pct = hit is null ? "" : $" {(int)Math.Round(hit.Score.Total * 100)}%";
        var why = hit?.Score?.Summary is { Length: > 0 } s ? " · " + s : "";
        return $"Fit {a.Index + 1}/{a.Paths.Count} on pad {a.Pad + 1}: {Path.GetFileNameWithoutExtension(path)}"
             + $"{pct}{why} — {Keys}";
    }

    /// <summary>The song's scale, kept in the project model.</summary>
    public MusicalScaleKind Scale
    {
        get => Session.Project.Scale;
        // The command runs only on a real change, so setting the same scale adds no Undo step.
        set { if (value != Session.Project.Scale) Execute("song.setScale", new JsonObject { ["scale"] = value.ToString() }); }
    }

    /// <summary>Scale mode on or off, one per project.</summary>
    public bool ScaleMode
    {
        get => Session.Project.ScaleMode;
        set { if (value != Session.Project.ScaleMode) Execute("song.setScaleMode", new JsonObject { ["enabled"] = value }); }
    }

    /// <summary>The name of the song's tuning: 12-TET while the project has none.</summary>
    public string TuningLabel => Session.ProjectTuning?.Name ?? "12-TET";
}
