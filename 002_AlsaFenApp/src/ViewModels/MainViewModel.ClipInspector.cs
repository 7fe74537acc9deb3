/*
 * Keeps the clip inspector, section-energy display and clip tools of the main view model in step
 * with the session. All edits are built as JSON argument objects and sent through Execute as named
 * commands. Inspector properties read the clip from a selected session slot first and fall back to
 * the arrangement selection. Section energy is computed synchronously, then improved by a
 * background loudness pass whose result is dropped if the session has changed in the meantime.
 * Auto-naming first fetches sample embeddings, then asks the session to name tracks that still
 * carry no user-given name.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Platform.Storage;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    public bool HasSectionEnergy => _sectionEnergy.Count > 0;

    internal void MarkSectionEnergyDirty() => _sectionEnergyDirty = true;

    /// <summary>
    /// Runs only after MarkSectionEnergyDirty. The flag is cleared before computing, so a failed
    /// computation is not retried until something marks it dirty again. On ArgumentException the
    /// display empties and no loudness pass starts; otherwise a non-empty result starts the
    /// loudness pass without awaiting it.
    /// </summary>
    internal void RefreshSectionEnergy()
    {
        if (!_sectionEnergyDirty) return;
        _sectionEnergyDirty = false;
        try
        {
            SectionEnergy = Session.SectionEnergy();
        }
        catch (ArgumentException)
        {
            SectionEnergy = Array.Empty<SectionEnergy>();
            return;
        }
        if (SectionEnergy.Count > 0)
            _ = RefreshSectionLoudnessAsync();
    }

    public async Task RefreshSectionLoudnessAsync()
    {
        // Each call takes a new request number, and only the latest one may store its result. If
        // two passes start as request 1 and request 2, the first one finishes while the counter
        // reads 2 and is discarded.
        var request = ++_loudnessRequest;
        // The session is captured so that a replaced session can be detected after the await.
        var session = Session;
        IReadOnlyList<SectionEnergy> levels;
        try
        {
            // The loudness variant runs on the thread pool, off the UI thread.
            levels = await Task.Run(() => session.SectionEnergy(loudness: true));
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or InvalidOperationException)
        {
            // On these errors the cheaper values from RefreshSectionEnergy stay shown.
            return;
        }
        // ClearAll / Undo can run while the decode is in flight: never merge
        // machine state of the old session, or of a session since changed.
        if (request != _loudnessRequest || session != Session || _sectionEnergyDirty) return;
        SectionEnergy = levels;
    }

    public bool AutoNameTracks
    {
        get => Settings.AutoNameTracks;
        // The setting is saved and change-notified only when the value actually changes.
        set
        {
            if (Settings.AutoNameTracks == value) return;
            Settings.AutoNameTracks = value;
            SaveSettings();
            Raise(nameof(AutoNameTracks));
        }
    }

    public async Task PrepareAutoNameAsync(IEnumerable<string> paths)
    {
        if (!Settings.AutoNameTracks) return;
        // Only paths whose name yields no known track role and that have no cached embedding are
        // fetched, each path once.
        var unknown = paths.Where(p => !TrackRoles.FromName(p).Known
            && Session.Samples.Embedding(p) is null).Distinct().ToList();
        if (unknown.Count == 0) return;
        // Embeddings are fetched in parallel. IO and invalid-operation failures are swallowed, so
        // naming proceeds with whatever is cached.
        try { await Task.WhenAll(unknown.Select(p => Session.Samples.EmbeddingAsync(p))); }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
    }

    // Names only tracks nobody personalised - never after the user renamed one.
    public bool AutoNameIfUnnamed(ulong trackId)
    {
        // Returns false without a command when the setting is off, the track does not exist, or
        // the session no longer considers the track unnamed.
        if (!Settings.AutoNameTracks || Session.Project.FindTrack(trackId) is not { } track
            || !Session.IsUnnamedTrack(track)) return false;
        var args = new JsonObject
        {
            ["trackId"] = trackId,
        };
        // A null command result or a missing "changed" key counts as false.
        return Execute("track.autoName", args)?["changed"]?.GetValue<bool>() ?? false;
    }

    public async Task AutoNameAfterSampleAsync(ulong trackId, string path)
    {
        if (!Settings.AutoNameTracks) return;
        // The embedding is awaited before naming so the naming command can use it.
        await PrepareAutoNameAsync([path]);
        AutoNameIfUnnamed(trackId);
    }
    public void DropBrowserDevice(BrowserItem item, TrackViewModel? track)
    {
        // Non-device items and items marked missing are ignored.
        if (!item.IsDevice || item.Missing) return;
        // Every command below runs inside one gesture named after the item, which ends when the
        // method returns.
        using var _ = BeginGesture("Drop " + item.Name);
        // An item needs a MIDI track if it is an instrument or if its built-in type is in the
        // instrument category.
        var wantsMidi = item.IsInstrument || DeviceTypes.FindBuiltIn(item.TypeId) is { Category: DeviceCategory.Instrument };
        ulong? trackId = track?.Id;
        // A new track is made when there is no target, or when a MIDI device lands on an audio
        // track. A non-MIDI device dropped on a MIDI track stays on that track.
        if (track is null || wantsMidi && !track.IsMidi)
        {
            trackId = Execute("track.create", new JsonObject
            {
                ["type"] = wantsMidi ? "midi" : "audio",
                ["index"] = Session.Project.ReturnsStart,
            })?["trackId"]?.GetValue<ulong>();
            if (trackId is null) return;
            // A MIDI device that is not itself an instrument gets a synth instrument on the new
            // track first.
            if (wantsMidi && !item.IsInstrument)
                Execute("instrument.set", new JsonObject { ["trackId"] = trackId, ["type"] = "synth" });
            Execute("track.rename", new JsonObject { ["trackId"] = trackId, ["name"] = item.Name });
        }
        // Activates the item on the existing track or the newly created one.
        Browser.Activate(item, trackId);
    }
    public void AddInstrumentOnNewTrack(BrowserItem item)
    {
        using var _ = BeginGesture("Add " + item.Name);
        // Unlike a drop, this always makes a new MIDI track, passes no index, and does not check
        // IsDevice or Missing.
        var result = Execute("track.create", new JsonObject
        {
            ["type"] = "midi",
        });
        if (result?["trackId"]?.GetValue<ulong>() is not { } trackId) return;
        Execute("track.rename", new JsonObject
        {
            ["trackId"] = trackId,
            ["name"] = item.Name,
        });
        Browser.Activate(item, trackId);
    }
    public bool ShowMasterCapture { get => _showMasterCapture; set {
            if (value == _showMasterCapture) return;
            // Sends the command first and changes the flag only if the session's capture state now
            // matches. If start or stop did not take effect, nothing changes and nothing is
            // raised.
            Execute(value ? "capture.start" : "capture.stop");
            if (Session.MasterCaptureRunning != value) return;
            Set(ref _showMasterCapture, value);
            Raise(nameof(ShowMasterCapturePanel));
            Raise(nameof(MasterCaptureRunning));
        } }
    public bool ShowMasterCapturePanel => ShowMasterCapture && ShowArrangement;
    /// <summary>
    /// A selected session slot holding a clip wins. An empty slot falls through to the
    /// arrangement's selected clip, and null means nothing is inspected.
    /// </summary>
    private (ulong Track, ClipModel Clip)? InspectedClip =>
        SelectedSessionSlot is { } slot && Session.SessionClip(slot.Track, slot.Scene) is { } sessionClip
            ? (slot.Track, sessionClip.Clip)
            : Session.SelectedClip is { } key && Session.Project.FindTrack(key.Track)?.FindClip(key.Clip) is { } clip
                ? (key.Track, clip)
                : null;
    public bool IsSessionClipInspected => SelectedSessionSlot != null && HasInspectedClip;
    /// <summary>
    /// Session clips have no timeline position, so only arrangement clips can be moved.
    /// </summary>
    public bool CanMoveInspectedClip => HasInspectedClip && !IsSessionClipInspected;
    /// <summary>
    /// With nothing inspected, the length reads 4, the start 0 and the name a prompt.
    /// </summary>
    public double InspectedClipLength => InspectedClip?.Clip.Length ?? 4;
    public double InspectedClipStart => InspectedClip?.Clip.Start ?? 0;
    public string InspectedClipName => InspectedClip?.Clip.Name ?? "Select a clip";
    public bool InspectedClipLoop
    {
        get
        {
            // Looping is read only from session-slot clips; arrangement clips report false.
            if (SelectedSessionSlot is not { } slot) return false;
            return Session.SessionClip(slot.Track, slot.Scene) is { } sessionClip && sessionClip.Loop;
        }
    }
    public void SetInspectedClipLength(double length) =>
        EditInspectedClip("clip.resize", new JsonObject { ["length"] = length });
    public void SetInspectedClipStart(double start)
    {
        // Start edits on a session clip are silently ignored.
        if (CanMoveInspectedClip) EditInspectedClip("clip.move", new JsonObject { ["start"] = start });
    }
    private void EditInspectedClip(string command, JsonObject args)
    {
        // No-op when nothing is inspected; otherwise the track and clip ids are added to the given
        // arguments.
        if (InspectedClip is not { } key) return;
        args["trackId"] = key.Track;
        args["clipId"] = key.Clip.Id;
        Execute(command, args);
    }
    public void ToggleInspectedClipLoop()
    {
        if (SelectedSessionSlot is not { } slot) return;
        var args = SlotArgs(slot.Track, slot.Scene);
        // Sends the inverse of the current loop state.
        args["loop"] = !InspectedClipLoop;
        Execute("session.setClipLaunch", args);
    }
    public void TransposeInspectedMidi(int semitones)
    {
        if (!Editor.HasClip) return;
        // With no notes selected, everything is selected first, so the whole clip is transposed
        // and stays selected.
        if (Editor.Selection.Count == 0) Editor.SelectAll();
        Editor.Transpose(semitones);
    }
    public void LoopSelection()
    {
        // A session clip gets its launch loop switched on, not toggled.
        if (SelectedSessionSlot is { } slot && Session.SessionClip(slot.Track, slot.Scene) is not null)
        {
            Execute("session.setClipLaunch", new JsonObject
            {
                ["trackId"] = slot.Track, ["sceneId"] = slot.Scene, ["loop"] = true,
            });
            return;
        }
        // On the timeline, the looped region is the span selection - not the
        // whole span of every clip in the selection. Anything else falls back
        // to the selected clips' combined extent.
        if (Session.TimeSelection is { } span)
        {
            SetLoop(new(true, span.From, span.To, false, false, false));
            return;
        }
        var clips = Session.SelectedClips
            .Select(k => Session.Project.FindTrack(k.Track)?.FindClip(k.Clip))
            .OfType<ClipModel>().ToArray();
        if (clips.Length == 0) return;
        // Clips spanning 4–8 and 12–16 give a loop from 4 to 16.
        SetLoop(new(true, clips.Min(c => c.Start), clips.Max(c => c.End), false, false, false));
    }

    /// <summary>
    /// Unlike LoopSelection, this ignores session slots and the time selection and reports an empty
    /// selection in InfoText.
    /// </summary>
    public void LoopSelectedClips()
    {
        var clips = Session.SelectedClips
            .Select(k => Session.Project.FindTrack(k.Track)?.FindClip(k.Clip))
            .OfType<ClipModel>().ToArray();
        if (clips.Length == 0)
        {
            InfoText = "Select a clip in the arrangement to loop it.";
            return;
        }
        SetLoop(new(true, clips.Min(c => c.Start), clips.Max(c => c.End), false, false, false));
    }

    public void ToggleSelectedClips()
    {
        var clips = Session.SelectedClips
            .Select(k => (k.Track, Clip: Session.Project.FindTrack(k.Track)?.FindClip(k.Clip)))
            .Where(k => k.Clip != null).ToArray();
        // Session-slot clips are used only when no arrangement clip is selected.
        if (clips.Length == 0)
            clips = SelectedSessionSlots
                .Select(k => (k.Track, Clip: Session.SessionClip(k.Track, k.Scene)?.Clip))
                .Where(k => k.Clip != null).ToArray();
        if (clips.Length == 0) return;
        // If any clip is disabled, all are enabled; only an all-enabled selection is disabled. One
        // enabled and one disabled clip therefore both end up enabled.
        var enable = clips.Any(k => !k.Clip!.Enabled);
        using var _ = BeginGesture("Activate/Deactivate Clips");
        foreach (var (track, clip) in clips)
            Execute("clip.setEnabled", new JsonObject
            {
                ["trackId"] = track, ["clipId"] = clip!.Id, ["enabled"] = enable,
            });
    }
    private void RefreshClipInspector()
    {
        // The session envelope is hidden before refreshing when nothing is inspected, then every
        // derived inspector property is re-raised.
        if (!HasInspectedClip) ShowSessionEnvelope = false;
        SessionEnvelope.Refresh();
        Raise(nameof(HasInspectedClip)); Raise(nameof(IsSessionClipInspected)); Raise(nameof(CanMoveInspectedClip));
        Raise(nameof(InspectedClipLength)); Raise(nameof(InspectedClipStart));
        Raise(nameof(InspectedClipName)); Raise(nameof(InspectedClipLoop)); Raise(nameof(IsMidiClipInspected));
        Raise(nameof(GrooveChoices)); Raise(nameof(InspectedClipGroove)); Raise(nameof(CanCommitInspectedGroove));
    }
    public bool IsMidiClipInspected => InspectedClip?.Clip is MidiClipModel;
    public IReadOnlyList<string> GrooveChoices
    {
        get
        {
            var live = Session.Project.Grooves.Select(g => g.Name).ToList();
            // The list is rebuilt only when the groove names differ, skipping the leading "None",
            // so bindings see the same instance while nothing changes.
            if (!_grooveChoices.Skip(1).SequenceEqual(live))
                _grooveChoices = ["None", .. live];
            return _grooveChoices;
        }
    }
    // Combo selection 0 is "None"; grooves start at 1 to match GrooveChoices.
    public int InspectedClipGroove
    {
        // A groove at list index 2 reads as 3. A GrooveId that is no longer in the list makes
        // FindIndex return -1, which reads as 0 ("None").
        get => InspectedClip?.Clip is MidiClipModel m && m.GrooveId is { } id
            ? Session.Project.Grooves.FindIndex(g => g.Id == id) + 1
            : 0;
        set
        {
            // Values outside 0..Grooves.Count, non-MIDI clips and unchanged values are ignored.
            if (InspectedClip is not { } key || key.Clip is not MidiClipModel
                || value < 0 || value > Session.Project.Grooves.Count || value == InspectedClipGroove) return;
            var args = new JsonObject
            {
                ["trackId"] = key.Track,
                ["clipId"] = key.Clip.Id,
            };
            // Value 1 sends Grooves[0].Id; value 0 sends the command without grooveId.
            if (value > 0) args["grooveId"] = Session.Project.Grooves[value - 1].Id;
            Execute("clip.setGroove", args);
        }
    }
    public bool CanCommitInspectedGroove =>
        InspectedClip?.Clip is MidiClipModel { GrooveId: not null, Pattern: null };
    public void CommitInspectedGroove() =>
        EditInspectedClip("clip.commitGroove", new JsonObject());

    public event Action<JsonObject>? ClipLevelsMatched;

    public bool TrackHasAudioClips(ulong trackId, bool session = false) =>
        Session.Project.FindTrack(trackId) is { } track
        && (session ? track.SessionClips.Values.Any(s => s.Clip is AudioClipModel)
                    : track.Clips.Any(c => c is AudioClipModel));

    // Selected clips to act on: a session-view slot selection wins over the
    // arrangement selection; either may hold a single clip.
    private List<(ulong Track, ulong Clip)> SelectedClipKeys()
    {
        // Slots without a clip are dropped, so the slot list can yield fewer keys than selected
        // slots.
        if (SelectedSessionSlots.Count > 0)
            return SelectedSessionSlots
                .Where(s => Session.SessionClip(s.Track, s.Scene) is not null)
                .Select(s => (s.Track, Session.SessionClip(s.Track, s.Scene)!.Clip.Id)).ToList();
        return [.. Session.SelectedClips];
    }

    public System.Threading.Tasks.Task MatchClipLevelsOnTrackAsync(ulong trackId, bool session = false) =>
        RunMatchClipLevelsAsync(new JsonObject { ["trackId"] = trackId, ["session"] = session });

    public System.Threading.Tasks.Task MatchSelectedClipLevelsAsync() =>
        RunMatchClipLevelsAsync(new JsonObject
        {
            ["clips"] = new JsonArray(SelectedClipKeys().Select(k => new JsonArray(k.Track, k.Clip)).ToArray()),
        });

    // The single "normalise the level(s)" entry: with several clips selected
    // it levels exactly those; otherwise it levels the selected track.
    public System.Threading.Tasks.Task MatchClipLevelsForSelectionAsync()
    {
        // A single selected clip does not count here, so it falls through to leveling the selected
        // track's arrangement clips. If no track is selected either, only the hint is shown.
        if (SelectedClipKeys().Count > 1) return MatchSelectedClipLevelsAsync();
        if (SelectedTrack is { } track) return MatchClipLevelsOnTrackAsync(track.Id);
        InfoText = "Select a track or several clips to match their levels.";
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
