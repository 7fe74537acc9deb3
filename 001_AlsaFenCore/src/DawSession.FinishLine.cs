using System.Collections.Immutable;
using System.Diagnostics;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    // ────────────── Explain ──────────────

    /// <summary>The Listen projection, or null when none is on or its device is gone.</summary>
    public ExplainListenStatus ExplainListen
    {
        get
        {
            var listen = _explainListen;
            if (listen is null)
                return null;
            // A gone effect stops the projection.
            if (ExplainListenDevice(Project, listen) is null)
            {
                // The getter clears the stale projection itself, so every later read sees none.
                _explainListen = null;
                _explainListenView = null;
                return null;
            }
            return listen;
        }
    }

    /// <summary>The device the Listen projection reads (track or master), or null when it is gone: the
    /// effect left the chain, is bypassed, or a freeze bounced the track's chain out.</summary>
    private static DeviceModel ExplainListenDevice(Project project, ExplainListenStatus listen)
    {
        // Track 0 means the master chain; a frozen track has no live chain, so its device counts
        // as gone.
        ImmutableList<DeviceModel> chain =
            listen.TrackId != 0 ? project.FindTrack(listen.TrackId) is { IsFrozen: false } track ? track.Devices : null
            : project.Master.Devices;
        var device = chain?.Find(d => d.Id == listen.DeviceId);
        return device is not null && !device.Bypass ? device : null;
    }

    /// <summary>Turn the Listen compare of one device on or off. The remembered Match correction is applied
    /// only while the device list is unchanged and the volume is not automated.</summary>
    public ExplainListenStatus SetExplainListen(ulong trackId, ulong deviceId, bool on)
    {
        if (!on)
        {
            // Turning off a device that is not the one being compared leaves the current
            // projection as it is.
            if (_explainListen is { } current && (current.TrackId != trackId || current.DeviceId != deviceId))
                return ExplainListen;
            StopExplainListen();
            return null;
        }
        var (_, devices, racks) = ExplainTarget(Project, trackId);
        var device = devices.Find(d => d.Id == deviceId && d.Type != MacroRackType)
            ?? throw new ArgumentException($"Unknown device id {deviceId}: Listen takes a device of the chain.");
        // A device inside a bypassed rack is silent too, so there is nothing to compare.
        if (device.Bypass || racks.Any(r => r.Bypass && r.Devices.Contains(deviceId)))
            throw new ArgumentException(device.Name + " is off: there is nothing to compare.");
        bool volumeAutomated = trackId != 0
            ? Project.FindTrack(trackId).FindLane(AutomationTarget.Volume) is { Enabled: true }
            : Project.Master.Automation.Any(l => l.Target == AutomationTarget.Volume && l.Enabled);
        // The remembered Match counts only if it was taken against this exact device list
        // instance; any chain edit yields a new list, so a stale correction is never applied.
        double? match = _explainMatch.TryGetValue(trackId, out var memo) && memo.Item1 == devices
            && memo.Item2.TryGetValue(deviceId, out var matchDb) ? matchDb : null;
        // Volume automation would fight a fixed correction, so the projection plays unmatched with
        // 0 dB instead.
        bool matched = match.HasValue && !volumeAutomated;
        _explainListen = new ExplainListenStatus(trackId, deviceId, device.Name, matched ? match.Value : 0, matched);
        _explainListenView = null;
        // Remembers whether the transport was already rolling, so the poll can end Listen on a
        // stop only after it has played.
        _explainListenPlayed = _engine.GetTransportState().Playing;
        _sync.Apply(Project, false);
        RaiseChanged();
        return _explainListen;
    }

    /// <summary>End the Listen compare; false when none was on.</summary>
    public bool StopExplainListen()
    {
        if (_explainListen is null)
            return false;
        _explainListen = null;
        _explainListenView = null;
        _sync.Apply(Project, false);
        RaiseChanged();
        return true;
    }

    /// <summary>The host's poll: a gone device re-syncs without the projection; recording, a count-in, an
    /// audition, or a stop after the transport rolled ends the Listen.</summary>
    public void PollExplainListen()
    {
        if (_explainListen is null)
            return;
        // The getter has just dropped a gone projection; the engine still plays it until this
        // re-sync.
        if (ExplainListen is null)
        {
            _sync.Apply(Project, false);
            RaiseChanged();
            return;
        }
        var transport = _engine.GetTransportState();
        if (transport.Recording || transport.CountingIn || _takeAudition is not null || _transitionAudition is not null
            || _explainListenPlayed && !transport.Playing)
        {
            StopExplainListen();
            return;
        }
        if (transport.Playing)
            _explainListenPlayed = true;
    }

    /// <summary>The host's render-worker wiring: when set, render and render-once master export run on a
    /// disposable worker process with its own plugin state (the host honors Bridged per instance), leaving
    /// this session's plugins and memory untouched. Null keeps the in-process render.</summary>
    public IsolatedAudioExport AudioExportIsolation { get; set; }

    /// <summary>Render the project, or one track, to an audio file.</summary>
    public Task<AudioExportReport> ExportAudioAsync(
        string path, AudioExportOptions options, IProgress<double> progress = null,
        CancellationToken cancellationToken = default, ulong? trackId = null)
    {
        // Called for its validation only: bad options throw here before the output file is opened.
        options.FrameCount(Project); // reject before any encoder touches the file
        // Capture the plugin states before the render copies the project.
        CapturePluginStates(null, false, false);
        if (!options.Realtime && HasRoutedExternalDevices())
            Warning?.Invoke(this, "External Instrument / External Audio Effect cannot render offline: the export has silence for instruments and the dry signal for effects. Choose Realtime export to include the hardware.");
        return AudioExport.RenderAsync(Project, path, options, progress, cancellationToken, AudioExportIsolation, trackId);
    }

    /// <summary>Whether the device type talks to external hardware.</summary>
    public static bool IsExternalIoDevice(string type) =>
        type == "external_instrument" || type == "external_fx" || type == "cv_instrument";

    /// <summary>Whether any external instrument or effect is routed to hardware, which an offline render cannot reach.</summary>
    public bool HasRoutedExternalDevices()
    {
        foreach (var track in Project.Tracks)
        {
            var type = track.Instrument?.Type;
            // An external instrument counts only when its audio return is routed; an unrouted one
            // is silent either way.
            if ((type == "external_instrument" || type == "cv_instrument") && track.Instrument.Params.GetValueOrDefault("audio_from") != 0)
                return true;
            foreach (var device in track.Devices)
                if (IsRoutedExternalEffect(device))
                    return true;
        }
        return Project.Master.Devices.Any(IsRoutedExternalEffect);
    }

    private static bool IsRoutedExternalEffect(DeviceModel device) =>
        device.Type == "external_fx" && device.Params.GetValueOrDefault("audio_to") != 0 && device.Params.GetValueOrDefault("audio_from") != 0;

    /// <summary>Latency Ping: best-effort measurement of external hardware with an audio loopback.
    /// <paramref name="deviceId"/> 0 pings the instrument; otherwise the External Instrument, External
    /// Audio Effect or CV Instrument with that id. The measured hardware latency is written to the device's
    /// latency parameter as one undoable edit. Needs running audio; gives up after 6 seconds.</summary>
    public async Task<ExternalPingResult> PingExternalDeviceAsync(
        ulong trackId, ulong deviceId, CancellationToken cancellationToken = default)
    {
        var type = DeviceType(trackId, deviceId);
        if (!IsExternalIoDevice(type))
            throw new ArgumentException("The device is not an External Instrument, External Audio Effect or CV Instrument.");
        // Device 0 is slot 0; any other device must be loaded.
        var slot = deviceId == 0 ? 0
            : DeviceSlot(trackId, deviceId) ?? throw new InvalidOperationException("The device is not loaded.");
        if (!_engine.GetAudioStatus().Running)
            throw new InvalidOperationException("Ping needs running audio: start the audio device in Preferences → Audio.");
        _engine.StartExternalPing(trackId, slot);
        var clock = Stopwatch.StartNew();
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(25, cancellationToken);
            // A disposed session cannot take the edit, so the ping ends as cancelled.
            if (IsDisposed)
                throw new OperationCanceledException();
            // The type is re-read each tick: a removed or replaced device ends the ping instead of
            // writing latency to the wrong device.
            if (DeviceType(trackId, deviceId) != type)
                throw new InvalidOperationException("The device was removed during Ping.");
            var status = _engine.GetExternalPing(trackId, slot);
            if (status.State is ExternalPingState.Completed)
            {
                // Write the rounded hardware latency as an ordinary, undoable parameter edit.
                var hardware = Math.Round(status.HardwareMs, 2);
                using (BeginUndoGroup("Ping Hardware Latency"))
                    SetDeviceParam(trackId, deviceId, "latency", hardware);
                return new ExternalPingResult(status.LoopSamples, status.DriverSamples, hardware);
            }
            if (status.State is ExternalPingState.Failed)
                throw new InvalidOperationException("Ping failed: " + status.ErrorMessage);
        } while (clock.Elapsed <= TimeSpan.FromSeconds(6));
        throw new TimeoutException("Ping did not finish; audio may have stopped.");
    }

    // ────────────── Finish ──────────────

    /// <summary>Finish Line: the player's local calendar day.</summary>
    public DateOnly Today => FinishToday();

    /// <summary>Which Finish Line role a track plays: its mix role when that is kick or bass, otherwise its arrangement role.</summary>
    private TrackRole FinishRole(TrackModel track) =>
        AutoMixRoles.TryParse(track.MixRole, out var role) && (role == AutoMixRole.Kick || role == AutoMixRole.Bass) ? role == AutoMixRole.Kick ? TrackRole.Kick : TrackRole.Bass : ArrangeRole(track).Role;

    /// <summary>The measured Song Prep reading — exact only after a Measure run through the ordinary
    /// offline parse. Null until one finishes, including when that run produced no reading.</summary>
    public MeasuredLoudness? MeasuredSongLoudness =>
        MeasuredSong is { } m && double.IsFinite(m.Master.IntegratedLufs) && m.Master.IntegratedLufs > -90
            ? new MeasuredLoudness(m.Master.IntegratedLufs, m.Master.TruePeakDb)
            : null;

    /// <summary>The Finish Line report for the current project, with the session's energy profile, day and
    /// measurements.</summary>
    public FinishReport FinishStatus() =>
        FinishLine.Evaluate(Project, EnergyProfile, CurrentFinishInputs(), Today);

    /// <summary>Every snapshot builder reads this one surface, so fixture and host results cannot diverge by
    /// an argument list. Arrangement inputs run one Arrange analysis without a genre, never the host's last
    /// selected grade.</summary>
    internal FinishInputs CurrentFinishInputs()
    {
        Func<TrackModel, TrackRole> roles = FinishRole;
        // A null genre keeps the result from depending on the host's last selection.
        var arrangement = ArrangementAdvice(null, true);
        Func<string, bool> fileExists = File.Exists;
        return new FinishInputs(roles, arrangement, fileExists, MeasuredSongLoudness);
    }

    /// <summary>Apply a player's item decision: snooze until a later day, mark not applicable, or clear
    /// back to Unknown. Clear removes the entry outright.</summary>
    public void SetFinishItemState(string itemId, FinishMarkKind? kind, DateOnly? until = null)
    {
        if (FinishLine.CheckOf(itemId) is null)
            throw new ArgumentException($"Unknown Finish Line item '{itemId}'.");
        // Enum.IsDefined rejects cast integers that are not a named kind.
        if (kind is { } k && !Enum.IsDefined(k))
            throw new ArgumentException("State is snoozed, notApplicable or clear.");
        if (until is not null && kind != FinishMarkKind.Snoozed)
            throw new ArgumentException("Only a snooze has an until date.");
        // A snooze must end after today and at most 366 days ahead, which allows a full leap year.
        if (until is { } day && (day <= Today || day.DayNumber - Today.DayNumber > 366))
            throw new ArgumentException($"A snooze lasts until a day after today, at most {366} days ahead.");
        var marks = Project.FinishLine.Marks;
        var nextMarks = kind is { } next
            ? marks.SetItem(itemId, new FinishMark(next, until))
            : marks.Remove(itemId);
        var state = Project.FinishLine with { Marks = nextMarks };
        // No undo entry when nothing changes, such as clearing an item that had no mark.
        if (state == Project.FinishLine)
            return;
        var label = kind switch
        {
            FinishMarkKind.Snoozed => SnoozeFinishLabel,
            FinishMarkKind.NotApplicable => NotApplicableFinishLabel,
            _ => ClearFinishLabel
        };
        // One Update = one undo entry, labelled with the item's action.
        Update(p => p with { FinishLine = state }, label);
    }

    /// <summary>Set the project's Finish Line deadline and target percent; clearDeadline removes the
    /// deadline.</summary>
    public void SetFinishDeadline(DateOnly? deadline, int? target, bool clearDeadline = false)
    {
        if (target is { } t && (t < 1 || t > 100))
            throw new ArgumentException("The target is 1…100 %.");
        if (deadline is not null && clearDeadline)
            throw new ArgumentException("Give a deadline or clear it, not both.");
        var state = Project.FinishLine with
        {
            Deadline = !clearDeadline ? deadline ?? Project.FinishLine.Deadline : null,
            TargetPercent = target ?? Project.FinishLine.TargetPercent
        };
        if (state == Project.FinishLine)
            return;
        Update(p => p with { FinishLine = state }, FinishDeadlineLabel);
    }

    /// <summary>Drop unknown item codes while preserving every known player decision.</summary>
    internal static ImmutableSortedDictionary<string, FinishMark> KnownFinishMarks(IEnumerable<KeyValuePair<string, FinishMark>> marks)
    {
        // Ordinal ordering keeps the saved key order the same under every culture.
        return marks.Where(m => FinishLine.CheckOf(m.Key) is not null)
            .ToImmutableSortedDictionary(m => m.Key, m => m.Value, StringComparer.Ordinal);
    }

    // ────────────── Fit ──────────────

    /// <summary>The audio files Fit can use under a folder, in ordinal order, descending into subfolders
    /// when <paramref name="recursive"/>, at most <paramref name="max"/>. Unreadable folders are
    /// skipped.</summary>
    public static IReadOnlyList<string> FitCandidates(string folder, bool recursive = true, int max = 5000)
    {
        var files = new List<string>();
        var pending = new Stack<string>();
        // The stack gives depth-first order; subfolders are pushed in descending order so they pop
        // ascending, and each folder's files come before its subfolders.
        pending.Push(Path.GetFullPath(folder));
        // Stops once max files are found, even with folders still pending.
        while (pending.Count > 0 && files.Count < max)
        {
            string current = pending.Pop();
            try
            {
                files.AddRange(Directory.EnumerateFiles(current)
                    .Where(file => FitAudioExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    .Order(StringComparer.Ordinal).Take(max - files.Count));
                if (recursive)
                    foreach (var sub in Directory.EnumerateDirectories(current).OrderDescending(StringComparer.Ordinal))
                        pending.Push(sub);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { /* unreadable subtree: skipped */ }
        }
        return files;
    }

    /// <summary>Fit context range: the current loop (at most 32 bars) when one is enabled, otherwise the
    /// 8 bars from the playhead's bar — or, past the mastering end, the last 8 bars before it.</summary>
    internal (double Start, double End) FitContextRange()
    {
        double bar = Project.TimeSignature.BeatsPerBar;
        if (Project.Loop.Enabled)
            return (Project.Loop.Start, Math.Min(Project.Loop.End, Project.Loop.Start + 32 * bar));
        // Snap the playhead down to its bar; the 1e-9 keeps a beat a hair under a bar line from
        // float error in the previous bar. With 4 beats per bar, beat 11.9999999999 gives bar
        // start 12, and beat 9.5 gives 8.
        double start = Math.Floor(Math.Max(0, _engine.GetTransportState().Beat) / bar + 1e-9) * bar;
        if (start >= MasteringEnd)
            start = Math.Max(0, Math.Ceiling(MasteringEnd / bar - 1e-9) * bar - 8 * bar);
        return (start, start + 8 * bar);
    }
}
