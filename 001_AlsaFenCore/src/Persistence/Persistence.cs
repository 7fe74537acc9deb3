using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlsaFen.Engine;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

public sealed class AudioPreferences
{
    public int SampleRate { get; set; }
    public string DeviceId { get; set; } = "";  // "" = system default.
    public int BufferSize { get; set; } = 256;
    /// <summary>CV I/O stereo pairs (0 = off). CvCompensate makes a CV of 1.0 normalized mean
    /// 1 V/octave regardless of the card's real full scale.</summary>
    public int InputChannels { get; set; }
    public int OutputChannels { get; set; }
    public float CvOffsetMs { get; set; }
    public float RecordOffsetMs { get; set; }
    public float CvFullScale { get; set; } = 10f;
    public bool CvCompensate { get; set; } = true;
    /// <summary>Audio-worker thread count (0 = one per core). Changing it needs a restart.</summary>
    public int Threads { get; set; }
}

/// <summary>Per-pair input/output layout persisted as chosen — the model's truth. The default is a
/// stereo pair (L+R) with both mono halves enabled.</summary>
public sealed class IoPair
{
    public bool Stereo { get; set; } = true;
    public string StereoName { get; set; } = "";
    public bool MonoA { get; set; } = true;
    public bool MonoB { get; set; } = true;
    public string NameA { get; set; } = "";
    public string NameB { get; set; } = "";
}

public sealed class AudioIoConfig
{
    public List<IoPair> Inputs { get; set; } = [];
    public List<IoPair> Outputs { get; set; } = [];
}

/// <summary>Multi-channel MIDI device topology: the user's own name for a device/zone and the name
/// given to each speaking channel, kept separate from the transient driver port names.</summary>
public sealed class MidiPortNames
{
    public string Alias { get; set; } = "";
    public List<string> Channels { get; set; } = [];
}

// --- per-device CV calibration -----------------------------------------------------------
//
// Each input device's measured V/oct curve, stored per device because every converter differs.

/// <summary>What a device's calibration sweep produced. The lists are paired by index.</summary>
public sealed class CvCalibrationProfile
{
    public DateTime Measured { get; set; }

    /// <summary>Per-step error in cents between the wanted and the measured voltage, at
    /// 1200 cents per volt. Empty when the lists do not pair up.</summary>
    public IReadOnlyList<double> ErrorCents()
    {
        // Only From and Volts are paired here; To and Hz are not checked. Example: From 1.0
        // against Volts 0.99 gives 12 cents.
        if (From.Count != Volts.Count) return [];
        var cents = new List<double>();
        cents.AddRange(From.Select((wanted, k) => 1200d * (wanted - Volts[k])));
        return cents.AsReadOnly();
    }


    public List<float> From { get; set; } = [];
    public List<float> To { get; set; } = [];
    public List<float> Volts { get; set; } = [];
    public List<float> Hz { get; set; } = [];
}

public sealed class FavoriteGroup
{
    public string Name { get; set; } = "";
    public List<string> Items { get; set; } = [];
}

/// <summary>How often the engine autosaves and keeps snapshots. Clamped on load, so no
/// hand edit can wedge either interval into zero or make retention unbounded.</summary>
public sealed class RecoveryPreferences
{
    public int AutosaveSeconds { get; set; } = 1;
    public int PluginStateSeconds { get; set; } = 5;
    public int BackupsKept { get; set; } = 10;

    public void Normalize()
    {
        // Example: a hand-edited 0 becomes 1 and 500 becomes 60, so the autosave interval stays
        // between 1 and 60 seconds.
        AutosaveSeconds = Math.Clamp(AutosaveSeconds, 1, 60);
        PluginStateSeconds = Math.Clamp(PluginStateSeconds, 1, 300);
        BackupsKept = Math.Clamp(BackupsKept, 1, 100);
    }
}

