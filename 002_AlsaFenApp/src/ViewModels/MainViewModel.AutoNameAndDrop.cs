using Avalonia.Input;
using Avalonia.Threading;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Diagnostics;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core;
using AlsaFen.Core.Collaboration;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Licensing;
using AlsaFen.Core.Modular;
using AlsaFen.Core.Scripting;

namespace AlsaFen.App.ViewModels;

/// <summary>A script as the scripts list shows it: its name and whether it is running or has failed.</summary>
public sealed record ScriptListItem(string Name, bool Running, bool Failed)
{
    public override string ToString() => Name;
}

/// <summary>
/// The window's view model: it holds the session and runs the user's actions as commands through Execute.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>Names a track after its content, and says so when the content gives no role yet.</summary>
    private async Task AutoNameTrackAsync(ulong trackId)
    {
        // A failed preparation is not fatal: the command below still runs and reports whether it
        // changed anything.
        try
        {
            await Session.PrepareAutoNameAsync([trackId], false);
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
        {
        }

        // The track may have been removed while the preparation was awaited; naming a missing
        // track is skipped.
        if (Session.Project.FindTrack(trackId) is null)
            return;

        var result = Execute("track.autoName", new JsonObject { ["trackId"] = trackId, ["force"] = true });
        if (result is null || !(result["changed"]?.GetValue<bool>() ?? false))
            InfoText = "Auto-Name: the content of this track gives no role yet (add a sample or notes), or its name already fits.";
    }

    /// <summary>
    /// Puts dropped files into session slots, one per scene from the given scene on. A file goes onto the given track
    /// when its type fits, otherwise onto a new track named after the file.
    /// </summary>
    private async Task DropSessionFilesAsync(IReadOnlyList<string> paths, TrackViewModel? track, ulong? sceneId)
    {
        // Only audio files are preloaded; MIDI files never appear in failed, so they always go on
        // to import.
        IReadOnlyList<string> failed = await Session.Samples.PreloadAsync(paths.Where(p => !DawSession.IsMidiLibraryFile(p)).ToArray());
        await PrepareAutoNameAsync(paths.Where(p => !failed.Contains(p) && !DawSession.IsMidiLibraryFile(p)));

        int sceneIndex = sceneId is { } firstScene ? Math.Max(0, Session.Project.IndexOfScene(firstScene)) : 0;
        TrackModel? target = track is null ? null : Session.Project.FindTrack(track.Id);
        var touched = new List<ulong>();

        using (BeginGesture("Drop Session Files"))
        {
            foreach (string path in paths.Where(p => !failed.Contains(p)))
            {
                bool midi = DawSession.IsMidiLibraryFile(path);
                TrackType type = midi ? TrackType.Midi : TrackType.Audio;
                // A file reuses the current track only while its type matches; a MIDI file after
                // audio ones starts a new track, and later files of that same type keep filling
                // it.
                if (target is null || target.Type != type)
                {
                    // New tracks are inserted at ReturnsStart, so they go ahead of the return
                    // tracks.
                    var created = Execute("track.create", new JsonObject { ["type"] = midi ? "midi" : "audio", ["index"] = Session.Project.ReturnsStart });
                    // If track creation fails the file is skipped, and it takes no scene, so the
                    // next file still gets the same slot.
                    if (created is null)
                        continue;
                    ulong newTrackId = created["trackId"]!.GetValue<ulong>();
                    Execute("track.rename", new JsonObject { ["trackId"] = newTrackId, ["name"] = Path.GetFileNameWithoutExtension(path) });
                    target = Session.Project.FindTrack(newTrackId);
                }

                // Scenes are only added when the run passes the last one, so each file lands in
                // the next scene down; a drop onto the last scene with three files adds two
                // scenes.
                if (sceneIndex >= Session.Scenes.Count)
                    Execute("session.addScene", null);
                ulong slotSceneId = Session.Scenes[sceneIndex++].Id;

                var args = SlotArgs(target!.Id, slotSceneId);
                args["path"] = path;
                if (Execute(midi ? "clip.importMidi" : "session.importAudio", args) != null)
                    SelectSessionSlot(target.Id, slotSceneId, false);

                // Each track is auto-named once after all its slots are filled, so the name
                // reflects all dropped content.
                if (!touched.Contains(target.Id))
                    touched.Add(target.Id);
            }

            foreach (ulong touchedTrackId in touched)
                AutoNameIfUnnamed(touchedTrackId);
        }

        if (failed.Count > 0)
            InfoText = "Not supported: " + string.Join(", ", failed.Select(Path.GetFileName));
    }
}
