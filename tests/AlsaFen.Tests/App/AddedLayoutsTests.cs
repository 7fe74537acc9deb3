/*
 * Headless Avalonia tests that change the app through AppStudio operation calls and then read the
 * built controls: DetailView's number boxes, the background colours of device panel buttons, the
 * exciter's tab text, and tabs opened from the start screen. Each test pumps the UI dispatcher
 * after a change so bindings and layout catch up before controls are read. Dialog-driven opens are
 * started without awaiting, answered through the owned MessageDialog, and only then awaited. Tests
 * close their window or shut down the workspace tabs at the end.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Views;
using AlsaFen.Core.Persistence;
using Xunit;

namespace AlsaFen.Tests.App;

/// <summary>The added layouts and calls show and run what their code provides: the audio clip
/// toolbar, device panel toggles, the start screen's Open and Open Backup with tabs.</summary>
public sealed class AddedLayoutsTests
{
    static Window Host(AppStudio app, Control content)
    {
        // The DataContext is the app's view model, so the hosted view binds to the same session
        // the test changes; RunJobs after Show runs the queued layout and binding work.
        var window = new Window { Width = 3000, Height = 900, DataContext = app.Vm, Content = content };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Reads the first ContentPresenter in the button's visual tree, so the button must already be
    /// templated; the cast throws when that background is not a solid colour brush.
    /// </summary>
    static Color Lit(Button button) =>
        ((ISolidColorBrush)button.GetVisualDescendants().OfType<ContentPresenter>().First().Background!).Color;

    static void Answer(Window owner, string label)
    {
        // Single throws unless exactly one MessageDialog is owned by the window and exactly one of
        // its buttons has that label; RunJobs then lets the awaiting open continue.
        var dialog = owner.OwnedWindows.OfType<MessageDialog>().Single();
        dialog.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, label)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The audio clip's number boxes show its gain, fades, pitch and tempo, and a drag of
    /// the gain box starts from the clip's gain.</summary>
    [AvaloniaFact]
    public void TheAudioClipBoxesShowTheClipAndADragStartsFromItsGain()
    {
        using var app = new AppStudio();
        var detail = new DetailView();
        var window = Host(app, detail);
        var track = app.NewTrack("audio");
        var clip = (ulong)app.Run("audio.import", new() { ["path"] = Core.Studio.SquareWav(Path.Combine(app.Dir, "a.wav")), ["start"] = 0, ["trackId"] = track })!["clipId"]!;
        app.Run("clip.setGain", new() { ["trackId"] = track, ["clipId"] = clip, ["db"] = -9 });
        app.Run("clip.setFades", new() { ["trackId"] = track, ["clipId"] = clip, ["fadeIn"] = 0.5, ["fadeOut"] = 1 });
        app.Run("clip.setPitch", new() { ["trackId"] = track, ["clipId"] = clip, ["pitch"] = -3 });
        // Selecting the clip is what makes DetailView show it; RunJobs and UpdateLayout let the
        // boxes take its values before they are read.
        app.Session.SelectClip(track, clip);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();

        Assert.Equal((-9.0, 0.5, 1.0, -3.0), (detail.GainBox.Value, detail.FadeInBox.Value, detail.FadeOutBox.Value, detail.PitchBox.Value));
        var editor = app.Vm.AudioEditor;
        // These three boxes are compared with the view model's audio editor rather than with fixed
        // numbers.
        Assert.Equal((editor.BeatsEnvelope, editor.HitpointSensitivity, editor.OriginalTempo),
            (detail.BeatsEnvelopeBox.Value, detail.HitpointSensitivityBox.Value, detail.OriginalTempoBox.Value));
        // MouseDown and MouseMove take window coordinates, so a point inside the gain box is
        // translated to the window first.
        var press = detail.GainBox.TranslatePoint(new Point(10, 10), window)!.Value;
        window.MouseDown(press, MouseButton.Left);
        // Both moves go upward, 8 then 20 pixels from the press point.
        window.MouseMove(press - new Point(0, 8), RawInputModifiers.LeftMouseButton);
        window.MouseMove(press - new Point(0, 20), RawInputModifiers.LeftMouseButton);
        window.MouseUp(press - new Point(0, 20), MouseButton.Left);
        // Expects -4 to 6 decimal places: a 5 dB rise from the clip's -9 for the 20-pixel drag, so
        // a drag that did not start at the clip's gain would miss it.
        Assert.Equal(-4, ((AlsaFen.Core.Model.AudioClipModel)app.Session.Project.FindTrack(track)!.FindClip(clip)!).GainDb, 6);
        window.Close();
    }

    /// <summary>A device panel's toggle and its segment buttons light for the value they hold.</summary>
    [AvaloniaFact]
    public void ADevicePanelsToggleAndSegmentLightWhileOn()
    {
        using var app = new AppStudio();
        var detail = new DetailView();
        var window = Host(app, detail);
        var track = app.NewTrack("audio");
        var device = (ulong)app.Run("device.add", new() { ["trackId"] = track, ["type"] = "roomcorrection" })!["deviceId"]!;
        app.Vm.ShowDevices = true;
        Dispatcher.UIThread.RunJobs();
        app.Run("device.setParam", new() { ["trackId"] = track, ["deviceId"] = device, ["param"] = "apply_on_export", ["value"] = 1 });
        app.Run("device.setParam", new() { ["trackId"] = track, ["deviceId"] = device, ["param"] = "speakers", ["value"] = 0 });
        Dispatcher.UIThread.RunJobs();
        // Advances the headless render timer so that work waiting on it is done before the colours
        // are read.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();

        // The lit colour comes from the theme's Nd.Brush.ControlOn resource for the current
        // variant, so the test follows the theme rather than a fixed colour.
        var on = ((ISolidColorBrush)Application.Current!.FindResource(Application.Current.ActualThemeVariant, "Nd.Brush.ControlOn")!).Color;
        var buttons = detail.GetVisualDescendants().OfType<DeviceBox>().Single().CustomPanel.GetVisualDescendants().OfType<Button>().ToList();
        var export = buttons.Single(b => b.Name == "ToggleButton" && b.DataContext is ParamViewModel { Info.Id: "apply_on_export" });
        // Segment buttons are found through their parent UniformGrid's DataContext; the expected
        // list also requires exactly three of them, in visual-tree order, with only the first lit
        // for value 0.
        var speakers = buttons.Where(b => b.Parent is Avalonia.Controls.Primitives.UniformGrid { DataContext: ParamViewModel { Info.Id: "speakers" } }).ToList();
        Assert.Equal(on, Lit(export));
        Assert.Equal([true, false, false], speakers.Select(b => Lit(b) == on));
        window.Close();
    }

    /// <summary>The linear multiband panel builds with its mode at multi-band, and the exciter's
    /// band tabs show the clicked band.</summary>
    [AvaloniaFact]
    public void TheLinearMultibandPanelOpensInMultiBandModeAndExciterTabsShowTheirBand()
    {
        using var app = new AppStudio();
        var detail = new DetailView();
        var window = Host(app, detail);
        var track = app.NewTrack("audio");
        var multiband = (ulong)app.Run("device.add", new() { ["trackId"] = track, ["type"] = "linmultiband" })!["deviceId"]!;
        app.Run("device.setParam", new() { ["trackId"] = track, ["deviceId"] = multiband, ["param"] = "mode", ["value"] = 1 });
        app.Run("device.add", new() { ["trackId"] = track, ["type"] = "exciter" });
        app.Vm.ShowDevices = true;
        Dispatcher.UIThread.RunJobs();

        // The exciter was added after the multiband, so it is the last DeviceBox.
        var exciter = detail.GetVisualDescendants().OfType<DeviceBox>().Last().CustomPanel;
        // The band tab is the first button labelled 2 with the blue class; RaiseEvent clicks it
        // without pointer input.
        exciter.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "2") && b.Classes.Contains("blue"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.UpdateLayout();
        Assert.Contains(exciter.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Band 2");
        window.Close();
    }

    /// <summary>The start screen's Open imports an Ableton Live set and a DAWproject as a drop does,
    /// each into its own tab, and closes the untouched tab it leaves behind.</summary>
    [AvaloniaFact]
    public async Task OpenFromTheStartScreenImportsALiveSetAndADawProject()
    {
        using var app = new AppStudio();
        var set = Path.Combine(app.Dir, "Demo.als");
        // The set is gzip-compressed XML holding one audio track named Vox.
        using (var gz = new GZipStream(File.Create(set), CompressionLevel.Fastest))
            gz.Write("""<Ableton Creator="Ableton Live 11.3"><LiveSet><Tracks><AudioTrack Id="6"><Name><EffectiveName Value="Vox"/></Name></AudioTrack></Tracks></LiveSet></Ableton>"""u8);
        using var other = new Core.Studio();
        // A second studio builds the project to import: a midi track renamed Keys, exported, with
        // the written path taken from the result.
        other.Run("track.rename", new() { ["trackId"] = other.NewTrack("midi"), ["name"] = "Keys" });
        var daw = (string)other.Run("project.exportDawProject", new() { ["path"] = Path.Combine(app.Dir, "Song") })!["path"]!;
        var main = app.Window();
        var tabs = main.Workspace!;

        var opening = main.OpenFromStartAsync(set);
        Answer(main, "OK");
        await opening;
        Assert.Equal(["Vox"], tabs.Active!.ViewModel.Session.Project.Tracks.Select(t => t.Name));
        // Single shows that the untouched starting tab was closed after the import; the later open
        // adds a tab, which gives 2, because the Vox tab is not untouched.
        Assert.Single(tabs.Projects);

        opening = main.OpenFromStartAsync(daw);
        Answer(main, "OK");
        await opening;
        Assert.Contains(tabs.Active!.ViewModel.Session.Project.Tracks, t => t.Name == "Keys");
        Assert.Equal(2, tabs.Projects.Count);
        tabs.Shutdown();
    }

    /// <summary>A damaged project's backup opens in a new tab, and Ctrl+S then saves that tab over the
    /// damaged file.</summary>
    [AvaloniaFact]
    public async Task CtrlSAfterOpenBackupSavesTheBackupsTab()
    {
        using var app = new AppStudio();
        using var old = new Core.Studio();
        // Saved twice, the second time after the tempo change; then the manifest is overwritten
        // with invalid JSON so that opening it offers Open Backup.
        var path = (string)old.Run("project.save", new() { ["path"] = Path.Combine(app.Dir, "Damaged") })!["path"]!;
        old.Run("song.setTempo", new() { ["bpm"] = 97 });
        old.Run("project.save");
        File.WriteAllText(ProjectFile.ManifestPath(path), "{ not json");
        // The starting tab is edited here, and the backup must still open as a separate view
        // model, which NotSame checks.
        app.Run("song.setTempo", new() { ["bpm"] = 140 });
        var main = app.Window();
        var tabs = main.Workspace!;

        var opening = main.OpenFromStartAsync(path);
        Answer(main, "Open Backup");
        await opening;
        var backup = tabs.Active!.ViewModel;
        Assert.NotSame(app.Vm, backup);
        // Ctrl+S acts on the active tab, the backup's. Afterwards that session is not dirty, and
        // reopening the damaged path from disk gives the backup's tempo to 3 decimals.
        AppStudio.Press(main, PhysicalKey.S, RawInputModifiers.Control);

        Assert.False(backup.Session.IsDirty);
        using var saved = new Core.Studio();
        saved.Run("project.open", new() { ["path"] = path });
        Assert.Equal(backup.Session.Project.Tempo, saved.Session.Project.Tempo, 3);
        tabs.Shutdown();
    }
}