/// <summary>Where outside programs may reach GAS Control, and with what secret.
/// The port numbers have defaults; the token starts empty and is generated and persisted
/// the first time the feature runs.</summary>
public sealed class ExternalControlPreferences
{
    public bool Enabled { get; set; }
    /// <summary>Serve the project's Model Context Protocol operations over loopback
    /// Streamable HTTP at /mcp, independently of the native handlers.</summary>
    public bool McpEnabled { get; set; }
    public bool McpFullTools { get; set; }
    public bool AllowNetwork { get; set; }
    public bool UseIpv6 { get; set; }
    public bool TlsEnabled { get; set; }
    public string TlsCertificatePath { get; set; } = "";
    public string TlsPrivateKeyPath { get; set; } = "";
    public int WebSocketPort { get; set; } = 8765;
    public int OscPort { get; set; } = 8766;
    public string Token { get; set; } = "";

    // A handler middleware closes over these values for the listener's whole lifetime; copying them
    // lets one listener act on the live state without racing the user's settings edits.
    public ExternalControlPreferences Snapshot() => (ExternalControlPreferences)MemberwiseClone();
}


/// <summary>Remote instruments: whether this machine's devices are reachable over the LAN, and at
/// which address.</summary>
public sealed class RemotePreferences
{
    public bool Enabled { get; set; }
    /// <summary>The address shown for remote access; empty until set.</summary>
    public string Address { get; set; } = "";
}

/// <summary>Update-check preferences.</summary>
public sealed class UpdatePreferences
{
    public bool AutoCheck { get; set; } = true;
    /// <summary>A version the player chose to skip.</summary>
    public string SkippedVersion { get; set; } = "";
    public DateTime LastCheckUtc { get; set; }
    /// <summary>The last version the player has seen announced. "" = none yet.</summary>
    public string LastSeenVersion { get; set; } = "";
}

/// <summary>One KeyStep's place in the rig. Sync names a follow strategy, and "off" is the
/// ordinary standalone mode.</summary>
public sealed class KeyStepPreferences
{
    public string Sync { get; set; } = "off";
    public bool FollowTransport { get; set; } = true;
    public bool Knobs { get; set; } = true;
}

/// <summary>One floating second window's place on the desktop: which view it shows and where.
/// Null coordinates let the windowing system choose a placement.</summary>
public sealed class SecondWindowPreferences
{
    /// <summary>The views a second window can show, in menu order. Held here - not
    /// beside the menu commands that use them - because settings load accepts only these labels.</summary>
    public static readonly string[] Views = ["session", "arrangement", "arrangementMixer", "mixer", "detail"];

    /// <summary>Restore/persist guard: an unknown label falls back to the usual start screen instead
    /// of becoming a retained empty window.</summary>
    public static string NormalizeView(string view) =>
        Views.Contains(view) ? view : "session";

    public bool Open { get; set; }
    public string View { get; set; } = "session";
    public double? X { get; set; }
    public double? Y { get; set; }
    public double Width { get; set; } = 1200;
    public double Height { get; set; } = 760;
    public bool Maximized { get; set; } = true;
    public bool FullScreen { get; set; }
}

/// <summary>Magic Wand durable choices: the pass mode (auto follows capability, vocal, visual, or
/// raw), the user-chosen SAM model folder (empty = the app's own folder), the per-mode boldness scale,
/// and whether a vocal selection's pitch corrects to the project key.</summary>
public sealed class MagicWandPreferences
{
    public string Mode { get; set; } = "auto";
    public string ModelFolder { get; set; } = "";
    public double Boldness { get; set; } = 0.5;
    public bool QuantizeToKey { get; set; } = true;
}

/// <summary>Application preferences.</summary>
public sealed class AppSettings
{
    public AudioPreferences Audio { get; set; } = new();
    public KeyStepPreferences KeyStep { get; set; } = new();
    public RecoveryPreferences Recovery { get; set; } = new();
    public ExternalControlPreferences ExternalControl { get; set; } = new();
    public RemotePreferences Remote { get; set; } = new();
    public UpdatePreferences Updates { get; set; } = new();
    public List<string> RecentProjects { get; set; } = [];
    public List<AutoMixUserTemplate>? MixTemplates { get; set; }


    public const int MaxRecentProjects = 10;

