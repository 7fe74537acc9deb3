using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Views;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class DetailPanelTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("alsafen-detail-").FullName;
    readonly DawSession _session = new(new AudioEngine(), ownsEngine: true);
    readonly MainViewModel _vm;
    readonly DetailView _detail = new();
    readonly Window _window;

    public DetailPanelTests()
    {
        _vm = new MainViewModel(_session, new AppSettings(), new SettingsStore(Path.Combine(_dir, "settings.json")));
        _window = new Window { Width = 1400, Height = 900, DataContext = _vm, Content = _detail };
        _window.Show();
        Dispatcher.UIThread.RunJobs();
    }

    public void Dispose()
    {
        _window.Close();
        _vm.Dispose();
        _session.Dispose();
        Directory.Delete(_dir, true);
    }

    static void Click(Control control, string name) =>
        control.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The Scripts button opens the Scripts page, whose Run runs the editor's script as one
    /// step and reports a script's error in its status.</summary>
    [AvaloniaFact]
    public void TheScriptsPageRunsAScriptAndReportsItsError()
    {
        Click(_detail, "ScriptsButton");
        Dispatcher.UIThread.RunJobs();
        Assert.True(_detail.ScriptsPage.IsEffectivelyVisible);
        Assert.Same(_vm.Scripts, _detail.ScriptsPage.DataContext);

        int tracks = _session.Project.Tracks.Count;
        _vm.Scripts.Source = "daw.setTempo(133); daw.track.create({ type: 'midi' });";
        Click(_detail.ScriptsPage, "RunScriptButton");
        Assert.Equal((133.0, tracks + 1), (_session.Project.Tempo, _session.Project.Tracks.Count));

        _vm.Scripts.Source = "undefinedThing();";
        Click(_detail.ScriptsPage, "RunScriptButton");
        Assert.StartsWith("Error:", _vm.Scripts.Status);
        Assert.Contains("undefinedThing", _vm.Scripts.Status);
    }

    /// <summary>Notes drawn in the MIDI editor get their own ids; dragging one in the piano roll moves
    /// it a beat later and leaves the other; the expression lane adds a point to the selected note.</summary>
    [AvaloniaFact]
    public void NotesAreDrawnDraggedAndGivenExpressionInTheClipEditors()
    {
        var track = (ulong)_vm.Execute("track.create", new JsonObject { ["type"] = "midi" })!["trackId"]!;
        var clip = (ulong)_vm.Execute("clip.create", new JsonObject { ["trackId"] = track, ["start"] = 0, ["length"] = 4 })!["clipId"]!;
        _session.SelectClip(track, clip);
        Dispatcher.UIThread.RunJobs();
        var editor = _vm.Editor;
        var view = editor.View;
        view.TopPitch = 70;
        var first = editor.AddNote(60, 0, 1);
        var second = editor.AddNote(64, 1, 1);
        Assert.NotNull(first);
        Assert.NotEqual(first, second);
        Dispatcher.UIThread.RunJobs();

        Point At(Control control, double beat, double y) => control.TranslatePoint(new Point(view.X(beat), y), _window)!.Value;
        var press = At(_detail.Roll, 1.5, view.Y(64) + view.KeyHeight / 2);
        _window.MouseDown(press, MouseButton.Left);
        _window.MouseMove(press + new Point(view.PixelsPerBeat / 2, 0), RawInputModifiers.LeftMouseButton);
        _window.MouseMove(press + new Point(view.PixelsPerBeat, 0), RawInputModifiers.LeftMouseButton);
        _window.MouseUp(press + new Point(view.PixelsPerBeat, 0), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        var notes = editor.Clip!.Notes;
        Assert.Equal((0.0, 2.0), (notes.Single(n => n.Id == first).Start, notes.Single(n => n.Id == second).Start));

        editor.Select([first!.Value]);
        view.ShowExpression = true;
        Dispatcher.UIThread.RunJobs();
        var point = At(_detail.ExpressionLane, 0.5, 4);
        _window.MouseDown(point, MouseButton.Left);
        _window.MouseUp(point, MouseButton.Left);
        var pitch = Assert.Single(editor.ExpressionNote!.Expression!.Pitch);
        Assert.Equal(0.5, pitch.Time, 3);
        Assert.True(pitch.Value > 40);
    }

    /// <summary>A built-in device's own panel takes the pointer where the empty parameter list used
    /// to lie over it.</summary>
    [AvaloniaFact]
    public void ADevicesOwnPanelTakesThePointer()
    {
        var track = (ulong)_vm.Execute("track.create", new JsonObject { ["type"] = "audio" })!["trackId"]!;
        _vm.Execute("device.add", new JsonObject { ["trackId"] = track, ["type"] = "loudnessmeter" });
        _vm.ShowDevices = true;
        Dispatcher.UIThread.RunJobs();
        // Hit testing reads the rendered frame, so one is rendered and waited for first.
        _window.CaptureRenderedFrame();
        var box = _detail.GetVisualDescendants().OfType<DeviceBox>().Single();
        Assert.True(((DeviceBoxViewModel)box.DataContext!).ShowParameters);
        var button = box.CustomPanel.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible);
        var center = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), _window)!.Value;
        var hit = Assert.IsAssignableFrom<Visual>(_window.InputHitTest(center));
        Assert.True(hit == button || hit.GetVisualAncestors().Contains(button));
    }

    /// <summary>A MIDI track's MIDI effect stands before its instrument in the device chain.</summary>
    [AvaloniaFact]
    public void AMidiEffectStandsBeforeTheInstrument()
    {
        var track = (ulong)_vm.Execute("track.create", new JsonObject { ["type"] = "midi" })!["trackId"]!;
        _vm.Execute("instrument.set", new JsonObject { ["trackId"] = track, ["type"] = "synth" });
        _vm.Execute("device.add", new JsonObject { ["trackId"] = track, ["type"] = "chord" });
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["chord", "synth"], _vm.Device.Devices.Select(d => d.Type));
    }

    /// <summary>An audio clip opens in the audio editor, and the audio tool row, too long for the
    /// panel, folds its excess into the chevron's menu instead of running off the edge.</summary>
    [AvaloniaFact]
    public void TheAudioEditorShowsTheClipAndFoldsItsToolRow()
    {
        var wav = Core.Studio.SquareWav(Path.Combine(_dir, "tone.wav"));
        var track = (ulong)_vm.Execute("track.create", new JsonObject { ["type"] = "audio" })!["trackId"]!;
        var clip = (ulong)_vm.Execute("audio.import", new JsonObject { ["path"] = wav, ["start"] = 0, ["trackId"] = track })!["clipId"]!;
        _session.SelectClip(track, clip);
        Dispatcher.UIThread.RunJobs();
        _window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        Assert.Same(_vm.AudioEditor, _detail.AudioWave.Editor);
        Assert.Equal(clip, _detail.AudioWave.Editor!.Clip!.Id);
        Assert.True(_detail.AudioToolsCollapsed > 0);
        Assert.True(_detail.AudioMoreButton.IsVisible);
    }
}
