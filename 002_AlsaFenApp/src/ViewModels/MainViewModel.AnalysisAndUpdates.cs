using System.Diagnostics;
using System.Net.Http;
using System.Text.Json.Nodes;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Modular;

namespace AlsaFen.App.ViewModels;

/// <summary>A view model over the shared session: exposes it to the shell and
/// carries the UI commands (tool dialogs, import, transport keys) that have no
/// headless core operation.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>Deconstruct a track's clip once selected: separate stems, rebuild drums
    /// as a Drum Rack, and transcribe the bass to a MIDI track.</summary>
    public async Task DeconstructTrackAsync(ulong trackId, ulong clipId)
    {
        var session = Session;
        if (!session.CanSeparateStems)
        {
            InfoText = session.StemsUnavailableReason;
            return;
        }
        var name = session.Project.FindTrack(trackId)?.FindClip(clipId)?.Name ?? "the clip";
        InfoText = $"Deconstructing {name}…";
        // Subscribed only after the early returns, so every path that adds the handler reaches the
        // finally that removes it.
        session.StemSeparationProgress += OnProgress;
        try
        {
            var result = await Commands.ExecuteAsync("audio.deconstructTrack",
                new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId });
            // The project can be closed or the window disposed while the work
            // runs: never touch a session or view that is no longer the one.
            if (_disposed || session != Session || result == null) return;
            var parts = new List<string>();
            if (result["bpm"] is { } bpm) parts.Add($"{bpm.GetValue<double>():0.##} BPM");
            if (result["key"] is { } key) parts.Add(key.GetValue<string>());
            if (result["drumsTrackId"] != null)
                parts.Add(result["kickTrackId"] != null ? "drums and Kick Designer" : "drums");
            if (result["bassTrackId"] != null)
                parts.Add($"Psy Bass ({result["pattern"].GetValue<string>()})");
            if (result["leadTrackId"] != null)
                parts.Add($"lead ({result["leadNotes"].GetValue<int>()} notes, muted)");
            var chords = result["progression"]?.GetValue<string>();
            // An empty progression string is left out rather than shown as "chords " with nothing
            // after it.
            if (chords is { Length: > 0 }) parts.Add($"chords {chords}");
            if (result["sections"] is JsonArray sections && sections.Count > 0)
                parts.Add($"{sections.Count} sections");
            // Each part is added only when the result carries it, so a result with none of them
            // still yields a message, just with an empty list before the period.
            InfoText = $"{name} deconstructed: {string.Join(", ", parts)}. The original clip is off; Undo brings it all back.";
        }
        catch (CommandException ex)
        {
            // Cancellation can arrive wrapped as a command error; a message containing "cancel" in
            // any case is shown as the plain "Cancelled." rather than the raw text.
            if (!_disposed) InfoText = ex.Message.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? "Cancelled." : ex.Message;
        }
        catch (OperationCanceledException)
        {
            if (!_disposed) InfoText = "Cancelled.";
        }
        catch (Exception ex)
        {
            // Failures other than cancellation or a command error go to ReportStemFailure, which
            // is reached even after disposal, unlike the two handlers above.
            ReportStemFailure(ex);
        }
        finally
        {
            session.StemSeparationProgress -= OnProgress;
        }
    }

    /// <summary>Make a MIDI track of the chords in a chosen clip, separating its
    /// harmonic stem first unless told otherwise.</summary>
    public async Task ChordsToMidiAsync(ulong trackId, ulong clipId, bool fromStem = true)
    {
        var session = Session;
        if (fromStem && !session.CanSeparateStems)
        {
            InfoText = session.StemsUnavailableReason;
            return;
        }
        var name = session.Project.FindTrack(trackId)?.FindClip(clipId)?.Name ?? "the clip";
        InfoText = fromStem ? $"Separating the harmony of {name}…" : $"Finding the chords of {name}…";
        session.StemSeparationProgress += OnProgress;
        try
        {
            var result = await Commands.ExecuteAsync("audio.chordsToMidi",
                new JsonObject
                {
                    ["trackId"] = trackId, ["clipId"] = clipId, ["fromStem"] = fromStem,
                });
            // Same guard as in DeconstructTrackAsync: a closed project, a disposed window or a
            // null result leaves InfoText untouched.
            if (_disposed || session != Session || result == null) return;
            InfoText = $"Chords of {name}: {result["progression"].GetValue<string>()} — on the chord track and a Synth. Undo removes them.";
        }
        catch (CommandException ex)
        {
            if (!_disposed) InfoText = ex.Message.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? "Cancelled." : ex.Message;
        }
        catch (OperationCanceledException)
        {
            if (!_disposed) InfoText = "Cancelled.";
        }
        catch (Exception ex)
        {
            ReportStemFailure(ex);
        }
        finally
        {
            session.StemSeparationProgress -= OnProgress;
        }
    }

    /// <summary>Imports a browser file and sends it to a track analysis: "stems",
    /// "deconstruct", "drums", "drums-clip", "bass" or "chords".</summary>
    public void AnalyseBrowserFile(string path, string what)
    {
        // Only "drums-clip" works on the clip as it is; every other analysis needs stem
        // separation, so they are refused up front, before anything is imported.
        if (what != "drums-clip" && !Session.CanSeparateStems)
        {
            InfoText = Session.StemsUnavailableReason;
            return;
        }
        (ulong TrackId, ulong ClipId) imported;
        try
        {
            // The file is imported before the analysis is chosen, so an unknown value of what
            // still leaves the imported clip in the project when the default case throws.
            imported = Session.ImportAudio(path, Session.StartMarker);
        }
        catch (ArgumentException ex)
        {
            InfoText = ex.Message;
            return;
        }
        switch (what)
        {
            // The analyses are started and not awaited; each one reports its own outcome through
            // InfoText and catches its own failures.
            case "stems": _ = SeparateStemsAsync(imported.TrackId, imported.ClipId); break;
            case "deconstruct": _ = DeconstructTrackAsync(imported.TrackId, imported.ClipId); break;
            case "drums": _ = DrumsToDrumRackAsync(imported.TrackId, imported.ClipId); break;
            case "drums-clip": _ = DrumsToDrumRackAsync(imported.TrackId, imported.ClipId, fromStem: false); break;
            case "bass": _ = BassToMidiAsync(imported.TrackId, imported.ClipId); break;
            case "chords": _ = ChordsToMidiAsync(imported.TrackId, imported.ClipId); break;
            default: throw new ArgumentException($"Unknown analysis “{what}”.");
        }
    }

    /// <summary>Separate the selected clip into stems (the File/track menu action).</summary>
    public void SeparateSelectedStems()
    {
        if (Session.SelectedClip is var (trackId, clipId)
            && Session.Project.FindTrack(trackId)?.FindClip(clipId) is AudioClipModel)
        {
            _ = SeparateStemsAsync(trackId, clipId);
        }
        else
        {
            InfoText = "Select an audio clip to separate it into stems.";
        }
    }

    /// <summary>Abandons the stem separation in progress (its progress dialog's Cancel).</summary>
    public void CancelStemSeparation()
    {
        if (Session.CancelStemSeparation()) InfoText = "Cancelling stem separation…";
    }

    // ----- Tempo map ----------------------------------------------------

    public bool TempoMapEnabled => Session.Project.TempoMap.Enabled;
    public bool ShowTempoLane => TempoMapEnabled;

    /// <summary>View → Tempo Map: switches the tempo map on or off.</summary>
    public void ToggleTempoMap()
        => Execute("tempo.setEnabled", new JsonObject { ["enabled"] = !TempoMapEnabled });

    // ----- Transition review --------------------------------------------

    /// <summary>True between Start and Stop of the Transport ▸ Audition Transitions
    /// loop — the one state that is not a stored piece of the project.</summary>
    public bool IsAuditioningTransitions => Session.IsAuditioningTransitions;
    public string TransitionAuditionText
    {
        get => _transitionAuditionText;
        private set => Set(ref _transitionAuditionText, value);
    }

    public void AuditionTransitions(string mode)
        => Execute("transport.auditionTransitions", new JsonObject { ["mode"] = mode });

    /// <summary>W / K for the joint being auditioned — the review is stored on its
    /// marker; marking the same review again clears it.</summary>
    public void MarkAuditionedTransition(TransitionReview review)
    {
        var audition = Session.TransitionAudition;
        if (audition == null)
        {
            InfoText = "Start Audition Transitions to mark a transition.";
            return;
        }
        // Marking with the review already stored sends None, so pressing W twice, or K twice,
        // clears the mark.
        var value = audition.Joint.Review == review ? TransitionReview.None : review;
        Execute("marker.setTransitionState",
            new JsonObject { ["id"] = audition.Joint.MarkerId, ["state"] = TransitionAuditionPlan.Name(value) });
        RefreshTransitionAudition();
    }

    /// <summary>G: generates a transition effect at the audition's joint.</summary>
    public void GenerateAuditionedTransition()
    {
        var audition = Session.TransitionAudition;
        if (audition == null)
        {
            InfoText = "Start Audition Transitions to generate a transition for a joint.";
            return;
        }
        // The window is ~8 bars (or back to the last section change) so it fits
        // the span between joints.
        var signature = Session.Project.TimeSignature;
        var sections = Session.Project.Markers
            .Where(m => m.IsSection && m.Start < audition.Joint.Beat).OrderBy(m => m.Start);
        var start = sections.LastOrDefault();
        // Example in 4/4: a joint at beat 40 with the last section starting at beat 24 gives 16 /
        // 4 = 4 bars; with no earlier section, 40 / 4 = 10 is capped to 8. The clamp keeps the
        // result between 0.25 and 32 bars, so a section starting just before the joint still gets
        // a quarter bar.
        var bars = Math.Clamp(Math.Min(8, (start == null
            ? audition.Joint.Beat : audition.Joint.Beat - start.Start) / signature.BeatsPerBar),
            0.25, 32);
        // A null result means the generate command did not succeed, so there is no replay, refresh
        // or message.
        if (Execute("fx.generate", new JsonObject
            {
                ["kind"] = TransitionFx.Names[0], ["bars"] = bars, ["at"] = audition.Joint.Beat,
            }) == null) return;
        // Replay only if the loop is still running, so the newly generated effect is heard at
        // once.
        if (Session.IsAuditioningTransitions) Execute("transport.auditionReplay");
        RefreshTransitionAudition();
        InfoText = $"{TransitionFx.Names[0]} · {bars:0.##} bars into {audition.Joint.To} — {TransitionAuditionText}";
    }

    /// <summary>Recomputes the strip's text and raises it (and the state) on a change.</summary>
    internal void RefreshTransitionAudition()
    {
        var text = Session.TransitionAudition is { } s ? TransitionAuditionSummary(s) : "";
        // An unchanged text raises nothing, which keeps repeated refreshes from rewriting
        // InfoText.
        if (text == _transitionAuditionText) return;
        // An empty text means there is no audition any more, so the change reports the end of the
        // loop rather than a strip text.
        var ended = text.Length == 0;
        TransitionAuditionText = text;
        Raise(nameof(IsAuditioningTransitions));
        if (ended) InfoText = "Audition Transitions finished.";
        else InfoText = text;
    }

    /// <summary>What is playing, how it is marked, and which keys act on it.</summary>
    internal string TransitionAuditionSummary(DawSession.TransitionAuditionStatus a)
    {
        var where = MusicalPosition.FromBeats(a.Joint.Beat, Session.Project.TimeSignature);
        var mark = a.Joint.Review switch
        {
            TransitionReview.Weak => " [weak]",
            TransitionReview.Ok => " [OK]",
            _ => "",
        };
        // Index is zero-based, so the first joint reads as "1/Count".
        return $"Transition {a.Index + 1}/{a.Count}: {a.Joint.From} → {a.Joint.To}, bar {where.Bar}{mark} — W weak · K OK · G generate · ← → R · Esc stop";
    }

    /// <summary>What a timeline in this state shows about one marker's transition.</summary>
    public string? TransitionHint(ArrangementMarker marker)
    {
        // Only section markers have joints; any other marker gets no hint.
        var joint = marker.IsSection
            ? Session.TransitionJoints().FirstOrDefault(j => j.MarkerId == marker.Id) : null;
        return joint?.Review switch
        {
            TransitionReview.Weak => $"{joint.From} → {joint.To}: transition marked weak (Transport → Audition Transitions → Weak Only)",
            TransitionReview.Ok => $"{joint.From} → {joint.To}: transition marked OK",
            _ => null,
        };
    }

    /// <summary>Asks the host to close the application.</summary>
    public static event EventHandler ExitRequested;

    /// <summary>The installer the next shutdown should start, set by the
    /// update.install command.</summary>
    public static ProcessStartInfo PendingUpdateInstall { get; private set; }

    // ----- Updates ------------------------------------------------------

    internal HttpMessageHandler UpdateHttpHandler { get; set; }
    public AlsaFen.Core.Updates.UpdateOffer AvailableUpdate { get; private set; }
    public double UpdateProgress
    {
        get => _updateProgress;
        private set => Set(ref _updateProgress, value);
    }

    private AlsaFen.Core.Updates.UpdateService UpdateClient()
        => new(UpdateServer, ReleaseInfo.Version,
            ReleaseInfo.IsBeta ? "beta" : "stable", UpdateHttpHandler);

    /// <summary>Help menu, update and release-notes operations. Those that reach the
    /// network or change settings are not allowed in scripts.</summary>
    private void RegisterUpdateOperations()
    {
        Commands.RegisterAsync(new CommandInfo(
            "update.check",
            "Check for Updates",
            "Ask the GAS Music Studio server for a newer release of this edition.",
            [], "{ available, current, version?, notes?, skipped? }")
        {
            AllowInScripts = false,
            Category = "Help",
        }, async _ =>
        {
            var offer = await UpdateClient().CheckAsync();
            // The check time is stored and saved before AvailableUpdate is set, so even a check
            // that finds nothing pushes UpdateCheckDue forward. A failed CheckAsync throws before
            // this line and leaves the time as it was.
            Settings.Updates.LastCheckUtc = DateTime.UtcNow;
            SaveSettings();
            AvailableUpdate = offer;
            var result = new JsonObject { ["available"] = offer != null, ["current"] = ReleaseInfo.Version };
            if (offer != null)
            {
                result["version"] = offer.Version;
                result["notes"] = offer.Notes;
                // A skipped version is still returned as available; the flag leaves it to the
                // caller whether to offer it.
                result["skipped"] = offer.Version == Settings.Updates.SkippedVersion;
            }
            return result;
        });
        Commands.RegisterAsync(new CommandInfo(
            "update.install",
            "Install Update",
            "Download and verify the available release, then close the application to install it (unsaved work is asked about first).",
            [], "{ installing: version }")
        {
            AllowInScripts = false,
            Category = "Help",
        }, async _ =>
        {
            var client = UpdateClient();
            // A cached offer is used without asking the server again; the server is only queried
            // when none is cached, and having no offer at all is an error.
            var offer = AvailableUpdate ?? await client.CheckAsync()
                ?? throw new InvalidOperationException("No update is available.");
            AvailableUpdate = offer;
            // Progress restarts at zero for each install. The Progress<double> callback is posted
            // to the context captured when it was created, so reports reach UpdateProgress on that
            // context.
            UpdateProgress = 0;
            var downloaded = await client.DownloadAsync(offer, UpdateFolder,
                new Progress<double>(p => UpdateProgress = p));
            // The installer is only recorded here; it is started at shutdown, which ExitRequested
            // asks the host to begin. The process path is passed only on Windows.
            PendingUpdateInstall = AlsaFen.Core.Updates.UpdateService.PrepareInstall(
                downloaded, Environment.ProcessId,
                AlsaFen.Core.Updates.UpdateService.RunningBundle(),
                OperatingSystem.IsWindows() ? Environment.ProcessPath : null, UpdateFolder);
            InfoText = $"GAS Music Studio {offer.Version} will be installed when the application closes.";
            ExitRequested?.Invoke(this, EventArgs.Empty);
            return new JsonObject { ["installing"] = offer.Version };
        });
        Commands.Register(new CommandInfo(
            "update.skip",
            "Skip Update",
            "Do not offer this version again (a later one is offered).",
            [new CommandParameter("version", CommandParamType.String, "Version to skip.", true)], "null")
        {
            AllowInScripts = false,
            Category = "Help",
        }, a =>
        {
            Settings.Updates.SkippedVersion = a.String("version");
            SaveSettings();
            return null;
        });
        Commands.Register(new CommandInfo(
            "app.releaseNotes",
            "Release Notes",
            "What changed in a version (default: this one): new, improved and fixed.",
            [new CommandParameter("version", CommandParamType.String, "Version; default the running one.", false)],
            "{ version, date, new, improved, fixed }")
        {
            Category = "Help",
        }, a =>
        {
            // With no version given, the running version is used; a version with no notes is a
            // caller error, not a null result.
            var note = AlsaFen.Core.Updates.ReleaseNotes.For(a.Has("version") ? a.String("version") : ReleaseInfo.Version)
                ?? throw new ArgumentException("No release notes for this version.");
            return new JsonObject
            {
                ["version"] = note.Version,
                ["date"] = note.Date,
                ["new"] = Strings(note.New),
                ["improved"] = Strings(note.Improved),
                ["fixed"] = Strings(note.Fixed),
            };
        });
        Commands.Register(new CommandInfo(
            "update.setAutoCheck",
            "Check for Updates Automatically",
            "Check for a newer release once a day at start.",
            [new CommandParameter("enabled", CommandParamType.Boolean, "On or off.", true)], "null")
        {
            AllowInScripts = false,
            Category = "Help",
        }, a =>
        {
            Settings.Updates.AutoCheck = a.Boolean("enabled");
            SaveSettings();
            return null;
        });
    }

    /// <summary>The release notes the running version has not been started under
    /// yet — announced once at start. Empty on the very first start.</summary>
    public IReadOnlyList<AlsaFen.Core.Updates.ReleaseNote> PendingWhatsNew
        => AlsaFen.Core.Updates.ReleaseNotes.Since(Settings.Updates.LastSeenVersion, ReleaseInfo.Version);

    /// <summary>Records the running version as seen (only ever on a change).</summary>
    public void MarkWhatsNewSeen()
    {
        // Saving happens only on a change, so calling this at every start writes the settings file
        // once per new version.
        if (Settings.Updates.LastSeenVersion == ReleaseInfo.Version) return;
        Settings.Updates.LastSeenVersion = ReleaseInfo.Version;
        SaveSettings();
    }

    /// <summary>Whether the startup check is due: automatic updates are on and the
    /// last check is older than ten minutes.</summary>
    public bool UpdateCheckDue => Settings.Updates.AutoCheck
        && DateTime.UtcNow - Settings.Updates.LastCheckUtc > TimeSpan.FromMinutes(10);

    /// <summary>The version the host already offered as a prompt this session,
    /// so re-checks do not nag twice. Not persisted.</summary>
    public string UpdateOfferedThisSession { get; set; }

    public static readonly string[] NoteNames =
        ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
    public static readonly string[] ScaleNames = Enum
        .GetValues<MusicalScaleKind>()
        .Select(MusicalScale.DisplayName)
        .ToArray();

    /// <summary>Which per-track controls the narrow layout shows.</summary>
    public static IReadOnlyList<(string Id, string Title)> TrackControlOptions { get; } =
    [
        ("freeze", "Freeze"),
        ("takes", "Take lanes (+)"),
        ("inlineMidi", "Inline MIDI editor"),
        ("mute", "Mute"),
        ("solo", "Solo"),
        ("record", "Record enable"),
        ("monitor", "Input monitor"),
        ("channel", "Channel settings"),
        ("input", "Recording input selector"),
        ("volume", "Volume"),
        ("pan", "Pan"),
        ("automation", "Automation target"),
        ("meter", "Level meter"),
        ("fold", "Group fold"),
        ("number", "Track number"),
        ("dragHandle", "Track drag handle"),
    ];
    /// <summary>How often a running app checks for a newer release — enough that a
    /// machine left open for a weekend notices on its own.</summary>
    public static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(4);

    // ----- Stems toolbar ------------------------------------------------

    private Task<AudioAnalysis> AnalyzeSource((ulong TrackId, AudioClipModel Clip) s)
        => Session.Samples.AnalyzeAsync(s.Clip.FilePath);

    private bool AudioStillCurrent((ulong TrackId, AudioClipModel Clip) s)
        => AudioStillCurrent(s.TrackId, s.Clip);

    /// <summary>Registers a settings operation (not allowed in scripts).</summary>
    private void RegisterSetting(string id, string title, string text, IReadOnlyList<CommandParameter> parameters,
        Func<CommandArgs, JsonNode> run)
    {
        Commands.Register(new CommandInfo(id, title, text, parameters, "null")
        {
            Category = "Settings", AllowInScripts = false,
        }, run);
    }

    // ----- Editors -------------------------------------------------------

    /// <summary>Opens the Room Correction editor of the selected track, else the one
    /// on the Master track.</summary>
    private void OpenSelectedRoomCorrection()
    {
        var session = Session;
        // The Master device is looked up first but only used as a fallback, when the selected
        // track, or the absence of a selection, gives no Room Correction.
        var onMaster = session.Project.Master.Devices.FirstOrDefault(d => DawSession.IsRoomCorrection(d.Type));
        var track = session.SelectedTrackId is { } id ? session.Project.FindTrack(id) : null;
        var device = track?.Devices.FirstOrDefault(d => DawSession.IsRoomCorrection(d.Type));
        if (device != null)
        {
            OpenRoomCorrectionEditor(track.Id, device.Id);
            return;
        }
        if (onMaster == null) throw new ArgumentException("Add Room Correction to the Master track first.");
        // Track id 0 stands for the Master track in the editor call.
        OpenRoomCorrectionEditor(0, onMaster.Id);
    }

    /// <summary>Opens the Modular editor of the selected track: its Modular
    /// instrument, else its first Modular FX.</summary>
    private void OpenSelectedModular()
    {
        var session = Session;
        var track = session.SelectedTrackId is { } id ? session.Project.FindTrack(id) : null;
        var instrument = track?.Instrument;
        if (instrument != null && ModularCatalog.IsModular(instrument.Type))
        {
            // Device id 0 selects the track's instrument rather than an FX device.
            OpenModularEditor(track.Id, 0);
            return;
        }
        var device = track?.Devices.FirstOrDefault(d => ModularCatalog.IsModular(d.Type))
            ?? throw new ArgumentException("Select a track with a Modular instrument or Modular FX.");
        OpenModularEditor(track.Id, device.Id);
    }

    /// <summary>A command argument read as a list of non-empty strings; empty when
    /// the argument is absent.</summary>
    internal static IReadOnlyList<string> StringList(CommandArgs args, string name)
    {
        // A present argument that is not an array is an error; an absent one is an empty list.
        if (args.Json(name) is not JsonArray array)
        {
            if (!args.Has(name)) return new List<string>();
            throw new ArgumentException(name + " must be an array of strings.");
        }
        // Null elements and empty strings are dropped; non-string elements throw from GetValue.
        return array.Select(n => n?.GetValue<string>() ?? "").Where(t => t.Length > 0).ToList();
    }

    private void ToggleSelectedDeviceCollapsed()
    {
        // With no device selected the first one is toggled; with no devices at all this does
        // nothing.
        var device = Device.Devices.FirstOrDefault(d => d.IsSelected) ?? Device.Devices.FirstOrDefault();
        if (device == null) return;
        device.ToggleCollapsed();
    }

    // ----- settings -------------------------------------------------------

    /// <summary>
    /// Saves a settings change and announces the whole Settings tree changed: the
    /// drop-downs and menus read one settings model, and a factory reset replaces
    /// it, so no per-property wiring can keep every consumer current.
    /// </summary>
    private void ChangeSettings(Action change)
    {
        // The change runs before the save and the raise, so listeners see the saved values.
        change();
        SaveSettings();
        Raise(nameof(Settings));
    }

    /// <summary>The strings as a JSON array node (the release-note payload).</summary>
    internal static JsonArray Strings(IReadOnlyList<string> items)
        => new([.. items.Select(i => (JsonNode?)JsonValue.Create(i))]);
}
