/*
 * Connects the Magic Wand's AI settings to the static WandAiModels state and exposes them as
 * script operations whose changes are written back to Settings. It also handles the arrangement
 * matrix: switching the view, previewing edits and applying layer toggles through the
 * "arrangement.setLayer(s)" commands, with a user message written to InfoText. Other parts capture
 * MIDI from the session, register UI actions both as key commands and as commands, and raise
 * events asking the view to open the modular or room-correction editor. Most edits go through
 * Execute, and a null result means the command failed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Generators.WandAi;
using AlsaFen.Core.Persistence;
using Avalonia.Threading;

namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>Sets up the Magic Wand's AI: the published mode and the project's personal model
    /// folder (loaded on a background thread).</summary>
    private void InitMagicWand()
    {
        // An unknown mode name saved in settings falls back to Algorithm instead of failing
        // startup.
        try { WandAiModels.Mode = WandAiModels.ParseMode(Settings.MagicWand.Mode); }
        catch (ArgumentException) { WandAiModels.Mode = WandAiMode.Algorithm; }
        WandAiModels.QuantizeToKey = Settings.MagicWand.QuantizeToKey;
        var folder = Settings.MagicWand.ModelFolder;
        // A load starts only when a folder is configured, no folder is loaded yet, and no
        // background load is already pending; keeping the task in _wandModelsLoading means a
        // second call cannot start a second load.
        if (folder.Length > 0 && WandAiModels.Folder.Length == 0 && _wandModelsLoading is null)
            _wandModelsLoading = Task.Run(() => WandAiModels.LoadFolder(folder));
    }

    /// <summary>The Magic Wand's scriptable surface: the personal-model folder, mode and boldness,
    /// so an agent can attach and drive the AI layers.</summary>
    private void RegisterMagicWandOperations()
    {
        Op("wand.setModelFolder", "Magic Wand AI Model Folder", "Folder of personal AI models for Magic Wand (*.gaswand, exported from AI Arranger with tools/wand-ai/export_wand_models.py); empty to unload. Returns the model status.",
            [new CommandParameter("folder", CommandParamType.String, "Existing folder; the models may also sit one level below (groove_lm/model.gaswand).")], a =>
        {
            var folder = a.String("folder").Trim();
            if (folder.Length > 0)
            {
                // A relative path such as "models/" becomes absolute and loses its trailing
                // separator, so the saved setting has one stable form. An empty string skips this
                // check and reaches LoadFolder unchanged, which is how the operation unloads.
                folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
                if (!Directory.Exists(folder)) throw new ArgumentException($"Folder not found: {folder}");
            }
            // Unlike InitMagicWand, this load runs on the caller's thread. Settings are saved only
            // after LoadFolder returns, so a load that throws leaves the stored folder unchanged.
            WandAiModels.LoadFolder(folder);
            Settings.MagicWand.ModelFolder = folder;
            SaveSettings();
            // Bindings on WandBoldness are told to re-read it after the folder changes.
            Raise(nameof(WandBoldness));
            return DawCommands.ModelStatusJson();
        });

        Op("wand.setMode", "Magic Wand Mode", "algorithm, ai (personal AI models for drums, bass and lead lines) or auto (AI for psy drums, bass and lead; the algorithm otherwise).",
            [new CommandParameter("mode", CommandParamType.String, "algorithm, ai or auto.")], a =>
        {
            // Parsing happens before any state is touched, so a name ParseMode rejects leaves the
            // mode and settings as they were. The saved value is ModeName(mode), not the raw
            // input.
            var mode = WandAiModels.ParseMode(a.String("mode"));
            WandAiModels.Mode = mode;
            Settings.MagicWand.Mode = WandAiModels.ModeName(mode);
            SaveSettings();
            return null;
        });

        Op("wand.setQuantizeToKey", "Magic Wand Quantize to Key", "AI notes always in the key and on the clip's grid: out-of-scale bass and lead notes are masked and snapped, bass octave jumps fold back to the clip's register, one-step blips are dropped and velocities follow the clip's range.",
            [new CommandParameter("enabled", CommandParamType.Boolean, "On (default) or off (raw model output).")], a =>
        {
            var on = a.Boolean("enabled");
            Settings.MagicWand.QuantizeToKey = on;
            WandAiModels.QuantizeToKey = on;
            SaveSettings();
            // The cache is cleared so results produced under the previous quantize setting are not
            // reused.
            MagicWandAi.ClearCache();
            return null;
        });

        Op("wand.setBoldness", "Magic Wand Close / Bold", "0 = close to the material (exact repeats, low AI temperature) … 1 = bold (strong variations, high temperature).",
            [new CommandParameter("value", CommandParamType.Number, "0..1.")], a =>
        {
            var value = a.Number("value");
            // NaN and infinities are rejected along with values outside the range; 0 and 1
            // themselves are accepted.
            if (!double.IsFinite(value) || value < 0 || value > 1) throw new ArgumentException("Close / Bold is 0..1.");
            Settings.MagicWand.Boldness = value;
            SaveSettings();
            Raise(nameof(WandBoldness));
            return null;
        });
    }

    /// <summary>When an agent loads the picked model folder in the background, the
    /// wand's AI panel must re-read its status once that load finishes instead of staying on the
    /// blocking notice it greeted the waiting caller with.</summary>
    internal void WhenWandReady(Task pending, Action refresh) =>
        pending.ContinueWith(_ => Dispatcher.UIThread.Post(() => { if (!_disposed) refresh(); }), TaskScheduler.Default);

    /// <summary>
    /// The matrix reads as visible only while it is requested and neither the DJ nor the session
    /// view is showing. Turning it on closes the DJ mode (through its command), the session view
    /// and the hybrid view first; turning it off only clears the flag.
    /// </summary>
    public bool ShowMatrix { get => _showMatrix && !ShowDj && !_showSession; set {
        if (value && ShowDj)
            Execute("dj.setEnabled", new JsonObject { ["enabled"] = false });
        if (value && _showSession) ShowSession = false;
        if (value && _showHybrid) ShowHybrid = false;
        // Set returns true only on a real change, so the dependent properties are raised only
        // then.
        if (Set(ref _showMatrix, value)) { Raise(nameof(ShowArrangement)); Raise(nameof(ShowMasterCapturePanel)); }
    } }

    public ArrangementMatrixData MatrixData()
    {
        // A domain error yields an empty matrix, so the view can still render.
        try { return Session.ArrangementMatrix(); }
        catch (ArgumentException) { return ArrangementMatrixData.Empty; }
    }

    /// <summary>Non-mutating preview of a set of layer edits, for the matrix's reactive
    /// energy ribbon; falls back to an empty preview on any domain error.</summary>
    public IReadOnlyList<SectionEnergy> MatrixPreview(IReadOnlyList<MatrixEdit> edits)
    {
        try { return Session.MatrixPreview(edits); }
        catch (ArgumentException) { return Array.Empty<SectionEnergy>(); }
    }

    /// <summary>
    /// Returns false when the command fails, otherwise whether the cell actually changed; an
    /// unchanged cell still updates InfoText and marks section energy dirty.
    /// </summary>
    public bool SetMatrixLayer(MatrixEdit edit)
    {
        var result = Execute("arrangement.setLayer", new JsonObject
        {
            ["trackId"] = edit.TrackId,
            ["sectionId"] = edit.MarkerId,
            ["on"] = edit.On,
        });
        if (result is null)
            return false;

        // Missing track or marker names fall back to generic wording, so the message never shows a
        // null.
        var track = Session.Project.FindTrack(edit.TrackId)?.Name ?? "Track";
        var section = Session.Project.Markers.FirstOrDefault(m => m.Id == edit.MarkerId)?.Name ?? "the section";
        var changed = result["changed"]!.GetValue<bool>();
        InfoText = changed
            ? $"{track} {(edit.On ? "plays in" : "is out of")} {section}. Undo takes it back."
            : $"{track} already {(edit.On ? "plays" : "is silent")} in {section}.";
        MarkSectionEnergyDirty();
        return changed;
    }

    /// <summary>Applies several matrix cell toggles as one command — the paint tools'
    /// grid drag and section clone/clear/swap use it so an arrangement edit is one undo
    /// step, not one per cell. Returns how many cells changed; empty is 0.</summary>
    public int SetMatrixLayers(IReadOnlyList<MatrixEdit> edits)
    {
        // An empty list sends no command and returns 0 at once.
        if (edits.Count == 0)
            return 0;
        // Each edit becomes one cell object, with MarkerId sent as "sectionId"; all cells go in
        // one command, so they form one undo step.
        var cells = new JsonArray(edits
            .Select(e => (JsonNode)new JsonObject
            {
                ["trackId"] = e.TrackId,
                ["sectionId"] = e.MarkerId,
                ["on"] = e.On,
            })
            .ToArray());
        var result = Execute("arrangement.setLayers", new JsonObject { ["cells"] = cells });
        if (result is null)
            return 0;
        var changed = result["changed"]!.GetValue<int>();
        var skipped = result["skipped"]!.AsArray();
        // For example, 3 changed and 2 skipped gives "3 cell(s) changed; 2 skipped: <first reason>
        // Undo takes them back." Only the first skipped reason is shown.
        InfoText = $"{changed} cell(s) changed"
                   + (skipped.Count > 0 ? $"; {skipped.Count} skipped: {skipped[0]!["reason"]!.GetValue<string>()}" : ".")
                   + (changed > 0 ? " Undo takes them back." : "");
        MarkSectionEnergyDirty();
        return changed;
    }

    /// <summary>
    /// Capture is offered only when the session holds captured MIDI and no recording is running.
    /// </summary>
    public bool CanCaptureMidi => Session.HasCapturedMidi && !IsRecording;

    public void CaptureMidi() => CaptureMidi(false);

    public void CaptureMidiPhrase() => CaptureMidi(true);

    private void CaptureMidi(bool phrase)
    {
        // Phrase capture asks for the latest phrase and for tempo detection; plain capture asks
        // for neither.
        var p = new JsonObject { ["session"] = ShowSession, ["lastPhrase"] = phrase, ["detectTempo"] = phrase };
        // In session view, the scene id is sent only when the selected slot is empty, so the
        // capture goes into that slot's scene.
        if (ShowSession && SelectedSessionSlot is (var track, var selected))
            if (Session.SessionClip(track, selected) is null) p["sceneId"] = selected;
        var r = Execute("capture.midi", p);
        // If the command fails or returns no "clips" array, nothing in the UI changes.
        if (r?["clips"] is not JsonArray clips) return;
        // New MIDI clips become the picked session slots.
        if (ShowSession && r["sceneId"] is { } scene)
        {
            var first = true;
            foreach (var clip in clips)
            {
                // The third argument is false only for the first clip and true for each later one.
                SelectSessionSlot(clip!["trackId"]!.GetValue<ulong>(), scene.GetValue<ulong>(), !first);
                first = false;
            }
        }
        ShowClipView();
        Raise(nameof(CanCaptureMidi));
        // Plain capture reports the note and channel-message counts; phrase capture reports the
        // detected tempo instead.
        if (!phrase)
            InfoText = $"Captured MIDI: {Session.CapturedMidiNoteCount} notes, {Session.CapturedMidiMessageCount} channel messages.";
        if (phrase)
        {
            var bpm = r["detectedTempo"];
            // A detected tempo such as 127.456 is shown as "127.46 BPM", followed by whether the
            // project tempo was changed.
            InfoText = bpm is not null
                ? $"Captured latest MIDI phrase; detected {bpm.GetValue<double>():0.##} BPM"
                    + (r["tempoApplied"]!.GetValue<bool>() ? " (project tempo set)." : " (project tempo kept).")
                : "Captured latest MIDI phrase; no reliable tempo estimate, project tempo kept.";
        }
    }

    /// <summary>Registers a UI action as a key command and, unless it duplicates a script-surface operation, as a command.</summary>
    public KeyCommand RegisterUiOperation(string id, string category, string title, string shortcut, Action action)
    {
        // The key command is always added. A command is registered only if no command with this id
        // exists yet, so an existing script-surface operation keeps its own handler.
        var key = KeyCommands.Add(id, category, title, shortcut, action);
        if (Commands.Find(id) is null)
        {
            // Only ids starting with "zoom." or "grid." and the listed view and create ids may run
            // in scripts; every other UI operation is registered with AllowInScripts false.
            var safeForScripts = id.StartsWith("zoom.", StringComparison.Ordinal)
                || id.StartsWith("grid.", StringComparison.Ordinal)
                || id is "view.arrangement" or "view.session" or "view.devices" or "view.hybrid" or "view.clip" or "view.mixer"
                    or "create.midiClip" or "create.patternClip";
            Commands.Register(new CommandInfo(id, title, $"{category} interface operation in the current project tab.",
                Array.Empty<CommandParameter>(), "null", false)
            { Category = category, DefaultShortcut = shortcut, AllowInScripts = safeForScripts },
                _ => { (KeyCommands.Find(id) ?? throw new ArgumentException($"Interface operation is unavailable: {id}")).Run(); return null; });
        }

        return key;
    }

    /// <summary>
    /// Raised after the target has been resolved, so subscribers receive only ids that existed when
    /// the request was made.
    /// </summary>
    public event Action<ulong, ulong>? ModularEditorRequested;
    public void OpenModularEditor(ulong trackId, ulong deviceId)
    {
        _ = Session.ModularPatchOf(trackId, deviceId);  // resolve now so a dead target throws before navigating
        ModularEditorRequested?.Invoke(trackId, deviceId);
    }

    /// <summary>
    /// Works like ModularEditorRequested: the target is resolved before the event is raised.
    /// </summary>
    public event Action<ulong, ulong>? RoomCorrectionEditorRequested;
    public void OpenRoomCorrectionEditor(ulong trackId, ulong deviceId)
    {
        _ = Session.RoomCorrectionOf(trackId, deviceId);  // resolve now so a dead target throws before navigating
        RoomCorrectionEditorRequested?.Invoke(trackId, deviceId);
    }
}