    /// <summary>Fires when a confirmed import replaced the macro table the controller had open. The
    /// editor listens and closes - its list and captured controls belonged to the discarded
    /// settings, and editing either would revive them.</summary>
    public event EventHandler? ActionMacrosChanged;
    public List<ActionMacroDefinition>? ActionMacros { get; set; } = [];
    /// <summary>AI Mixer's last-used role↔effect chains, keyed by role (`automix.roleChains`). Starting a
    /// new mix seeds its role chains from these instead of recomputing categories. Absent in older settings files.</summary>
    public Dictionary<string, List<AutoMixSavedDevice>>? AutoMixRoleChains { get; set; }
    /// <summary>The user's effect-source references (`automix.references`).</summary>
    public List<string>? AutoMixReferences { get; set; }
    /// <summary>The user's choices, per (effect, role) (`automix.choices`). Absent in older files.</summary>
    public Dictionary<string, int[]>? AutoMixChoices { get; set; }
    /// <summary>Whether the first-run AI Mixer walkthrough has been shown.</summary>
    public bool AutoMixTourSeen { get; set; }
    /// <summary>Per-song MixSpace arrangements, keyed by song and zone.</summary>
    public Dictionary<string, Dictionary<string, List<MixSpaceScenePlace>>>? MixSpaceLayouts { get; set; }
    /// <summary>MIDI inputs the player switched off in Settings.</summary>
    public List<string>? DisabledMidiInputs { get; set; } = [];
    // The resizable surfaces' pixel dimensions.
    public double DetailPanelHeight { get; set; } = 260;
    public double MixerPanelHeight { get; set; } = 160;
    public double HybridWidth { get; set; }
    public double TrackHeaderWidth { get; set; }
    public double BrowserPlacesWidth { get; set; }
    public double ExpandedPanelHeight { get; set; }
    /// <summary>The optional floating second window's remembered state.</summary>
    public SecondWindowPreferences SecondWindow { get; set; } = new();
    /// <summary>The slice shuffle's remembered choices.</summary>
    public SliceShuffleOptions SliceShuffle { get; set; } = new();
    /// <summary>Strip Silencing's remembered numbers - threshold, handling,
    /// edge silence, minimum length - so each dialog opens on what the player last used.</summary>
    public StripSilenceOptions StripSilence { get; set; } = new();
    /// <summary>The shared MixSpace camera: ONE camera for every project, remembered on its own,
    /// not part of a song's saved scene. Empty keeps today's framing.</summary>
    public string MixSpaceCamera { get; set; } = "";
    /// <summary>Magic Wand durable choices: pass mode, model folder,
    /// boldness, and whether vocal selections quantize to the project key.</summary>
    public MagicWandPreferences MagicWand { get; set; } = new();
    public Dictionary<string, AudioIoConfig>? AudioIo { get; set; } = [];
    public Dictionary<string, MidiPortNames>? MidiNames { get; set; } = [];
    /// <summary>Per-device CV calibration profiles, keyed by the input device's
    /// display name, so a profile never applies to the wrong converter.</summary>
    public Dictionary<string, Dictionary<int, CvCalibrationProfile>>? CvCalibrations { get; set; } = [];
    public string Theme { get; set; } = "light";
    public string Language { get; set; } = "";  // "" = system locale; else a translation ID
    public string AccentColor { get; set; } = "";  // empty = shipped default
    /// <summary>One saved accent colour per theme key, beside <see cref="AccentColor"/>.</summary>
    public Dictionary<string, string>? ThemeAccentColors { get; set; } = [];
    public string WaveformColor { get; set; } = "";  // empty = derive from the theme
    public string SmartTempoOnImport { get; set; } = "off";
    public bool AutoNameTracks { get; set; }
    public bool GhostNotes { get; set; }
    public string GhostNotesSource { get; set; } = GhostNoteSources.Off;
    public int InterfaceScalePercent { get; set; } = 100;
    public List<string>? PluginFolders { get; set; } = [];
    public bool ShowSelectedPluginsOnly { get; set; }
    public List<string>? SelectedPluginTypes { get; set; } = [];
    public bool ShowBrowser { get; set; } = true;
    public bool SamplerZeroSnap { get; set; }
    public bool BrowserPluginPictures { get; set; }
    public bool BrowserPluginsByCategory { get; set; }
    public bool ShowStartScreen { get; set; } = true;
    public bool OpenLastProjectAtStart { get; set; }
    /// <summary>IDs of track-header controls the user has hidden (everything is on by default).</summary>
    public List<string>? HiddenTrackControls { get; set; }
    /// <summary>Whether a track-header control is shown. Defaults to shown, which is why
    /// the setting stores what the user turned OFF rather than what they turned on.</summary>
    public bool TrackControlVisible(string id) => !(HiddenTrackControls ?? []).Contains(id, StringComparer.Ordinal);
    /// <summary>Shows or hides a track-header control: hiding records its id in
    /// <see cref="HiddenTrackControls"/>, showing removes it (an empty list is dropped).</summary>
    public void SetTrackControlVisible(string id, bool visible)
    {
        var hidden = HiddenTrackControls ?? [];
        hidden.RemoveAll(h => string.Equals(h, id, StringComparison.Ordinal));
        if (!visible) hidden.Add(id);
        HiddenTrackControls = hidden.Count == 0 ? null : hidden;
    }
    public bool TransportAtBottom { get; set; }
    public bool AutomationFollowsTouched { get; set; }  // writes automatically instead of one track at a time.
    public bool ParameterUsageEnabled { get; set; }  // off = no meter rings, no counting, no cost.
    public string ProjectTabs { get; set; } = ProjectTabModes.ShowWithProjectWindow;
    public bool ShowMasterZone { get; set; } = true;
    public bool ShowDisabledTracks { get; set; } = true;
    public bool ShowTrackCpu { get; set; }
    public string DeviceStyle { get; set; } = "auto";   // "auto" follows the widget style; else "lcd" or "decks".
    public bool DjStackedWaves { get; set; } = true;
    public bool DjAutoGain { get; set; } = true;  // new DJ decks start at 0 dB so they are audible against the click without a fight.
    public bool IsolateNewEffects { get; set; }
    public List<string>? TrustedPlugins { get; set; } = [];
    public bool IsolationSafeLatency { get; set; }
    public bool ExclusiveSolo { get; set; }
    public bool ExclusiveArm { get; set; }
    public double NewTrackVolumeDb { get; set; }
    public int UndoSteps { get; set; } = 200;
    public string PlayheadFollow { get; set; } = "follow";   // bar | page | follow | scroll | free-play
    public string PreferredPluginFormat { get; set; } = "";  // "" = always ask when multiple formats exist.
    /// <summary>Whether an application-owned editor follows the host's play state automatically.</summary>
    public bool AutoOpenPluginEditors { get; set; } = true;
    /// <summary>How moving a mapped manual hardware control interacts with host automation.</summary>
    public string? ControllerTakeover { get; set; }
    /// <summary>LFO-designer preset names starred as favourites; the designer lists them first.</summary>
    public List<string>? FavoriteLfoPresets { get; set; } = [];
    /// <summary>Browser favourite groups (groups + items).</summary>
    public List<FavoriteGroup>? FavoriteGroups { get; set; } = [];
    /// <summary>Everything the user lets the browser show: the places themselves (folders,
    /// bookmarks) followed by the flags switching the latent ones on. One flat list, so a round
    /// trip through the settings file does not rewrite it.</summary>
    public List<string>? SamplePlaces { get; set; } = [];
    public double PreviewVolume { get; set; } = 0.5;  // 0..1 gain (about -6 dB); lower default so auditioning a sample never surprises.
    public bool AutoPreview { get; set; }
    public bool PreviewLoop { get; set; }

