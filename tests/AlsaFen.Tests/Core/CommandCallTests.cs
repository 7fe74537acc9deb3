/*
 * Runs commands with the argument shapes the UI and remote clients send, and checks the changes
 * they make to the project model. The tests cover clip menu toggles and Session placement, and
 * converting a MIDI clip to a pattern and back. They also cover pattern step and row edits,
 * switching track alternatives, save backups, a bad modular patch import, and capture commands
 * that need a frozen snapshot.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core;

/// <summary>The calls the menus, buttons and remote clients make, with the arguments they send.</summary>
public sealed class CommandCallTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    /// <summary>
    /// An imported track holds a single audio clip, so the first clip is the one the tests act on.
    /// </summary>
    private AudioClipModel Audio(ulong track) => (AudioClipModel)_s.Session.Project.FindTrack(track)!.Clips[0];

    [Fact]
    public void ClipMenuItemsReachTheirCommands()
    {
        var track = _s.Import(_s.Wav("tone.wav"));
        var clip = Audio(track).Id;
        JsonObject Args(string name, JsonNode value) => new() { ["trackId"] = track, ["clipId"] = clip, [name] = value };

        _s.Run("clip.setStretch", Args("enabled", true));
        Assert.True(Audio(track).Stretch);
        _s.Run("clip.setFormant", Args("enabled", true));
        Assert.True(Audio(track).Formant);
        _s.Run("clip.setReverse", Args("reverse", true));
        Assert.True(Audio(track).Reverse);
        var repitch = Args("repitch", true);
        // clip.setPitch is sent the clip's current pitch, so only the repitch flag changes.
        repitch["pitch"] = Audio(track).PitchSemitones;
        _s.Run("clip.setPitch", repitch);
        Assert.True(Audio(track).Repitch);

        var scene = _s.Session.Project.Scenes[0].Id;
        _s.Run("session.fromArrangement", Args("sceneId", scene));
        // The scene id also keys the track's Session clips, which is how the placed clip is found.
        Assert.True(_s.Session.Project.FindTrack(track)!.SessionClips.ContainsKey(scene));

        // Convert to Pattern and back, as the MIDI clip's menu item sends it.
        var midi = _s.NewTrack();
        var midiClip = (ulong)_s.Run("clip.create", new() { ["trackId"] = midi, ["start"] = 0, ["length"] = 4, ["name"] = "Riff" })!["clipId"]!;
        // Drawing a note reads its id as an int.
        var note = _s.Run("note.add", new() { ["trackId"] = midi, ["clipId"] = midiClip, ["pitch"] = 60, ["start"] = 0, ["duration"] = 1 })!["noteId"]!.GetValue<int>();
        Assert.True(note > 0);
        MidiClipModel Midi() => (MidiClipModel)_s.Session.Project.FindTrack(midi)!.FindClip(midiClip)!;
        _s.Run("pattern.convert", new() { ["trackId"] = midi, ["clipId"] = midiClip, ["pattern"] = true });
        Assert.NotNull(Midi().Pattern);
        _s.Run("pattern.convert", new() { ["trackId"] = midi, ["clipId"] = midiClip, ["pattern"] = false });
        Assert.Null(Midi().Pattern);
    }

    [Fact]
    public void APatternStepFollowsItsRowAndTheGrid()
    {
        var track = _s.NewTrack();
        var clip = (ulong)_s.Run("pattern.create", new() { ["trackId"] = track })!["clipId"]!;
        JsonObject Args() => new() { ["trackId"] = track, ["clipId"] = clip };
        // Turns on step 2 of the row for pitch 36.
        var step = Args(); step["pitch"] = 36; step["step"] = 2; step["enabled"] = true;
        _s.Run("pattern.setStep", step);

        var grid = Args(); grid["stepBeats"] = 0.5;
        _s.Run("pattern.configure", grid);
        var row = Args(); row["pitch"] = 36; row["newPitch"] = 35; row["name"] = "Kick";
        _s.Run("pattern.setRow", row);
        var note = Assert.Single(((MidiClipModel)_s.Session.Project.FindTrack(track)!.FindClip(clip)!).Notes);
        // With steps of 0.5 beats, step 2 starts at 2 × 0.5 = 1.0. Moving row 36 to 35 carries the
        // note's pitch with it, leaving a single note.
        Assert.Equal((35, 1.0), (note.Pitch, note.Start));
    }

    [Fact]
    public void SwitchingBackToTheFirstAlternativeMakesItActive()
    {
        var track = _s.Import(_s.Wav("tone.wav"));
        // With duplicate false, the new alternative starts empty and becomes active, so the track
        // shows no clips.
        var b = (ulong)_s.Run("track.newAlternative", new() { ["trackId"] = track, ["duplicate"] = false })!["id"]!;
        // The first alternative is the one holding the imported clip.
        var a = _s.Session.Project.FindTrack(track)!.Alternatives[0].Id;
        Assert.Empty(_s.Session.Project.FindTrack(track)!.Clips);

        _s.Run("track.selectAlternative", new() { ["trackId"] = track, ["alternativeId"] = a });
        Assert.Equal(a, _s.Session.Project.FindTrack(track)!.ActiveAlternative);
        Assert.Single(_s.Session.Project.FindTrack(track)!.Clips);
        _s.Run("track.selectAlternative", new() { ["trackId"] = track, ["alternativeId"] = b });
        Assert.Equal(b, _s.Session.Project.FindTrack(track)!.ActiveAlternative);
        Assert.Empty(_s.Session.Project.FindTrack(track)!.Clips);
    }

    [Fact]
    public void SavingAgainKeepsABackupOfTheVersionBefore()
    {
        var path = Path.Combine(_s.Dir, "Song");
        _s.Run("project.save", new() { ["path"] = path });
        // The first save into a new path has no earlier version to back up. The second save keeps
        // a backup of the first.
        Assert.Empty(_s.Run("project.backups")!["backups"]!.AsArray());
        _s.NewTrack();
        _s.Run("project.save");
        Assert.NotEmpty(_s.Run("project.backups")!["backups"]!.AsArray());
    }

    [Fact]
    public void AFileThatIsNotANordModularPatchIsACommandError()
    {
        var track = _s.NewTrack();
        _s.Run("instrument.set", new() { ["trackId"] = track, ["type"] = "modular" });
        var bad = Path.Combine(_s.Dir, "not.pch");
        File.WriteAllText(bad, "hello");
        // A plain text file with a .pch name is rejected, and the message names the format.
        var error = Assert.Throws<CommandException>(() => _s.Run("modular.importNordModular", new() { ["trackId"] = track, ["deviceId"] = 0, ["path"] = bad }));
        Assert.Contains("Nord Modular", error.Message);
    }

    [Fact]
    public async Task MegasamplerSaveAndInsertWithTheBarsArgumentsAskForAFrozenSnapshot()
    {
        // The engine stand-in captures no Master audio, so the bar's whole-snapshot range is 0..0.
        var save = await Assert.ThrowsAsync<CommandException>(() => _s.Commands.ExecuteAsync("capture.save", new() { ["from"] = 0, ["to"] = 0, ["folder"] = _s.Dir }));
        // Both capture commands given a 0..0 range fail with a message that points to Freeze.
        var insert = await Assert.ThrowsAsync<CommandException>(() => _s.Commands.ExecuteAsync("capture.insert", new() { ["from"] = 0, ["to"] = 0, ["start"] = 0 }));
        Assert.All(new[] { save, insert }, e => Assert.Contains("Freeze", e.Message));
    }
}
