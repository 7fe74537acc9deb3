/*
 * Tests project notes and finish-line checks through the app harness. A note labelled blocker
 * counts in openBlockers until it is marked done. The MixSolo check fails while a track is soloed,
 * and its fix clears the solo. A note can carry a fix, which runs and marks the note done in one
 * undo step.
 */
using AlsaFen.Core;
using Avalonia.Headless.XUnit;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class NotesFinishLineTests
{
    [AvaloniaFact]
    public void ABlockerNoteCountsUntilDoneAndTheFinishLineFixUnsolosATrack()
    {
        using var app = new AppStudio();
        var kick = app.NewTrack();
        app.Run("track.rename", new() { ["trackId"] = kick, ["name"] = "Kick" });

        // Start 8 is reported as position "3.1". This is consistent with four beats to the bar: 8
        // / 4 = 2 whole bars, so the note sits on bar 3, beat 1.
        var note = (ulong)app.Run("notes.add", new() { ["text"] = "Kick too loud", ["label"] = "blocker", ["start"] = 8, ["trackId"] = kick })!["id"]!;
        var listed = app.Run("notes.list", new() { ["label"] = "blocker" })!;
        Assert.Equal((1, "Kick too loud", "3.1"), ((int)listed["openBlockers"]!, (string)listed["notes"]![0]!["text"]!, (string)listed["notes"]![0]!["position"]!));
        app.Run("notes.setStatus", new() { ["id"] = note, ["status"] = "done" });
        Assert.Equal(0, (int)app.Run("notes.list")!["openBlockers"]!);

        // exclusive is false, so only this track's solo flag is set.
        app.Run("track.setSolo", new() { ["trackId"] = kick, ["solo"] = true, ["exclusive"] = false });
        var solo = app.Vm.FinishStatus().Find(FinishLine.MixSolo)!;
        Assert.Equal(FinishState.Fail, solo.State);
        // RunFinishFix returns true here after applying the fix. The check is then read again to
        // confirm it has moved to Pass.
        Assert.True(app.Vm.RunFinishFix(FinishLine.MixSolo));
        Assert.False(app.Session.Project.FindTrack(kick)!.Solo);
        Assert.Equal(FinishState.Pass, app.Vm.FinishStatus().Find(FinishLine.MixSolo)!.State);
    }

    [AvaloniaFact]
    public void ANoteOnAMasterDeviceKeepsItsDevice()
    {
        using var app = new AppStudio();
        // Track id 0 addresses the master here, so the device goes on the master chain.
        var device = (ulong)app.Run("device.add", new() { ["trackId"] = 0, ["type"] = "utility" })!["deviceId"]!;

        var note = (ulong)app.Run("notes.add", new() { ["text"] = "Check the master", ["trackId"] = 0, ["deviceId"] = device })!["id"]!;
        // A track is added after the note to check that later edits do not drop the note's link to
        // its device.
        app.NewTrack();

        var kept = app.Session.FindAnnotation(note)!;
        Assert.Equal((device, "Check the master"), (kept.DeviceId, kept.Text));
    }

    [AvaloniaFact]
    public void ANoteFixRunsAndMarksTheNoteDoneAsOneUndoStepAndOnlyAnUndoableOperationCanBeOne()
    {
        using var app = new AppStudio();
        // A fix is an operation id, its arguments and a title shown for it.
        var fix = new System.Text.Json.Nodes.JsonObject { ["operation"] = "song.setTempo", ["args"] = new System.Text.Json.Nodes.JsonObject { ["bpm"] = 99 }, ["title"] = "Tempo 99" };
        var note = (ulong)app.Run("notes.add", new() { ["text"] = "Too fast", ["fix"] = fix })!["id"]!;

        Assert.True(app.Vm.RunNoteFix(note));
        Assert.Equal((99.0, "done"), (Math.Round(app.Session.Project.Tempo, 3), (string)app.Run("notes.list")!["notes"]![0]!["status"]!));
        app.Run("edit.undo");
        // One undo reverts both the tempo and the note's status, so running the fix and marking
        // the note done form a single step.
        Assert.Equal((120.0, "open"), (Math.Round(app.Session.Project.Tempo, 3), (string)app.Run("notes.list")!["notes"]![0]!["status"]!));
        var export = new System.Text.Json.Nodes.JsonObject { ["operation"] = "project.exportAudio", ["args"] = new System.Text.Json.Nodes.JsonObject(), ["title"] = "Export" };
        // Exporting audio is not accepted as a fix, so notes.add rejects the note outright.
        Assert.Throws<AlsaFen.Core.Commands.CommandException>(() => app.Run("notes.add", new() { ["text"] = "Export", ["fix"] = export }));
    }
}