    public Dictionary<string, string>? KeyCommands { get; set; } = [];

    public void AddRecent(string projectPath)
    {
        // Removing any earlier copy first keeps each path in the list once and moves a reopened
        // project to the front.
        RecentProjects.RemoveAll(p => string.Equals(p, projectPath, StringComparison.Ordinal));
        RecentProjects.Insert(0, projectPath);
        // Example: an eleventh entry drops the oldest, so the list never holds more than
        // MaxRecentProjects paths.
        if (RecentProjects.Count > MaxRecentProjects)
        {
            RecentProjects.RemoveRange(MaxRecentProjects, RecentProjects.Count - MaxRecentProjects);
        }
    }

    public void NotifyActionMacrosChanged() => ActionMacrosChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Reads and writes <see cref="AppSettings"/> as JSON.</summary>
public sealed class SettingsStore
{
    /// <summary>The settings file in the app's data directory.</summary>
    public static SettingsStore Default { get; } = new(
        Path.Combine(AppPaths.DataDirectory, "settings.json"));

    private string _filePath;

    public SettingsStore(string path) => _filePath = path;

    /// <summary>The settings file this store reads and writes.</summary>
    public string FilePath => _filePath;

    /// <summary>The staged-import marker beside the settings file. Only its presence matters:
    /// Import writes the transfer here, and the NEXT startup promotes it through the same strict
    /// settings parser (see <see cref="ApplyPendingImport"/>).</summary>
    public string PendingImportPath => _filePath + ".import";

