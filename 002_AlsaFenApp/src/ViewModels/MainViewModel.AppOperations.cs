/*
 * Registers the main view model's app-level operations. There are two kinds: UI operations, which
 * are parameterless actions with a category and title, and named commands whose handlers read
 * typed arguments, check them, throw ArgumentException on bad input and return a JSON result or
 * null. Many UI operations do no work of their own; they build a JSON argument object and pass it
 * to Execute under another command id. Preference commands go through the local helper Setting,
 * and most of their handlers write the value into Settings, push it to the live object that uses
 * it, then call SaveSettings and raise property notifications so bound views refresh.
 */
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Themes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using System.Text.Json.Nodes;

namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Registers every operation in one pass: the annotation and finish groups first, then the ids
    /// below. The id strings are what keycommands.assign and keycommands.reset take as their
    /// operation id.
    /// </summary>
    private void RegisterAppOperations()
    {
        RegisterAnnotationOperations();
        RegisterFinishOperations();
        RegisterUiOperation("roomcorrection.openEditor", "Devices", "Edit Room Correction", null, () => OpenModuleEditor("roomcorrection"));
        RegisterUiOperation("modular.openEditor", "Devices", "Edit Modular Patch", null, () => OpenModuleEditor("modular"));
        // DJ decks: transport, cue, sync and keylock per deck.
        for (int deck = 0; deck < 2; deck++)
        {
            // Copies the loop variable because the lambdas below run later; a C# for-loop variable
            // is shared across iterations, so a closure over deck itself would see 2 after the
            // loop and index past both decks.
            var d = deck;
            // Deck 0 gets the prefix dj.a and deck 1 gets dj.b, giving ids such as dj.a.togglePlay
            // and dj.b.cue.
            var p = deck == 0 ? "dj.a" : "dj.b";
            // The new play state is read when the operation runs, not when it is registered, so it
            // toggles: if deck A is playing, dj.play is sent with deck 0 and playing false.
            RegisterUiOperation($"{p}.togglePlay", "DJ", $"Deck {(deck == 0 ? "A" : "B")} Play / Pause", null, () => Execute("dj.play", new()
            {
                ["deck"] = d,
                ["playing"] = !Session.GetDjState(d).Playing
            }));
            RegisterUiOperation($"{p}.cue", "DJ", $"Deck {(deck == 0 ? "A" : "B")} Cue", null, () => Execute("dj.cue", new()
            {
                ["deck"] = d
            }));
            RegisterUiOperation($"{p}.sync", "DJ", $"Deck {(deck == 0 ? "A" : "B")} Sync", null, () => Execute("dj.sync", new()
            {
                ["deck"] = d
            }));
            // Keylock reads its current value from Session.DjDecks rather than GetDjState, again
            // at run time, and sends the opposite value to dj.setKeylock.
            RegisterUiOperation($"{p}.keylock", "DJ", $"Deck {(deck == 0 ? "A" : "B")} Keylock", null, () => Execute("dj.setKeylock", new()
            {
                ["deck"] = d,
                ["enabled"] = !Session.DjDecks[d].Keylock
            }));
        }
        // Toggles DJ mode by sending the opposite of ShowDj to dj.setEnabled rather than setting
        // ShowDj directly.
        RegisterUiOperation("view.dj", "View", "DJ Mode", null, () => Execute("dj.setEnabled", new()
        {
            ["enabled"] = !ShowDj
        }));
        // These two toggles flip view-model properties directly, with no command in between.
        RegisterUiOperation("dj.toggleWaveLayout", "DJ", "Waveforms: Split / Stacked", null, () => DjStackedWaves = !DjStackedWaves);
        RegisterUiOperation("dj.toggleAutoGain", "DJ", "Auto Gain on Load", null, () => DjAutoGain = !DjAutoGain);
        RegisterUiOperation("plugin.cancelRuntimeCheck", "Plug-ins", "Stop FX Runtime Check", null, () => Execute("plugin.cancelRuntimeCheck", null));
        RegisterUiOperation("track.cancelRender", "Tracks", "Cancel Bounce / Freeze", null, () => Execute("track.cancelRender", null));
        RegisterUiOperation("view.clip.openEditor", "View", "Open Clip Editor", null, OpenClipEditor);
        RegisterUiOperation("view.audio.toggleHitpoints", "Audio", "Show / Hide Hitpoints", null, () => AudioEditor.ToggleHitpoints());
        RegisterUiOperation("view.audio.togglePencil", "Audio", "Audio Waveform Pencil Tool", null, () => AudioEditor.TogglePencilMode());
        // Flips the note editor's wand flag on its view directly.
        RegisterUiOperation("view.notes.toggleWand", "MIDI", "Magic Wand Tool (Note Editor)", null,
            () => Editor.View.WandMode = !Editor.View.WandMode);
        // Flips only the enabled state; null source and null track are the same values
        // view.notes.setGhosts passes when those arguments are absent.
        RegisterUiOperation("view.notes.toggleGhosts", "MIDI", "Ghost Notes (Note Editor)", null,
            () => Editor.SetGhosts(!Editor.ShowGhosts, null, null));
        // All three parameters are optional, so one call can change any subset of enabled, source
        // and track; the command is kept out of scripts.
        Commands.Register(new("view.notes.setGhosts", "Set Ghost Notes",
            "Show notes of other MIDI clips faintly in the note editor: from all MIDI tracks, the selected tracks or one track.",
            [new("enabled", CommandParamType.Boolean, "Show ghost notes.", false),
             new("source", CommandParamType.String, "all, selected or track.", false),
             new("trackId", CommandParamType.Integer, "The track for source = track.", false)],
            "null")
        { Category = "MIDI", AllowInScripts = false }, a =>
        {
            // An absent source becomes null; a present but unknown string throws before anything
            // is changed.
            GhostSource? source = a.Has("source")
                ? a.String("source") switch
                {
                    "all" => GhostSource.AllMidi,
                    "selected" => GhostSource.Selected,
                    "track" => GhostSource.Track,
                    _ => throw new ArgumentException("source must be all, selected or track.")
                }
                : null;
            // A supplied trackId is checked either way; the source Track wants one to go with it.
            ulong? track = a.Has("trackId") ? a.Id("trackId") : null;
            // The property pattern also fails when FindTrack returns null, so an unknown id and a
            // non-MIDI track both throw. A track id is checked even when source is all or
            // selected.
            if (track is { } ghostTrack && Session.Project.FindTrack(ghostTrack) is not { Type: TrackType.Midi })
                throw new ArgumentException("Ghost notes come from a MIDI track.");
            // Choosing source track needs a track id, either in this call or one the editor
            // already holds in GhostTrackId. So a later call with source track alone is accepted
            // after one that set trackId.
            if (source == GhostSource.Track && track is null && Editor.GhostTrackId is null)
                throw new ArgumentException("Choose the track (trackId).");
            // An absent enabled argument is passed as null, matching the null source and track
            // above.
            Editor.SetGhosts(a.Has("enabled") ? a.Boolean("enabled") : null, source, track);
            return null;
        });
        Commands.Register(new("arrangement.setTool", "Arrangement Tool",
            "Choose the clip editing tool for this project tab.",
            [new("tool", CommandParamType.String, "select, draw, scissors, erase or wand.", true)], "null")
        { Category = "Arrangement" }, a =>
        {
            // Maps the name onto ArrangementTool; an unknown name throws inside the switch, so
            // Timeline.Tool is left as it was.
            Timeline.Tool = a.String("tool") switch
            {
                "select" => ArrangementTool.Select,
                "draw" => ArrangementTool.Draw,
                "scissors" => ArrangementTool.Scissors,
                "erase" => ArrangementTool.Erase,
                "wand" => ArrangementTool.Wand,
                _ => throw new ArgumentException("Choose select, draw, scissors, erase or wand.")
            };
            return null;
        });
        // Returns an object with one tags array. Each string is cast to JsonNode? so the implicit
        // string conversion fills the JsonArray.
        Commands.Register(new("browser.sampleTags", "Sample Tags",
            "The tags of a sample file: automatic ones from the names plus your own.",
            [new("path", CommandParamType.String, "Sample file.", true)], "{ tags }")
        { Category = "Browser", AllowInScripts = false }, a => new JsonObject
        {
            ["tags"] = new JsonArray(Browser.TagsOf(a.String("path")).Select(t => (JsonNode?)t).ToArray())
        });
        Commands.Register(new("browser.tagSamples", "Tag Samples",
            "Add tags to sample files and take tags off them (kept in your library).",
            [new("paths", CommandParamType.Json, "Array of sample files.", true),
             new("add", CommandParamType.Json, "Tags to add.", false),
             new("remove", CommandParamType.Json, "Tags to remove.", false)], "null")
        { Category = "Browser", AllowInScripts = false }, a =>
        {
            // The paths list is read first and the empty case throws before Browser.TagSamples
            // runs, so no tags change on an empty call.
            IReadOnlyList<string> paths = StringsOf(a, "paths");
            if (paths.Count == 0) throw new ArgumentException("Give at least one sample file.");
            Browser.TagSamples(paths, StringsOf(a, "add"), StringsOf(a, "remove"));
            return null;
        });
        Commands.Register(new("browser.resetSampleTags", "Reset Sample Tags",
            "Back to the automatic tags of sample files.",
            [new("paths", CommandParamType.Json, "Array of sample files.", true)], "null")
        { Category = "Browser", AllowInScripts = false }, a =>
        {
            // Unlike browser.tagSamples, this handler hands the paths list straight to the browser
            // without a count check.
            Browser.ResetSampleTags(StringsOf(a, "paths"));
            return null;
        });
        Commands.Register(new("browser.setTagFilter", "Filter Samples by Tags",
            "Show only samples with all of these tags in the current sample folder; empty — all.",
            [new("tags", CommandParamType.Json, "Array of tags.", true)], "null")
        { Category = "Browser", AllowInScripts = false }, a =>
        {
            Browser.SetTagFilter(StringsOf(a, "tags"));
            return null;
        });
        // Works from the browser's current preview; with nothing previewed, Preview or its Path is
        // null and only a hint is shown.
        RegisterUiOperation("browser.findFit", "Browser", "Find Samples That Fit", null, () =>
        {
            var preview = Browser.Preview?.Path;
            // Opens the browser so the results are visible, then starts the search with the
            // previewed file and the selected pad target. The call is not awaited, so the
            // operation returns at once.
            if (preview is not null) { ShowBrowser = true; Browser.FindFitAsync(preview, Browser.SelectedPadTarget()); }
            else InfoText = "Select a sample in the browser to find samples that fit like it.";
        });
        RegisterUiOperation("drumrack.findFit", "Devices", "Find Samples That Fit Selected Pad", null,
            FindFitForSelectedPad);
        RegisterUiOperation("kick.deconstructSelected", "Devices", "Deconstruct Kick from Browser Sample", null,
            () => DeconstructBrowserSample(null));
        RegisterUiOperation("audio.separateSelectedStems", "Audio", "Separate Stems of Selected Clip", null,
            SeparateSelectedStems);
        RegisterUiOperation("audio.cancelSelectedStemSeparation", "Audio", "Cancel Stem Separation", null,
            CancelStemSeparation);
        RegisterUiOperation("kick.tuneSelectedToKey", "Devices", "Tune Kick to Key", null, TuneShownKickToKey);
        // Next and previous step the audition by plus or minus one; cancel passes false to
        // CancelFitAudition.
        RegisterUiOperation("drumrack.auditionNext", "Devices", "Next Auditioned Sample", null, () => StepFitAudition(1));
        RegisterUiOperation("drumrack.auditionPrevious", "Devices", "Previous Auditioned Sample", null, () => StepFitAudition(-1));
        RegisterUiOperation("drumrack.auditionCommit", "Devices", "Keep Auditioned Sample", null, KeepFitAudition);
        RegisterUiOperation("drumrack.auditionCancel", "Devices", "Restore Pad Sample", null, () => CancelFitAudition(false));
        // Only changes how the device card is drawn, so it is kept out of scripts.
        Commands.Register(new("view.device.setCollapsed", "Fold Device",
            "Show a device as a vertical strip in this project tab; presentation only.",
            [new("trackId", CommandParamType.Integer, "Track or Master id.", true),
             new("deviceId", CommandParamType.Integer, "Device id;0 for the track instrument.", true),
             new("collapsed", CommandParamType.Boolean, "Fold the card.", true)], "null")
        { Category = "Devices", AllowInScripts = false }, a =>
        {
            Device.SetCollapsed(a.Id("trackId"), a.Id("deviceId"), a.Boolean("collapsed"));
            return null;
        });
        RegisterUiOperation("view.device.expand", "Devices", "Expand / Return Selected Device", null, () =>
        {
            // Falls back to the first device when none is selected; with an empty device list
            // nothing happens.
            var device = Device.Devices.FirstOrDefault(d => d.IsSelected) ?? Device.Devices.FirstOrDefault();
            if (device is not null) ToggleExpandedDevice(device);
        });
        RegisterUiOperation("view.device.toggleCollapse", "Devices", "Fold / Unfold Selected Device", null, () =>
        {
            // Uses the same selected-or-first rule as view.device.expand, then folds or unfolds
            // that card.
            var device = Device.Devices.FirstOrDefault(d => d.IsSelected) ?? Device.Devices.FirstOrDefault();
            if (device is not null) device.ToggleCollapsed();
        });
        RegisterUiOperation("device.buildSmartMacrosSelected", "Devices", "Build Smart Macros", null, () =>
        {
            // Only a selected device counts here, with no fallback to the first one; it builds
            // macros for that device on its track.
            var device = Device.Devices.FirstOrDefault(d => d.IsSelected);
            if (device is not null) { BuildSmartMacros(device.TrackId, device.DeviceId); return; }
            // Without a selected device, the track shown in the device view wins over the
            // session's selected track, and null is passed as the device id. With neither, only a
            // hint text is set.
            if ((Device.TrackId ?? Session.SelectedTrackId) is { } track) BuildSmartMacros(track, null);
            else InfoText = "Select a device or a track to build Smart Macros.";
        });
        Commands.Register(new("view.rack.setZonesVisible", "Instrument Rack Zones",
            "Show the selected branch's note/velocity ranges; presentation only.",
            [new("trackId", CommandParamType.Integer, "Displayed MIDI track.", true),
             new("rackId", CommandParamType.Integer, "Instrument rack.", true),
             new("visible", CommandParamType.Boolean, "Show fields.", true)], "null")
        { Category = "Devices", AllowInScripts = false }, a =>
        {
            // Both ids are read before checking, so a missing or invalid argument fails in the
            // argument reader first.
            var track = a.Id("trackId");
            var rack = a.Id("rackId");
            // The rack must be on the track the device view is showing now, and must be both
            // parallel and an instrument rack. For example, a parallel effect rack on the
            // displayed track is rejected.
            if (Device.TrackId != track || !Session.RacksOf(track).Any(r => r.Id == rack && r.IsParallel && r.IsInstrument))
                throw new ArgumentException("Choose an instrument rack on the displayed track.");
            Device.ViewForRack(rack).SetZonesVisible(a.Boolean("visible"));
            return null;
        });
        RegisterUiOperation("view.rack.toggleZones", "Devices", "Show / Hide Instrument Rack Zones", null, () =>
        {
            // Does nothing when the device view shows no track.
            if (Device.TrackId is not { } track) return;
            var selected = Device.Devices.FirstOrDefault(d => d.IsSelected)?.Rack;
            // Prefers the rack of the selected device when that rack is a parallel instrument
            // rack; otherwise it takes the first such rack on the displayed track. If there is
            // none, nothing is toggled.
            var rack = selected is { IsParallel: true, IsInstrument: true } ? selected :
                Session.RacksOf(track).FirstOrDefault(r => r.IsParallel && r.IsInstrument);
            if (rack is not null) Device.ViewForRack(rack.Id).ToggleZones();
        });
        // The application settings, one command each.
        void Setting(string id, string title, IReadOnlyList<CommandParameter> parameters, Action<CommandArgs> run) =>
            Commands.Register(new(id, title, "Application preference; saved in the active profile.", parameters, "null")
            { Category = "Settings", AllowInScripts = false }, a =>
            {
                // The helper turns a void handler into a command handler that returns null. Every
                // command registered through it gets the Settings category, the shared description
                // and AllowInScripts set to false.
                run(a);
                return null;
            });
        // Builds a required parameter; every Setting command below declares its parameters this
        // way, so each one must be supplied.
        CommandParameter Arg(string name, CommandParamType type, string text) => new(name, type, text, true);
        Setting("preferences.setTrackControl", "Track Control Visibility",
            [Arg("control", CommandParamType.String, "Stable track control id."),
             Arg("visible", CommandParamType.Boolean, "Show this control.")], a =>
        {
            // Ids are checked against the first element of each TrackControlOptions entry, so an
            // unknown id throws before Settings is touched.
            var id = a.String("control");
            if (!TrackControlOptions.Any(o => o.Item1 == id))
                throw new ArgumentException($"Unknown track control: {id}");
            // AppSettings.SetTrackControlVisible keeps the hidden list free of duplicates and
            // starts one when the settings have none yet.
            Settings.SetTrackControlVisible(id, a.Boolean("visible"));
            // Every cached track and the master are told to refresh, so a hidden control
            // disappears from all strips at once, then the option list and the saved profile
            // follow.
            foreach (var track in _trackCache.Values.Append(Master)) track.RaiseTrackControls();
            Raise(nameof(TrackControlOptions));
            SaveSettings();
        });
        Setting("preferences.setTheme", "Set Theme",
            [Arg("theme", CommandParamType.String, "dark, neutral, light, cubase (Cubase Style) or logic (Logic Style).")], a =>
        {
            var theme = a.String("theme");
            // Names come from NdThemes.Names, so the error message lists exactly the themes that
            // are accepted.
            if (!NdThemes.Names.Contains(theme)) throw new ArgumentException("Choose " + string.Join(", ", NdThemes.Names) + ".");
            Settings.Theme = theme;
            // The setting is stored first; the live theme and device styles are only changed when
            // an Avalonia application instance exists.
            if (Avalonia.Application.Current is { } application)
            {
                // Sets the theme variant first, then re-applies device styles from the updated
                // Settings so both follow the new theme.
                application.RequestedThemeVariant = NdThemes.FromSetting(theme);
                DeviceStyles.Apply(application, Settings);
            }
            Raise(nameof(AccentColor));
            SaveSettings();
        });
        Setting("preferences.setLanguage", "Interface Language",
            [Arg("language", CommandParamType.String, "en (English) or ru (Russian); takes effect after a restart.")], a =>
        {
            var language = a.String("language");
            // Only languages listed in Localization.Languages are accepted, and the running
            // interface is not switched here.
            if (!Localization.Languages.Contains(language))
                throw new ArgumentException("Choose " + string.Join(", ", Localization.Languages) + ".");
            Settings.Language = language;
            SaveSettings();
            // Settings is raised as a whole after saving, so anything bound to it rereads its
            // values.
            Raise(nameof(Settings));
        });
        Setting("preferences.setAccentColor", "Accent Color",
            [Arg("color", CommandParamType.String, "#RRGGBB for the current theme, e.g. #35C2A6 (mint), or default for the theme's own default.")], a =>
        {
            var color = a.String("color");
            // The literal default is handled before parsing and becomes null, which
            // NdThemes.SetAccent receives to drop the custom accent.
            var reset = color == "default";
            // Any other string must parse as a colour; the parsed value itself is discarded, and
            // the stored form comes from NdAccent.Normalize.
            if (!reset && !NdAccent.TryParse(color, out _)) throw new ArgumentException("Use a #RRGGBB colour or default.");
            NdThemes.SetAccent(Settings, reset ? null : NdAccent.Normalize(color));
            // Device styles are re-applied because they are built from Settings, which now holds
            // the new accent.
            if (Avalonia.Application.Current is { } application) DeviceStyles.Apply(application, Settings);
            Raise(nameof(AccentColor));
            SaveSettings();
        });
        Setting("preferences.setScale", "Interface Scale", [Arg("percent", CommandParamType.Integer, "50..200.")], a =>
        {
            var percent = a.Integer("percent");
            // Both ends are inclusive: 50 and 200 pass, while 49 and 201 throw.
            if (percent is < 50 or > 200) throw new ArgumentException("Scale must be 50..200%.");
            // The handler only assigns the property; it does not call SaveSettings.
            InterfaceScalePercent = percent;
        });
        Setting("preferences.setWaveformColor", "Waveform Color", [Arg("color", CommandParamType.String, "Hex color code.")], a =>
        {
            WaveformColor = a.String("color");
        });
        Setting("preferences.setBrowserVisible", "Browser Visibility", [Arg("enabled", CommandParamType.Boolean, "Browser visible.")], a =>
        {
            ShowBrowser = a.Boolean("enabled");
        });
        Setting("preferences.setDjWaveLayout", "DJ Waveform Layout",
            [Arg("layout", CommandParamType.String, "split (each deck) or stacked (one under the other).")], a =>
        {
            var layout = a.String("layout");
            if (layout != "split" && layout != "stacked") throw new ArgumentException("Choose split or stacked.");
            // Maps the two layout names onto one flag: stacked sets DjStackedWaves to true and
            // split sets it to false.
            DjStackedWaves = layout == "stacked";
        });
        Setting("preferences.setIsolationLatency", "Isolated Plug-in Latency",
            [Arg("mode", CommandParamType.String, "low (follows the audio buffer) or safe (fixed 43 ms).")], a =>
        {
            var mode = a.String("mode");
            if (mode != "low" && mode != "safe") throw new ArgumentException("Choose low or safe.");
            // Maps the two mode names onto one flag: safe sets IsolationSafeLatency to true and
            // low sets it to false.
            IsolationSafeLatency = mode == "safe";
        });
        Setting("preferences.setIsolateNewEffects", "Isolate New Plug-ins",
            [Arg("enabled", CommandParamType.Boolean, "Add new external plug-ins (effects and instruments) in a separate process unless they are trusted. On by default.")], a =>
        {
            IsolateNewEffects = a.Boolean("enabled");
        });
        Setting("preferences.setPluginTrusted", "Trusted Plug-in",
            [Arg("type", CommandParamType.String, "Plug-in type id (clap:…, vst3:…, au:…)."),
             Arg("enabled", CommandParamType.Boolean, "New instances run inside GAS Music Studio even when new plug-ins are isolated.")], a =>
        {
            // Both the type id and the flag go to SetPluginTrusted without any checks in this
            // handler.
            SetPluginTrusted(a.String("type"), a.Boolean("enabled"));
        });
        Setting("preferences.setDjAutoGain", "DJ Auto Gain",
            [Arg("enabled", CommandParamType.Boolean, "Level each clip loaded on a deck with Trim.")], a =>
        {
            DjAutoGain = a.Boolean("enabled");
        });
        Setting("preferences.setDeviceStyle", "Device Style",
            [Arg("style", CommandParamType.String, "live (disc with a thin value ring) or bold (white knobs with a bold black ring).")], a =>
        {
            var style = a.String("style");
            if (style != "live" && style != "bold") throw new ArgumentException("Choose live or bold.");
            // Maps the two style names onto one flag: bold sets BoldDevices to true and live sets
            // it to false.
            BoldDevices = style == "bold";
        });
        Setting("preferences.setShowDisabledTracks", "Show Disabled Tracks",
            [Arg("enabled", CommandParamType.Boolean, "Keep disabled tracks in the track list, greyed.")], a =>
        {
            ShowDisabledTracks = a.Boolean("enabled");
        });
        Setting("preferences.setMasterVisible", "Master Zone Visibility",
            [Arg("enabled", CommandParamType.Boolean, "Master zone visible.")], a =>
        {
            ShowMasterZone = a.Boolean("enabled");
        });
        Setting("preferences.setTransportAtBottom", "Transport at Bottom",
            [Arg("enabled", CommandParamType.Boolean, "The transport bar at the bottom of the window.")], a =>
        {
            TransportAtBottom = a.Boolean("enabled");
        });
        Setting("preferences.setAutomationFollowsTouched", "Automation Follows Last Touched",
            [Arg("enabled", CommandParamType.Boolean, "In Automation Mode a track shows the parameter touched last.")], a =>
        {
            AutomationFollowsTouched = a.Boolean("enabled");
        });
        Setting("preferences.setParameterUsage", "Collect Parameter Usage",
            [Arg("enabled", CommandParamType.Boolean, "Remember how often and how far each parameter is turned by hand, over all projects, for Smart Macros and the knob tooltips. Off: nothing new is recorded; what was recorded stays.")], a =>
        {
            // The flag is held in three places: the saved settings, the default usage store and
            // the session's usage recorder. All three are set together, so recording starts or
            // stops at once.
            var on = a.Boolean("enabled");
            Settings.ParameterUsageEnabled = on;
            ParameterUsageStore.Default.Enabled = on;
            Session.ParameterUsage.Enabled = on;
            SaveSettings();
            Raise(nameof(ParameterUsageEnabled));
        });
        Setting("preferences.setProjectTabs", "Project Tabs",
            [Arg("mode", CommandParamType.String, "auto (only with two or more projects) or always.")], a =>
        {
            // The mode string is assigned as given, with no check in this handler.
            ProjectTabsMode = a.String("mode");
        });
        Setting("preferences.setSmartTempoOnImport", "Smart Tempo on Import",
            [Arg("mode", CommandParamType.String, "off, auto, project or audio.")], a =>
        {
            var mode = a.String("mode");
            // The four names are compared exactly and case-sensitively, so Auto throws.
            if (mode != "off" && mode != "auto" && mode != "project" && mode != "audio")
                throw new ArgumentException("Choose off, auto, project or audio.");
            Settings.SmartTempoOnImport = mode;
            SaveSettings();
        });
        Setting("preferences.setAutoNameTracks", "Auto-Name New Tracks",
            [Arg("enabled", CommandParamType.Boolean, "Name and colour new tracks by their samples, pads and notes (Kick, Hats, Bass, Pad…).")], a =>
        {
            Settings.AutoNameTracks = a.Boolean("enabled");
            SaveSettings();
        });
        Setting("preferences.setStartScreen", "Start Screen at Launch",
            [Arg("enabled", CommandParamType.Boolean, "Show the start window when the application opens.")], a =>
        {
            Settings.ShowStartScreen = a.Boolean("enabled");
            SaveSettings();
        });
        Setting("preferences.setAutoPreview", "Automatic Sample Preview", [Arg("enabled", CommandParamType.Boolean, "Preview on selection.")], a =>
        {
            Browser.AutoPreview = a.Boolean("enabled");
        });
        Setting("preferences.setPreviewVolume", "Sample Preview Volume", [Arg("volume", CommandParamType.Number, "0..1.")], a =>
        {
            var volume = a.Number("volume");
            // Both ends are inclusive, so 0 and 1 are both accepted.
            if (volume is < 0 or > 1) throw new ArgumentException("Preview volume must be0..1.");
            Browser.PreviewVolume = volume;
        });
        Setting("preferences.setAutosaveInterval", "Autosave Interval", [Arg("seconds", CommandParamType.Integer, "1..60 seconds.")], a =>
        {
            var seconds = a.Integer("seconds");
            // The value lives under Settings.Recovery and is only saved here; nothing else is
            // restarted.
            if (seconds is < 1 or > 60) throw new ArgumentException("Autosave interval must be1..60 seconds.");
            Settings.Recovery.AutosaveSeconds = seconds;
            SaveSettings();
        });
        Setting("preferences.setPluginStateInterval", "Plugin State Interval", [Arg("seconds", CommandParamType.Integer, "1..300 seconds.")], a =>
        {
            var seconds = a.Integer("seconds");
            // Uses the same pattern as the autosave interval but with a range of 1 to 300
            // inclusive.
            if (seconds is < 1 or > 300) throw new ArgumentException("Plugin state interval must be1..300 seconds.");
            Settings.Recovery.PluginStateSeconds = seconds;
            SaveSettings();
        });
        Setting("preferences.setSelectedPluginsOnly", "Selected Plug-ins Filter", [Arg("enabled", CommandParamType.Boolean, "Show selected plug-ins only.")], a =>
        {
            Browser.SetSelectedPluginsOnly(a.Boolean("enabled"));
        });
        Setting("preferences.setCvTiming", "CV Timing",
            [Arg("compensate", CommandParamType.Boolean, "CV outputs follow the audio's delay compensation."),
             Arg("offsetMs", CommandParamType.Number, "−100..100 ms on top (positive: later).")], a =>
        {
            var ms = a.Number("offsetMs");
            // NaN needs its own test because every relational pattern is false for NaN, so the
            // range test alone would let it through.
            if (ms is < -100 or > 100 || double.IsNaN(ms))
                throw new ArgumentException("CV offset must be −100..100 ms.");
            // Both values are stored, with the offset narrowed to float, and the engine gets the
            // original double. For example, 12.5 is stored as 12.5f and passed on as 12.5.
            Settings.Audio.CvCompensate = a.Boolean("compensate");
            Settings.Audio.CvOffsetMs = (float)ms;
            Session.Engine.SetCvTiming(Settings.Audio.CvCompensate, ms);
            SaveSettings();
        });
        Setting("preferences.setSamplerZeroSnap", "Sampler Zero Crossings",
            [Arg("enabled", CommandParamType.Boolean, "Sampler markers and slice boundaries land on zero crossings.")], a =>
        {
            // The chained assignment gives the session and the saved settings the same value.
            // After saving, each sampler device view is told to refresh its zero-snap state.
            Settings.SamplerZeroSnap = Session.SamplerZeroSnap = a.Boolean("enabled");
            SaveSettings();
            foreach (var device in Device.Devices.Where(d => d.IsSampler)) device.RaiseZeroSnap();
        });
        Setting("preferences.setRecordOffset", "Recording Offset",
            [Arg("offsetMs", CommandParamType.Number, "−200..200 ms on top of the driver's latency (positive: recordings move earlier).")], a =>
        {
            var ms = a.Number("offsetMs");
            // Rejects NaN and values outside −200 to 200 inclusive, in the same way as the CV
            // offset.
            if (ms is < -200 or > 200 || double.IsNaN(ms))
                throw new ArgumentException("Recording offset must be −200..200 ms.");
            Settings.Audio.RecordOffsetMs = (float)ms;
            // The engine is updated before saving, so the new offset applies to the next recording
            // without a restart.
            Session.Engine.SetRecordOffset(ms);
            SaveSettings();
        });
        Setting("preferences.applyAudio", "Apply Audio Settings",
            [Arg("deviceId", CommandParamType.String, "Device id; empty for system default."),
             Arg("sampleRate", CommandParamType.Integer, "0 or a supported sample rate."),
             Arg("bufferSize", CommandParamType.Integer, "32,64,128,256,512,1024 or2048."),
             Arg("inputs", CommandParamType.Integer, "0..64 input channels."),
             Arg("outputs", CommandParamType.Integer, "0 for stereo, or2..64 channels."),
             Arg("cvFullScale", CommandParamType.Number, "0.1..100 volts.")], a =>
        {
            var rate = a.Integer("sampleRate");
            var buffer = a.Integer("bufferSize");
            var inputs = a.Integer("inputs");
            var outputs = a.Integer("outputs");
            var scale = a.Number("cvFullScale");
            // The rules are: a rate of 0 to 768000; a buffer from the fixed list; 0 to 64 inputs;
            // 0 or 2 to 64 outputs, with 1 excluded by the or 1 pattern; and a scale of 0.1 to
            // 100. For example, outputs 1 or buffer 100 throws.
            if (rate is < 0 or > 768000 || !new[] { 32, 64, 128, 256, 512, 1024, 2048 }.Contains(buffer)
                || inputs is < 0 or > 64 || outputs is < 0 or > 64 or 1 || scale is < 0.1 or > 100)
                throw new ArgumentException("Invalid audio settings.");
            // Replaces the whole audio settings object, so every field not copied over here takes
            // its default value.
            Settings.Audio = new()
            {
                DeviceId = a.String("deviceId"),
                SampleRate = rate,
                BufferSize = buffer,
                InputChannels = inputs,
                OutputChannels = outputs,
                CvFullScale = (float)scale,
                // The timing trims and the thread count are set by their own commands and
                // survive a device change.
                CvCompensate = Settings.Audio.CvCompensate,
                CvOffsetMs = Settings.Audio.CvOffsetMs,
                RecordOffsetMs = Settings.Audio.RecordOffsetMs,
                Threads = Settings.Audio.Threads
            };
            SaveSettings();
            // Settings are saved before the device is started, so a failed start still keeps the
            // new choice. The failure is reported with InfoText as the exception message.
            if (!StartAudio()) throw new ArgumentException(InfoText);
        });
        Setting("preferences.setAudioThreads", "Audio Threads",
            [Arg("threads", CommandParamType.Integer, "0 — automatic (one per CPU core, up to 9), 1 — single thread, 2..33 — threads.")], a =>
        {
            var threads = a.Integer("threads");
            // Accepts 0 to 33 inclusive.
            if (threads is < 0 or > 33) throw new ArgumentException("Threads must be 0 (automatic) or 1..33.");
            Settings.Audio.Threads = threads;
            SaveSettings();
            // Audio is restarted only when it is already running, so a stopped engine just keeps
            // the saved count for its next start.
            if (Session.Engine.GetAudioStatus().Running && !StartAudio()) throw new ArgumentException(InfoText);
        });
        Setting("preferences.setPluginVisible", "Plug-in Visibility", [Arg("typeId", CommandParamType.String, "Plug-in type id."),
            Arg("enabled", CommandParamType.Boolean, "Show plug-in.")], a =>
        {
            Browser.SetPluginSelected(a.String("typeId"), a.Boolean("enabled"));
        });
        Setting("preferences.addPluginFolder", "Add Plug-in Folder",
            [Arg("folder", CommandParamType.String, "Existing local folder.")], a =>
        {
            // Makes the path absolute and drops a trailing separator, so C:\Plugins\ and
            // C:\Plugins are stored as the same string.
            var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a.String("folder")));
            if (!Directory.Exists(folder)) throw new ArgumentException("Folder not found: " + folder);
            // Paths are compared case-insensitively on Windows only.
            var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            // The list is added to only when no entry matches under the platform comparer. Then
            // the plug-in host gets a fresh array copy of the whole list.
            if (!Settings.PluginFolders.Contains(folder, comparer)) Settings.PluginFolders.Add(folder);
            Plugins.ExtraFolders = Settings.PluginFolders.ToArray();
            SaveSettings();
        });
        Setting("preferences.removePluginFolder", "Remove Plug-in Folder",
            [Arg("folder", CommandParamType.String, "Registered folder.")], a =>
        {
            // Removal matches the given string against the stored entries without the full-path
            // normalisation that addPluginFolder applies.
            Settings.PluginFolders.Remove(a.String("folder"));
            Plugins.ExtraFolders = Settings.PluginFolders.ToArray();
            SaveSettings();
        });
        Setting("preferences.addSampleFolder", "Add Sample Folder", [Arg("folder", CommandParamType.String, "Existing sample folder.")],
            a => Browser.AddSamplePlace(a.String("folder")));
        Setting("preferences.removeSampleFolder", "Remove Sample Folder", [Arg("folder", CommandParamType.String, "Registered sample folder.")],
            a => Browser.RemoveSamplePlace(a.String("folder")));
        Setting("preferences.setMidiInput", "MIDI Input Enabled",
            [Arg("id", CommandParamType.String, "Input port id."), Arg("enabled", CommandParamType.Boolean, "Input enabled.")], a =>
        {
            var id = a.String("id");
            var enabled = a.Boolean("enabled");
            // The live port is switched first; if that command throws, the saved list of disabled
            // inputs is not changed.
            Commands.Execute("midi.setInputEnabled", new JsonObject { ["id"] = id, ["enabled"] = enabled });
            // Only disabled ids are saved. Enabling removes the id, and disabling adds it only
            // when it is not already there, so the list holds no duplicates.
            if (enabled) Settings.DisabledMidiInputs.Remove(id);
            else if (!Settings.DisabledMidiInputs.Contains(id)) Settings.DisabledMidiInputs.Add(id);
            SaveSettings();
        });
        // Lists every known key command; it is not registered through Setting, so it has no
        // Settings category and no script restriction of its own.
        Commands.Register(new("keycommands.list", "Assigned Key Commands", "Stable IDs, current shortcuts and defaults.",
            [], "[{id,title,category,gesture,defaultGesture}]"), _ =>
            new JsonArray(KeyCommands.All.Select(k => (JsonNode)new JsonObject
            {
                // Each entry pairs the current gesture text, read through KeyCommands.GestureText,
                // with the default gesture, so callers can tell which shortcuts were changed.
                ["id"] = k.Id, ["title"] = k.Name, ["category"] = k.Category,
                ["gesture"] = KeyCommands.GestureText(k.Id), ["defaultGesture"] = k.DefaultGesture
            }).ToArray()));
        Setting("keycommands.assign", "Assign Keyboard Shortcut", [Arg("id", CommandParamType.String, "Operation id."),
            Arg("gesture", CommandParamType.String, "Mod+...; empty to clear.")], a =>
        {
            // An empty gesture is turned into null, which clears the shortcut; any other text is
            // passed on as it is.
            KeyCommands.Assign(a.String("id"), a.String("gesture") is { Length: > 0 } gesture ? gesture : null);
            SaveSettings();
        });
        Setting("keycommands.reset", "Reset Keyboard Shortcut", [Arg("id", CommandParamType.String, "Operation id.")], a =>
        {
            // Unknown ids are rejected before Reset is called.
            if (KeyCommands.Find(a.String("id")) is null) throw new ArgumentException("Unknown operation id.");
            KeyCommands.Reset(a.String("id"));
            SaveSettings();
        });
        // Resets every shortcut and saves the profile in one step.
        Setting("keycommands.resetAll", "Reset All Keyboard Shortcuts", [], _ => { KeyCommands.ResetAll(); SaveSettings(); });
        // Registered directly, so it keeps the default category and script setting, and nothing is
        // saved to the profile.
        Commands.Register(new("view.setSessionRecordLength", "Session Record Length", "Fixed length in beats;0 means manual.",
            [Arg("beats", CommandParamType.Number, "0,4,8,16 or32.")], "null"), a =>
        {
            var beats = a.Number("beats");
            // Only the exact values 0, 4, 8, 16 and 32 pass; for example, 4.5 throws.
            if (beats is not 0 and not 4 and not 8 and not 16 and not 32)
                throw new ArgumentException("Choose0,4,8,16 or32 beats.");
            // Zero is stored as null, meaning manual length; any other accepted value is stored as
            // given, so 8 becomes 8.
            SessionRecordLength = beats == 0 ? null : beats;
            return null;
        });
        Commands.Register(new("view.setMode", "Set Workspace Mode", "Arrangement, Session or Hybrid.",
            [Arg("mode", CommandParamType.String, "arrangement, session or hybrid.")], "null"), a =>
        {
            var mode = a.String("mode");
            if (mode is not ("arrangement" or "session" or "hybrid")) throw new ArgumentException("Invalid workspace mode.");
            // The matrix is turned off for every mode. Arrangement is the case where both hybrid
            // and session are false.
            ShowMatrix = false;
            ShowHybrid = mode == "hybrid";
            ShowSession = mode == "session";
            return null;
        });
    }
}
