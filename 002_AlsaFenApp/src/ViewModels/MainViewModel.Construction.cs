/*
 * Sets up the main view model for one DAW session. The constructor fills in any missing isolated
 * worker services and builds the command registry with view, licensing, crash, update and other
 * command groups. It creates the license manager, which must exist before collaboration starts,
 * copies settings into the session and subscribes to plugin, session and warning events.
 * Collaboration and license events are posted to the UI thread and rechecked against `_disposed`
 * there. While a shared session is active, a 33 ms timer drives `TickCollaboration`.
 * `ShutdownCollaboration` removes the same stored delegates that `InitCollaboration` added.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Avalonia;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Collaboration;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Diagnostics;
using AlsaFen.Core.Licensing;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.App.Controls;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Plugins;
using System.ComponentModel;
using Avalonia.Threading;
using Avalonia.Platform;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Json;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using System.Threading.Tasks;
using AlsaFen.Core.Stems;
using System.IO;
using LicenseManager = AlsaFen.Core.Licensing.LicenseManager;

namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly HashSet<string> _actionMacroIds = new();
    private readonly HashSet<MainViewModel> _macroParticipants = new();
    private string _actionMacroStatus = "";
    /// <summary>
    /// Default RMS target level in dB.
    /// </summary>
    private double _rmsTargetDb = -18;
    private IReadOnlyList<SectionEnergy> _sectionEnergy = Array.Empty<SectionEnergy>();
    private bool _sectionEnergyDirty = true;
    /// <summary>
    /// Starts with the single "None" entry.
    /// </summary>
    private IReadOnlyList<string> _grooveChoices = new[] { "None" };
    /// <summary>
    /// Runs the "clips.matchLevels" command with the caller's arguments. `_audioEditing` acts as a
    /// reentrancy guard, so a second call made while one is running returns at once without doing
    /// anything.
    /// </summary>
    private async Task RunMatchClipLevelsAsync(JsonObject args)
    {
        if (_audioEditing)
        {
            return;
        }
        _audioEditing = true;
        // Notifies "CanEditAudio" after setting the flag, so bound controls see editing as busy
        // for the whole measurement.
        Raise("CanEditAudio");
        InfoText = "Measuring clip levels…";
        try
        {
            // The await can finish after disposal, so `_disposed` is checked again here. A
            // non-object result also ends the run, and either early return still passes through
            // `finally`, which clears the flag.
            if (await ExecuteAsync("clips.matchLevels", args) is not JsonObject result || _disposed)
            {
                return;
            }
            InfoText = result["summary"]!.GetValue<string>();
            // `ClipLevelsMatched` fires only when at least one returned clip has a status other
            // than "midi". For example, two clips reporting "midi" and one reporting something
            // else still raise it, while three "midi" clips do not.
            if (result["clips"]!.AsArray().Any(c => c!["status"]!.GetValue<string>() != "midi"))
            {
                ClipLevelsMatched?.Invoke(result);
            }
        }
        finally
        {
            // Runs on success, early return or exception, so the guard is always released. The UI
            // refresh is skipped once the view model is disposed.
            _audioEditing = false;
            if (!_disposed)
            {
                Raise("CanEditAudio");
                AudioEditor.RefreshAnalysis();
            }
        }
    }

    // ---- collaboration ----

    public CollaborationService Collaboration { get; private set; }

    /// <summary>
    /// When set, `JoinTarget` calls it to get the session that a join goes into, instead of reusing
    /// the current one.
    /// </summary>
    public Func<DawSession> CreateJoinTarget { get; set; }

    /// <summary>
    /// Null when the service has no collaboration for this session; `CollabStatusText` maps that
    /// case to an empty string.
    /// </summary>
    public CollabSession Collab => Collaboration.Find(Session);

    public bool IsCollaborating => Collaboration.IsActive(Session);

    /// <summary>
    /// In the Live state, only the local participant and those whose link is connected are counted.
    /// For example, local plus two connected and one dropped peer gives "Shared · 3". Offline shows
    /// how many changes are waiting.
    /// </summary>
    public string CollabStatusText => Collab switch
    {
        null => "",
        { Status: CollabStatus.Live } s => $"Shared · {s.Participants.Count(p => p.IsLocal || CollabLinkStates.IsConnected(p.Link))}",
        { Status: CollabStatus.Connecting } => "Shared · connecting",
        { Status: CollabStatus.Syncing } => "Shared · syncing",
        { Status: CollabStatus.Offline } s => $"Shared · offline ({s.PendingCount} waiting)",
        _ => ""
    };

    /// <summary>
    /// Last status text seen by `TickCollaboration`, so `OnCollabChanged` runs only when the
    /// visible text actually changes.
    /// </summary>
    private string _lastCollabStatus = "";
    /// <summary>
    /// Adds " — " plus the status when there is one. `RefreshTitle` appends this after the dirty
    /// marker.
    /// </summary>
    private string CollabTitleSuffix => CollabStatusText is { Length: > 0 } s ? " — " + s : "";

    /// <summary>
    /// The collaboration service is obtained for the current license, and the collaboration
    /// commands are registered against this session. The three handlers are stored in fields so
    /// `ShutdownCollaboration` can remove the exact same delegate instances. Each handler ignores
    /// events for other sessions and posts its work to the UI thread.
    /// </summary>
    private void InitCollaboration()
    {
        Collaboration = CollaborationService.For(License);
        CollaborationCommands.Register(Commands, Collaboration, Session, JoinTarget);
        _collabChanged = session =>
        {
            if (session == Session) Dispatcher.UIThread.Post(OnCollabChanged);
        };
        _collabWake = session =>
        {
            if (session == Session) Dispatcher.UIThread.Post(TickCollaboration);
        };
        _collabNotice = (session, message) =>
        {
            if (session == Session) Dispatcher.UIThread.Post(() =>
            {
                // The posted callback may run after disposal, so `_disposed` is checked inside it,
                // not at post time.
                if (!_disposed) InfoText = message;
            });
        };
        Collaboration.Changed += _collabChanged;
        Collaboration.WakeRequested += _collabWake;
        Collaboration.Notice += _collabNotice;
    }

    /// <summary>
    /// Picks the session a shared project is joined into. Without a `CreateJoinTarget` factory,
    /// only a clean session that was never saved to a path is reused. Anything else throws, so a
    /// join never lands on top of unsaved edits or an opened project.
    /// </summary>
    private DawSession JoinTarget()
    {
        if (CreateJoinTarget is { } create)
        {
            return create();
        }
        if (Session.IsDirty || Session.ProjectPath != null)
        {
            throw new InvalidOperationException("Open a new project tab (File → New) to join a shared project.");
        }
        return Session;
    }

    /// <summary>Fired when the collaboration state or status changes.</summary>
    public event Action CollaborationChanged;

    /// <summary>
    /// Refreshes the bound collaboration properties and the title, then raises
    /// `CollaborationChanged`. It also starts or stops the polling timer to match
    /// `IsCollaborating`, so at most one timer exists at a time.
    /// </summary>
    private void OnCollabChanged()
    {
        if (_disposed)
        {
            return;
        }
        Raise(nameof(IsCollaborating));
        Raise(nameof(CollabStatusText));
        RefreshTitle();
        CollaborationChanged?.Invoke();
        if (IsCollaborating && _collabTimer == null)
        {
            // 33 ms gives roughly 30 ticks per second, run at background priority on the UI
            // dispatcher.
            _collabTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Background,
                (_, _) => TickCollaboration());
            _collabTimer.Start();
        }
        else if (!IsCollaborating && _collabTimer != null)
        {
            _collabTimer.Stop();
            _collabTimer = null;
        }
    }

    /// <summary>
    /// Called by the timer and by wake requests from the service. After letting the service advance
    /// this session, it calls `OnCollabChanged` when the status text changed.
    /// </summary>
    private void TickCollaboration()
    {
        if (_disposed)
        {
            return;
        }
        Collaboration.Tick(Session);
        if (CollabStatusText != _lastCollabStatus)
        {
            _lastCollabStatus = CollabStatusText;
            OnCollabChanged();
        }
        // Catches a session that ended without any status text change: the timer is still alive
        // while `IsCollaborating` is false, and `OnCollabChanged` then stops it.
        if (!IsCollaborating && _collabTimer != null)
        {
            OnCollabChanged(); // session ended
        }
    }

    /// <summary>
    /// Stops the timer before anything else. `Collaboration` is null when `InitCollaboration` never
    /// ran, and then there are no handlers to remove and no session to detach.
    /// </summary>
    private void ShutdownCollaboration()
    {
        _collabTimer?.Stop();
        _collabTimer = null;
        if (Collaboration == null)
        {
            return;
        }
        Collaboration.Changed -= _collabChanged;
        Collaboration.WakeRequested -= _collabWake;
        Collaboration.Notice -= _collabNotice;
        Collaboration.Detach(Session);
    }

    /// <summary>
    /// After this call, `_ownsExternal` is false, so this instance no longer treats `External` as
    /// its own.
    /// </summary>
    internal void RelinquishExternalOwnership() => _ownsExternal = false;

    // ---- crash reports ----

    public CrashReporter Crashes { get; set; }
    /// <summary>
    /// Defaults to the server named by the environment, as `UpdateServer` does below.
    /// </summary>
    public string CrashServer { get; set; } = LicenseKeyring.ServerFromEnvironment();
    internal HttpMessageHandler CrashHttpHandler { get; set; }

    /// <summary>
    /// Used by send and discard, which throw when no reporter is attached. `crash.list` instead
    /// returns an empty array in that case.
    /// </summary>
    private CrashReporter RequireCrashes() =>
        Crashes ?? throw new InvalidOperationException("Crash reports are not available in this session.");

    /// <summary>
    /// Registers the list, send and discard crash commands in the "Help" category. All three are
    /// barred from scripts.
    /// </summary>
    private void RegisterCrashOperations()
    {
        Commands.Register(new CommandInfo(
            "crash.list",
            "List Crash Reports",
            "Reports of abnormal exits waiting to be sent, newest first.",
            Array.Empty<CommandParameter>(),
            "[{ id, time, version, text }]",
            false)
        {
            AllowInScripts = false,
            Category = "Help"
        }, _ => new JsonArray((Crashes?.Pending() ?? Array.Empty<CrashReport>()).Select(r => (JsonNode)new JsonObject
        {
            // Time uses the round-trip "O" format of the UTC timestamp.
            ["id"] = r.Id,
            ["time"] = r.TimeUtc.ToString("O"),
            ["version"] = r.Version,
            ["text"] = r.Text
        }).ToArray()));
        Commands.RegisterAsync(new CommandInfo(
            "crash.send",
            "Send Crash Report",
            "Send a pending report to the GAS Music Studio server; it is removed once accepted.",
            new[] { new CommandParameter("id", CommandParamType.String, "Report id from crash.list.", true) },
            "{ sent: id }",
            false)
        {
            AllowInScripts = false,
            Category = "Help"
        }, async a =>
        {
            var id = a.String("id");
            // `InfoText` is set only after `SendAsync` completes. A failed send propagates out of
            // the command without changing the text.
            await RequireCrashes().SendAsync(id, CrashServer, CrashHttpHandler);
            InfoText = $"Crash report sent. Thank you.";
            return new JsonObject { ["sent"] = id };
        });
        Commands.Register(new CommandInfo(
            "crash.discard",
            "Discard Crash Report",
            "Delete a pending report without sending it.",
            new[] { new CommandParameter("id", CommandParamType.String, "Report id from crash.list.", true) },
            "{ discarded: id }",
            false)
        {
            AllowInScripts = false,
            Category = "Help"
        }, a =>
        {
            var id = a.String("id");
            // Discards by id without contacting the server.
            RequireCrashes().Discard(id);
            return new JsonObject { ["discarded"] = id };
        });
    }

    private readonly Dictionary<ulong, TrackViewModel> _trackCache = new();

    public PluginThumbnailCache PluginThumbnails { get; } = new PluginThumbnailCache();

    private string _title = "";
    private string _infoText = "";
    /// <summary>
    /// Millisecond tick count taken when the view model is constructed.
    /// </summary>
    private long _infoTextSetAt = Environment.TickCount64;
    private string _hintText = "";
    private string _positionText = "1. 1. 1";
    private string _timeText = "0:00:000";
    private int _numerator = 4;
    private int _denominator = 4;
    private string _audioStatusText = "Audio off";
    private string _undoText = "";
    public bool StartAudioOnOpen { get; init; } = true;
    public ObservableCollection<TrackViewModel> Tracks { get; } = new ObservableCollection<TrackViewModel>();
    public TimelineState Timeline { get; } = new TimelineState();
    private string _editorTitle = "";
    public ComputerKeyboardMidi KeyboardMidi { get; } = new ComputerKeyboardMidi();
    private string _cpuText = "0%";
    private string _workTimeText = "0:00 · 0:00";
    private string _mixHealthText = "";
    private bool _mixHealthDirty = true;
    private readonly HashSet<ulong> _multiSelection = new();
    private readonly Stopwatch _meterClock = Stopwatch.StartNew();
    private readonly Dictionary<ulong, double> _zoomedFrom = new();
    public double TracksViewportHeight { get; set; } = 500;
    internal int MixerInsertRows { get; private set; } = 8;
    private bool _finishDirty = true;
    public TouchedParameters Touched { get; } = new TouchedParameters();
    private string _liveTransitionText = "";
    private readonly List<(ulong Track, ulong Scene)> _selectedSessionSlots = new();
    private double? _sessionRecordLength = 4;
    private string _transitionAuditionText = "";
    /// <summary>
    /// Update files go into a fixed folder under the system temp directory.
    /// </summary>
    internal string UpdateFolder { get; set; } = Path.Combine(Path.GetTempPath(), "GASMusicStudio-update");
    internal string UpdateServer { get; set; } = LicenseKeyring.ServerFromEnvironment();

    /// <summary>
    /// `plugins`, `external` and `license` are optional. When one is omitted, the constructor
    /// creates its own, and for `External` and `License` it records that in `_ownsExternal` or
    /// `_ownsLicense`.
    /// </summary>
    public MainViewModel(DawSession session, AppSettings settings, SettingsStore settingsStore,
        PluginCatalog plugins = null, ExternalControlViewModel external = null, LicenseManager license = null)
    {
        Session = session;
        // Only missing worker services are filled in, so services already set on the session are
        // kept. Each new one is started through `LocalWorkerHost.Start`.
        if (Session.AudioExportIsolation == null)
        {
            Session.AudioExportIsolation = new IsolatedAudioExport(LocalWorkerHost.Start);
        }
        if (Session.StemSeparation == null)
        {
            Session.StemSeparation = new IsolatedStemSeparation(LocalWorkerHost.Start);
        }
        if (Session.FxWorkerHost == null)
        {
            Session.FxWorkerHost = new IsolatedFxHost(LocalWorkerHost.Start);
        }
        Settings = settings;
        SettingsStore = settingsStore;
        KeyCommands = new KeyCommands(settings);
        // Without a catalog, a fresh temp file is used with a GUID in its name. Each such instance
        // therefore gets its own catalog file.
        Plugins = plugins ?? new PluginCatalog(Path.Combine(Path.GetTempPath(), $"alsafen-plugins-{Guid.NewGuid():N}.json"), null);
        // The lambda reads `Plugins.Plugins` on every call, so the session always sees the
        // catalog's current list.
        Session.InstalledPlugins = () => Plugins.Plugins;
        Commands = DawCommands.CreateRegistry(session, Plugins);
        Commands.Register(new CommandInfo(
            "view.setAllAutomation",
            "Show All Automation",
            "Show the used track envelopes in separate editable rows.",
            new[] { new CommandParameter("enabled", CommandParamType.Boolean, "Show all envelope rows.", true) },
            "null",
            false), a =>
        {
            ShowAllAutomation = a.Boolean("enabled");
            return null;
        });
        Commands.Register(new CommandInfo(
            "view.setTakeLanes",
            "Show Take Lanes",
            "Expand archived take rows below an arrangement track.",
            new[]
            {
                new CommandParameter("trackId", CommandParamType.Integer, "Audio/MIDI track id.", true),
                new CommandParameter("enabled", CommandParamType.Boolean, "Show the rows.", true)
            },
            "null",
            false), a =>
        {
            // The track must be in `Tracks` and have clips. Any other id, including an unknown
            // one, throws an `ArgumentException`.
            var track = Tracks.FirstOrDefault(t => t.Id == a.Id("trackId") && t.HasClips)
                        ?? throw new ArgumentException("Choose an audio or MIDI track.");
            track.SetTakeLanesExpanded(a.Boolean("enabled"));
            return null;
        });
        Commands.Register(new CommandInfo(
            "view.setMegasampler",
            "Megasampler",
            "Enable or disable the optional Master audio capture panel.",
            new[] { new CommandParameter("enabled", CommandParamType.Boolean, "Enable capture and show the panel.", true) },
            "null",
            false), a =>
        {
            ShowMasterCapture = a.Boolean("enabled");
            return null;
        });
        Commands.Register(new CommandInfo(
            "view.setTrackCpu",
            "Track CPU Meters",
            "Show the CPU load of each channel in the mixer strips.",
            new[] { new CommandParameter("enabled", CommandParamType.Boolean, "Show the meters.", true) },
            "null",
            false), a =>
        {
            ShowTrackCpu = a.Boolean("enabled");
            return null;
        });

        Master = new TrackViewModel(this, 0, null);
        Editor = new ClipEditorViewModel(this);
        Waveforms = new WaveformCache(session.Samples);
        AudioEditor = new AudioClipEditorViewModel(this);
        SessionEnvelope = new SessionEnvelopeViewModel(this);
        Device = new DeviceViewModel(this);
        Browser = new BrowserViewModel(this, Plugins);
        Commands.Register(new CommandInfo(
            "view.setPluginsByCategory",
            "Plug-ins by Category",
            "Show the browser's plug-in folders by category (Reverb, Delay, Synth… as in Cubase) or by manufacturer.",
            new[] { new CommandParameter("enabled", CommandParamType.Boolean, "By category.", true) },
            "null",
            false), a =>
        {
            Browser.PluginsByCategory = a.Boolean("enabled");
            return null;
        });
        Commands.Register(new CommandInfo(
            "view.setPluginPictures",
            "Plug-ins as Pictures",
            "Show the browser's plug-ins as tiles with pictures of their windows, or as a list.",
            new[] { new CommandParameter("enabled", CommandParamType.Boolean, "Show pictures.", true) },
            "null",
            false), a =>
        {
            Browser.PluginPictures = a.Boolean("enabled");
            return null;
        });
        RegisterAppOperations();
        // True only when this constructor built the license manager itself.
        _ownsLicense = license == null;
        License = license ?? CreateLicenseManager(settingsStore);
        License.RegisterCommands(Commands);
        // License changes are posted to the UI thread and ignored after disposal. They refresh the
        // licensing properties and the title.
        _licenseChanged = () => Dispatcher.UIThread.Post(() =>
        {
            if (_disposed)
            {
                return;
            }
            Raise(nameof(LicenseStatusText));
            Raise(nameof(IsLicensed));
            RefreshTitle(); // gains or drops the "Not activated" suffix
        });
        License.Changed += _licenseChanged;
        InitCollaboration();   // needs License from above
        Commands.Register(new CommandInfo(
            "view.showScripts",
            "Show Scripts",
            "Open the JavaScript editor, log and command catalog.",
            Array.Empty<CommandParameter>(),
            "null",
            false), _ =>
        {
            ShowScripts = true;
            return null;
        });
        // Same ownership rule as the license: only a control view model created here is pointed at
        // this instance further down.
        _ownsExternal = external == null;
        External = external ?? new ExternalControlViewModel(settings, settingsStore);
        Scripts = new ScriptsViewModel(this);
        RegisterActionMacroOperations();
        RegisterCrashOperations();
        RegisterUpdateOperations();
        RegisterHarmonyOperations();
        RegisterLiveTransitionOperations();
        RegisterIoOperations();
        RegisterPreferenceOperations();
        Session.SamplerZeroSnap = Settings.SamplerZeroSnap;
        RegisterMagicWandOperations();
        InitMagicWand();
        InitCvCalibrations();
        External.Register(Commands);
        // These settings are copied into backing fields and session properties once, at
        // construction.
        _showBrowser = settings.ShowBrowser;
        _showMasterZone = settings.ShowMasterZone;
        _showDisabledTracks = settings.ShowDisabledTracks;
        _boldDevices = settings.DeviceStyle == "bold";
        _djStackedWaves = settings.DjStackedWaves;
        session.DjAutoGain = settings.DjAutoGain;
        session.Preferences = settings;
        // Later preference changes on the session save the settings through `SaveSettings`.
        session.PreferencesChanged += SaveSettings;
        ProjectBackups.Keep = settings.Recovery.BackupsKept;
        // Parsed without regard to case. A value that does not parse falls back to
        // `KeyStepSyncMode.Off`.
        session.KeyStepSync = Enum.TryParse(settings.KeyStep.Sync,
            true, out KeyStepSyncMode s) ? s : KeyStepSyncMode.Off;
        session.KeyStepFollowTransport = settings.KeyStep.FollowTransport;
        session.KeyStepKnobs = settings.KeyStep.Knobs;
        session.IsolationSafeLatency = settings.IsolationSafeLatency;

        // Plugin catalog changes are posted to the UI thread and dropped once disposed.
        _pluginChanged = (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (!_disposed)
            {
                OnPluginsChanged();
            }
        });
        // Unlike the plugin handler, this runs directly on whatever thread raises
        // `session.Changed`. It marks section energy, mix health and finish data as stale, resyncs
        // the view model and starts the sampler warp update without awaiting it.
        _sessionChanged = (_, _) =>
        {
            MarkSectionEnergyDirty();
            SyncFromSession();
            _mixHealthDirty = true;
            _finishDirty = true;
            Session.UpdateSamplerWarpAsync();
        };
        _sessionWarning = (_, message) => InfoText = message;
        Plugins.Changed += _pluginChanged;
        session.Changed += _sessionChanged;
        session.Warning += _sessionWarning;
        // One sync up front, so tracks and texts reflect the session before any change event
        // arrives.
        SyncFromSession();
        // An externally supplied control view model is left pointing at its current target.
        if (_ownsExternal)
        {
            External.SetTarget(this);
        }
    }

    public DawSession Session { get; }
    public CommandRegistry Commands { get; }
    public ScriptsViewModel Scripts { get; }
    public ExternalControlViewModel External { get; }
    public LicenseManager License { get; }
    public string LicenseStatusText => License.StatusText;

    private void RefreshTitle()
    {
        // For example, a dirty project named "Demo" in a live share with two counted participants
        // shows "Demo * — Shared · 2 — GAS Music Studio" plus the display version. " — Not
        // activated" is added when unlicensed.
        Title = $"{Session.ProjectName}{(Session.IsDirty ? " *" : "")}{CollabTitleSuffix} — GAS Music Studio {ReleaseInfo.DisplayVersion}{(License.IsLicensed ? "" : " — Not activated")}";
    }

    public bool IsLicensed => License.IsLicensed;

    /// <summary>
    /// Stores license.json in the same folder as the settings file, using platform secret storage
    /// plus the retired store. The server and keys come from the environment. `Load` runs before
    /// the manager is returned, so callers get it with saved state applied.
    /// </summary>
    private static LicenseManager CreateLicenseManager(SettingsStore store)
    {
        var license = new LicenseManager(new LicenseStore(
                Path.Combine(Path.GetDirectoryName(store.FilePath)!, "license.json"),
                SecretStores.Platform(), SecretStores.Retired()),
            LicenseKeyring.ServerFromEnvironment(), LicenseKeyring.KeysFromEnvironment(),
            HardwareId.DeviceId, ReleaseInfo.Version, null, null, "daw");
        license.Load();
        return license;
    }
    public AppSettings Settings { get;  }
    public KeyCommands KeyCommands { get; }
    public SettingsStore SettingsStore { get;  }
    public TrackViewModel Master { get; }
    public ClipEditorViewModel Editor { get; }
    public WaveformCache Waveforms { get; }
    public AudioClipEditorViewModel AudioEditor { get; }        // right tool panel for the open audio clip
    public SessionEnvelopeViewModel SessionEnvelope { get; }    // right tool panel for the session envelope

    public bool ShowSessionEnvelope
    {
        get => _showSessionEnvelope;
        set => Set(ref _showSessionEnvelope, value);
    }
}