    /// <summary>
    /// This is only an existence check, so an empty or damaged staged file still counts as pending
    /// until ApplyPendingImport consumes it.
    /// </summary>
    public bool HasPendingImport => File.Exists(PendingImportPath);

    /// <summary>Serialize the in-memory settings for a transfer file. The token is blanked: it
    /// authorizes control of THIS profile's external API, and a shared file is exactly how it
    /// would reach somebody else's machine.</summary>
    public void Export(AppSettings settings, string target)
    {
        // Copy through the public format rather than serializing the live object: the copy can be
        // edited freely, and the running app keeps whatever it had.
        var copy = JsonSerializer.Deserialize(
            JsonSerializer.SerializeToUtf8Bytes(settings, SettingsJsonContext.Default.AppSettings),
            SettingsJsonContext.Default.AppSettings)!;
        // The token is blanked only on the copy; the live settings keep their token.
        copy.ExternalControl.Token = "";
        Write(target, copy);
    }

    /// <summary>Validate an exported profile and stage it for the next startup. Deliberately NOT
    /// applied in place: the live process holds its old object graph and would persist it back over
    /// anything imported behind its back.</summary>
    public void ScheduleImport(string source)
    {
        AppSettings imported;
        try
        {
            using var stream = File.OpenRead(source);
            using var document = JsonDocument.Parse(stream);
            // A settings file always has an audio section; anything else (a project file, a
            // screenshot folder...) is the wrong read, not a damaged one.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("audio", out _))
            {
                // These ArgumentExceptions are thrown inside the try, but only JsonException and
                // IO errors are caught below, so they reach the caller unchanged.
                throw new ArgumentException("Not a GAS Music Studio settings file.");
            }
            // The same readers Load uses, so an import obeys the ordinary settings contract.
            imported = JsonSerializer.Deserialize(document.RootElement, SettingsJsonContext.Default.AppSettings)
                ?? throw new ArgumentException("Not a GAS Music Studio settings file.");
        }
        catch (JsonException)
        {
            throw new ArgumentException("Not a GAS Music Studio settings file.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new ArgumentException($"Cannot read the file: {exception.Message}");
        }

        // Staging goes through the same atomic, owner-only write as a normal save, so a staged
        // file holding a token is never world-readable.
        Write(PendingImportPath, imported);
    }

    /// <summary>Drop a staged import before it can apply (the player decided not to restart).</summary>
    public void CancelImport()
    {
        // The existence check and the delete are separate steps; a file removed between them still
        // makes File.Delete succeed, because deleting a missing file does not throw.
        if (HasPendingImport) File.Delete(PendingImportPath);
    }

    /// <summary>Promote a staged import over the normal settings file. Called once at startup,
    /// before anything else reads settings - strict reader, same as any settings load - so a
    /// malformed or truncated transfer is dropped and the normal settings stand.</summary>
    public void ApplyPendingImport()
    {
        if (!HasPendingImport) return;
        try
        {
            AppSettings? imported;
            using (var stream = File.OpenRead(PendingImportPath))
                imported = JsonSerializer.Deserialize(stream, SettingsJsonContext.Default.AppSettings);
            // A literal JSON null returns early, but the finally block still deletes the staged
            // file.
            if (imported is null) return;
            // The export blanks the token, and the destination profile must keep ITS token:
            // the shared file exists precisely to avoid moving that secret.
            if (string.IsNullOrEmpty(imported.ExternalControl?.Token))
                (imported.ExternalControl ??= new()).Token = Load().ExternalControl.Token;
            // The imported object is written as it is; the clamping and defaulting that Load
            // applies happen only when it is read back.
            Save(imported);
        }
        catch (Exception exception)
            when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // A bad transfer is dropped; the normal settings stand.
            System.Diagnostics.Trace.WriteLine("Settings import: " + exception.Message);
        }
        finally
        {
            // Consumed either way: a file that failed to parse will fail again, and a staged
            // transfer that survived could apply to a settings version that has since gained
            // required fields. One attempt per staging, never a retry loop.
            try { File.Delete(PendingImportPath); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { System.Diagnostics.Trace.WriteLine("Settings import: " + exception.Message); }
        }
    }

    /// <summary>Read the settings file at the current path, or a fresh AppSettings when absent
    /// (first run) or damaged - one unreadable settings file must never refuse to start the app.</summary>
    public AppSettings Load()
    {
        try
        {
            // A missing file is the first-run case and returns defaults without raising an
            // exception.
            if (!File.Exists(_filePath)) return new AppSettings();

            using var stream = File.OpenRead(_filePath);
            var settings = JsonSerializer.Deserialize(stream, SettingsJsonContext.Default.AppSettings) ?? new AppSettings();
            // A value older files lack (or any hand edit like "recovery": null) deserializes
            // to null but is declared non-nullable: restore the default rather than carry a
            // lie nothing downstream would notice until it throws.
            settings.Recovery ??= new();
            settings.Remote ??= new();
            settings.MagicWand ??= new();
            settings.Recovery.Normalize();
            settings.HiddenTrackControls ??= [];
            // Example: a stored 0 becomes 10 and 5000 becomes 1000; a default-constructed
            // AppSettings, returned on the early and failure paths, keeps its 200.
            settings.UndoSteps = Math.Clamp(settings.UndoSteps, 10, 1000);
            // Clamping holds new-track volume between -60 dB and +6 dB.
            settings.NewTrackVolumeDb = Math.Clamp(settings.NewTrackVolumeDb, -60, 6);
            // Bound a foreign, empty or hand-edited macro table at the persisted boundary.
            settings.ActionMacros = ActionMacroDefinition.Normalize(settings.ActionMacros);
            return settings;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // A damaged file yields defaults, and the next Save writes those defaults over it.
            return new AppSettings();
        }
    }

    /// <summary>Persist settings to the current path.</summary>
    public void Save(AppSettings settings) => Write(_filePath, settings);

    /// <summary>The write is atomic per call - stage to a temp file, flush to disk, then THE rename - so an observer
    /// (or this process reading settings back) never sees a half-written document.</summary>
    private static void Write(string path, AppSettings settings)
    {
        // Stage beside the target, so the final rename stays within one directory.
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        // Fresh installs, where the profile directory may not exist yet.
        Directory.CreateDirectory(parent!);

        // The Guid name keeps concurrent writers from sharing a temp file, and the leading dot
        // keeps it out of the usual directory listings.
        var temp = Path.Combine(parent!, $".settings.{Guid.NewGuid():N}.tmp");
        try
        {
            // Permissions ride the CREATE call: Unix creates files with the process umask, which
            // on a typical 022 box would leave a JSON file an external API token lives in world-readable.
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
            };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(JsonSerializer.SerializeToUtf8Bytes(settings, SettingsJsonContext.Default.AppSettings));
                // The flush to disk comes before the rename, so a crash cannot leave the renamed
                // file pointing at unwritten data.
                stream.Flush(flushToDisk: true);
            }
            // The rename replaces the target in one step, so readers see either the old document
            // or the new one.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // A temp file is left only when the write or the rename failed; once the rename
            // succeeds it no longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
