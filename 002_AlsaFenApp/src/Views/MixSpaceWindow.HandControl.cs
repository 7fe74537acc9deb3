using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public sealed partial class MixSpaceWindow : Window
{
    // One window per document.
    public static MixSpaceWindow ShowFor(Window owner, MainViewModel vm)
    {
        var existing = owner.OwnedWindows.OfType<MixSpaceWindow>()
            .FirstOrDefault(w => ReferenceEquals(w._vm, vm));
        if (existing is not null)
        {
            existing.Activate();
            return existing;
        }
        var window = new MixSpaceWindow(vm);
        window.Show(owner);
        return window;
    }

    // Highlight these tracks and select the first of them.
    public void ShowTracks(IReadOnlyList<ulong> tracks)
    {
        View.Highlighted = tracks.ToHashSet();
        if (tracks.Count > 0) _vm.Session.SelectTrack(tracks[0]);
        Refresh();
    }

    public bool HandControl => _handsWanted;

    // Switch Hand Control on or off; a check box that differs goes first.
    public void SetHandControl(bool on)
    {
        // Setting the check box hands control to its change handler, which is expected to call
        // back here; the state below is only written when the box already agrees.
        if (_handsBox.IsChecked != on) _handsBox.IsChecked = on;
        else
        {
            _handsWanted = on;
            View.HandControl = on;
            if (!on)
            {
                // The tracker stops here too, unless the studio feeds us.
                if (!_handsFed && AlsaFen.Engine.HandTracking.Supported) AlsaFen.Engine.HandTracking.Stop();
                View.ApplyHands(HandGestureState.None);
                _handsStatus.Text = "";
            }
            else if (!AlsaFen.Engine.HandTracking.Supported) _handsStatus.Text = "Hand Control needs macOS for now.";
            else
            {
                if (AlsaFen.Engine.HandTracking.Access == AlsaFen.Engine.CameraAccess.Undetermined)
                    AlsaFen.Engine.HandTracking.RequestAccess();
                UseCamera(_vm.Settings.MixSpaceCamera);
                PollHands();
            }
        }
    }

    // The cameras the picker lists.
    void FillCameras()
    {
        if (!AlsaFen.Engine.HandTracking.Supported) return;
        // The flag is raised while the list is refilled, so a SelectedIndex change made here can
        // be told apart from a user's pick; finally lowers it even if listing cameras throws.
        _fillingCameras = true;
        try
        {
            _cameras = AlsaFen.Engine.HandTracking.Cameras().ToList();
            var items = new List<string> { "Default camera" };
            items.AddRange(_cameras.Select(c => c.Name));
            _camera.ItemsSource = items;
            var index = _cameras.FindIndex(c => c.Id == _vm.Settings.MixSpaceCamera);
            // A stored camera that is no longer listed gives -1 from FindIndex, so the picker
            // lands on 0, the default.
            _camera.SelectedIndex = index + 1; // 0 is the default one
        }
        finally { _fillingCameras = false; }
    }

    // The picked camera, kept in the settings; the first entry is the default
    // one (an empty id).
    void ChooseCamera()
    {
        // Index 0 is "Default camera" and maps to an empty id. The bounds check keeps a stale
        // index past the camera list from throwing, and it falls back to the default too.
        var id = _camera.SelectedIndex > 0 && _camera.SelectedIndex - 1 < _cameras!.Count
            ? _cameras[_camera.SelectedIndex - 1].Id : "";
        // Choosing the camera that is already stored neither saves the settings nor reselects it.
        if (id == _vm.Settings.MixSpaceCamera) return;
        _vm.Settings.MixSpaceCamera = id;
        _vm.SaveSettings();
        // A camera already handed over by a studio that is watching stays its
        // business.
        UseCamera(id);
    }

    void UseCamera(string id)
    {
        if (!AlsaFen.Engine.HandTracking.Supported || _handsFed) return;
        try { AlsaFen.Engine.HandTracking.SelectCamera(id); }
        catch (AlsaFen.Engine.EngineException e)
        {
            _handsStatus.Text = e.Detail + " Using the default camera.";
            // The fallback to the default camera may fail as well; that error is dropped and the
            // first message stays shown.
            try { AlsaFen.Engine.HandTracking.SelectCamera(""); }
            catch (AlsaFen.Engine.EngineException) { }
        }
    }

    // Hand frames from the studio window, when it tracks them.
    internal void FeedHands(AlsaFen.Engine.HandFrame frame)
    {
        _handsFed = true;
        // The first fed frame turns Hand Control on if it is off; after that, _handsFed keeps
        // PollHands and UseCamera away from the local tracker.
        if (!_handsWanted) SetHandControl(true);
        Apply(_gestures.Update(frame));
    }

    // Read our own tracker, starting it when access allows.
    void PollHands()
    {
        // Polling does nothing while frames come from the studio, so two sources never drive the
        // gestures.
        if (!_handsWanted || _handsFed || !AlsaFen.Engine.HandTracking.Supported) return;
        var access = AlsaFen.Engine.HandTracking.Access;
        if (access == AlsaFen.Engine.CameraAccess.Undetermined)
        {
            _handsStatus.Text = "Waiting for camera access…";
            return;
        }
        if (access == AlsaFen.Engine.CameraAccess.Denied)
        {
            _handsStatus.Text = "Camera access is off: System Settings → Privacy & Security → Camera.";
            return;
        }
        if (!AlsaFen.Engine.HandTracking.Running)
        {
            try { AlsaFen.Engine.HandTracking.Start(); }
            catch (AlsaFen.Engine.EngineException e)
            {
                _handsStatus.Text = e.Detail;
                return;
            }
        }
        Apply(_gestures.Update(AlsaFen.Engine.HandTracking.Read()));
    }

    void Apply(HandGestureState state)
    {
        View.ApplyHands(state);
        // With Hand Control off the status stays empty even if a frame arrives. Two hands take
        // precedence over pinching.
        _handsStatus.Text = !_handsWanted ? "" : state.Present
            ? (state.TwoHands ? "Both hands: width" : state.Pinching ? "Holding" : "Pinch a sound to grab it · fist to reset")
            : "Camera on · show a hand";
    }

    /// <summary>
    /// Session changes may arrive off the UI thread, so the refresh is posted to the dispatcher.
    /// </summary>
    void OnSessionChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(Refresh);

    // Plane balance: how many tracks each plane holds and their share of the
    // power. The warning is advice, not a block — a picture in one plane may
    // be exactly what the piece wants.
    void ShowPlanes()
    {
        var planes = _vm.Session.MixSpacePlaneBalance();
        var placed = planes.Sum(p => p.Tracks);
        // With no placed tracks, the line is cleared rather than showing all planes at 0.
        if (placed == 0) { _planes.Text = ""; return; }
        var line = "Planes: " + string.Join(" · ", planes.Select(p => $"{p.Name} {p.Tracks}"
            + (p.PowerShare > 0 ? $" ({p.PowerShare * 100:0} %)" : "")));
        // The warning needs at least four tracks; with 5 placed, one plane holding 4 or more (80
        // %) is called dominant.
        if (placed >= 4)
        {
            var dominant = planes.FirstOrDefault(p => p.Tracks >= placed * 0.8);
            if (dominant is not null)
                line += " — nearly everything on the " + dominant.Name + ": the picture has no depth.";
        }
        _planes.Text = line;
    }

    // The layout memory as a menu: stored layouts to apply or delete, and the
    // current picture to keep under a name.
    void ShowLayouts(Control anchor)
    {
        var names = _vm.Session.MixSpaceLayoutNames;
        var items = new List<object>();
        foreach (var name in names)
        {
            var apply = new MenuItem { Header = "Apply " + name, Name = "MixSpaceLayoutApply:" + name };
            apply.Click += (_, _) =>
            {
                var result = _vm.Execute("mixspace.applyLayout", new JsonObject { ["name"] = name });
                _note = result?["moved"] is { } moved
                    ? $"Layout {name}: {(int)moved} tracks placed." : _vm.InfoText;
                Refresh();
            };
            var delete = new MenuItem { Header = "Delete " + name, Name = "MixSpaceLayoutDelete:" + name };
            // Delete refreshes nothing here; the menu is rebuilt from MixSpaceLayoutNames each
            // time it opens.
            delete.Click += (_, _) => _ = _vm.Execute("mixspace.deleteLayout", new JsonObject { ["name"] = name });
            items.Add(apply);
            items.Add(delete);
        }
        // The separator only appears when there are stored layouts above the save entry.
        if (items.Count > 0) items.Add(new Separator());

        var save = new MenuItem { Header = "Save This Scene as a Layout…", Name = "MixSpaceLayoutSave" };
        save.Click += (_, _) =>
        {
            // Naming needs a field: a small flyout with the name and a button.
            var box = new TextBox { Name = "MixSpaceLayoutName", Text = "My layout", Width = 200 };
            var ok = new Button { Content = "Save", Name = "MixSpaceLayoutSaveOk", Height = 22 };
            var flyout = new Flyout { Content = new StackPanel { Spacing = 6, Margin = new Thickness(8), Children = { box, ok } } };
            ok.Click += (_, _) =>
            {
                // A null text is sent as an empty name; the session decides whether that is
                // accepted.
                var result = _vm.Execute("mixspace.saveLayout", new JsonObject { ["name"] = box.Text ?? "" });
                _note = result?["roles"] is { } roles
                    ? $"Layout kept: {(int)roles} roles." : _vm.InfoText;
                flyout.Hide();
                UpdateStatus();
            };
            flyout.ShowAt(anchor);
        };
        items.Add(save);
        new ContextMenu { ItemsSource = items }.Open(anchor);
    }

    public MixSpaceTimeline Timeline { get; }
    internal MixSpaceSideView SideView { get; }

    // --- The motion pattern ------------------------------------------------
    // One form over four bars from the transport: the control's value follows
    // the shape, scaled by depth, not written by hand curve by curve.
    public void WritePattern(string shape)
    {
        var session = _vm.Session;
        if (session.SelectedTrackId is not { } id || session.Project.FindTrack(id) is not { IsReturn: false } track) return;
        var beatsPerBar = session.Project.TimeSignature.BeatsPerBar;
        // The pattern is the phrase the transport is at: a pattern that starts
        // where the cursor is can be heard at once.
        var from = session.GetTransportState().Beat;
        var p = new JsonObject
        {
            ["trackId"] = id, ["shape"] = shape,
            ["from"] = from, ["to"] = from + 4 * beatsPerBar,
            ["period"] = _patternBars.Value * beatsPerBar,
            ["swing"] = _patternSwing.Value, ["depth"] = _patternDepth.Value
        };
        if (_patternSection.IsChecked == true) p["section"] = true;
        // A failed command leaves its message as the note; success adds none of its own.
        if (_vm.Execute("mixspace.pattern", p) is null) _note = _vm.InfoText;
        Refresh();
    }

    // Map a MIDI control to one parameter of the track's scene device; a track
    // without one is placed first.
    internal void LearnPlace(MainViewModel vm, ulong trackId, string param)
    {
        if (vm.Session.MixSpaceDevice(trackId) is null)
            vm.Execute("mixspace.setPosition", new JsonObject { ["trackId"] = trackId });
        var device = vm.Session.MixSpaceDevice(trackId);
        if (device is null) return;
        vm.StartMidiLearn(trackId, MidiMapTarget.Device(device.Id, param));
        _note = "Move a control on your MIDI controller to map the " + param + ".";
        UpdateStatus();
    }

    // The four numbers, one row. Type over a number, press Enter or Tab away,
    // and the track moves there.
    Control NumbersRow()
    {
        var row = new StackPanel { Name = "MixSpaceNumbers", Orientation = Orientation.Horizontal, Spacing = 6 };
        string[] labels = ["Azimuth °", "Distance m", "Height m", "Width ×"];
        for (var index = 0; index < 4; index++)
        {
            // A copy per pass, so each handler commits its own field and not the final loop value.
            var capture = index;
            var box = new TextBox { Name = "MixSpaceNumber:" + NumberParams[index], Width = 64, Height = 22, MinHeight = 22, FontSize = 10, Padding = new Thickness(4, 1) };
            box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { CommitNumber(capture); e.Handled = true; } };
            box.LostFocus += (_, _) => CommitNumber(capture);
            _numbers[index] = box;
            row.Children.Add(new TextBlock { Text = labels[index], FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(box);
        }
        // Move on to the next track without leaving the numbers.
        var next = new Button { Content = "Next Track", Classes = { "liveTab" }, Height = 22, Name = "MixSpaceNextTrack", HorizontalContentAlignment = HorizontalAlignment.Center };
        Hint.SetText(next, "Choose the next track of the scene, to type its place.");
        next.Click += (_, _) =>
        {
            var ids = _vm.Session.MixSpaceTracks.Select(t => t.Id).ToList();
            if (ids.Count == 0) return;
            // From the selection; off the scene (a mix-bus track was chosen) it
            // starts at the first one.
            var at = _vm.Session.SelectedTrackId is { } current ? ids.IndexOf(current) : -1;
            _vm.Session.SelectTrack(ids[(at + 1) % ids.Count]);
            Refresh();
        };
        row.Children.Add(next);
        return row;
    }

    // Read one field into the track's place, clamped to the number's range.
    // Text that is no number puts the stored values back.
    internal void CommitNumber(int index)
    {
        if (_vm.Session.SelectedTrackId is not { } id || _vm.Session.Project.FindTrack(id) is not { IsReturn: false } track) return;
        var current = _vm.Session.MixSpacePlacementOf(id);
        var stored = new[] { current.Azimuth, current.Distance, current.Height, current.Width };
        // A comma is turned into a point so that "1,5" and "1.5" both parse with the invariant
        // culture. NaN and infinities count as no number and put the stored values back.
        if (!double.TryParse(_numbers[index].Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
        { ShowNumbers(); return; }
        // Returning early only when the track already has a scene device. A track without one
        // still goes through setPosition even when the typed value equals the stored one, so
        // typing a number is enough to place it.
        if (Math.Abs(value - stored[index]) < 1e-6 && _vm.Session.MixSpaceDevice(id) is not null) return;
        // Per-field ranges, in the order azimuth, distance, height, width: for example, a distance
        // of 60 is clamped to 40 and an azimuth of -120 to -90.
        var low = new[] { -90.0, 0.5, -2.0, 0.0 };
        var high = new[] { 90.0, 40.0, 4.0, 2.0 };
        _vm.Execute("mixspace.setPosition", new JsonObject
        {
            ["trackId"] = id,
            [NumberParams[index]] = Math.Clamp(value, low[index], high[index])
        });
        Refresh();
    }

    // A track's values into the fields; none (no track / a mix-bus track —
    // nothing to move) greys them.
    void ShowNumbers()
    {
        var ids = _vm.Session.SelectedTrackId is { } current && _vm.Session.Project.FindTrack(current) is { IsReturn: false }
            ? current : (ulong?)null;
        var p = ids is { } id ? _vm.Session.MixSpacePlacementOf(id) : null;
        // When p is null, values is empty and never indexed, because the text is set to "" first.
        var values = p is null ? Array.Empty<double>() : [p.Azimuth, p.Distance, p.Height, p.Width];
        string[] formats = ["0.#", "0.##", "0.##", "0.##"];
        for (var index = 0; index < 4; index++)
        {
            var box = _numbers[index];
            if (box is null) continue;
            box.IsEnabled = p is not null;
            // A focused field keeps what the user is typing instead of being overwritten by a
            // refresh.
            if (!box.IsFocused) box.Text = p is null ? "" : values[index].ToString(formats[index], CultureInfo.InvariantCulture);
        }
    }

    // The scene as a png file — Save Scene Image. The picture is the chart as
    // seen, at twice its size.
    internal void SaveSceneImage(string path)
    {
        // An .svg path is handed to the session and no bitmap is rendered.
        if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
        {
            // The vector drawing comes from the session.
            _vm.Execute("mixspace.exportImage", new JsonObject { ["path"] = path });
            return;
        }
        // Twice the on-screen size at 192 dpi, which is 2 × 96. Math.Max keeps an unlaid-out view
        // from giving a zero-sized bitmap.
        var width = Math.Max(1, (int)(View.Bounds.Width * 2));
        var height = Math.Max(1, (int)(View.Bounds.Height * 2));
        using var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(192, 192));
        bitmap.Render(View);
        using var file = File.Create(path);
        bitmap.Save(file, new PngBitmapEncoderOptions());
    }

    // Reverse, repeat, stretch or squeeze a track's movement.
    void TransformMotion(ulong id, string op, double factor = 2)
    {
        var result = _vm.Execute("mixspace.transformMotion", new JsonObject
        {
            ["trackId"] = id, ["op"] = op, ["factor"] = factor
        });
        var done = op switch
        {
            "reverse" => "reversed",
            "repeat" => "repeated",
            _ => factor > 1 ? "stretched" : "squeezed"
        };
        _note = result?["keyframes"] is JsonArray keyframes
            ? $"Movement {done}: {keyframes.Count} keyframes." : _vm.InfoText;
    }

    internal MixSpaceMotionGraph MotionGraph =>
        _motionGraph ??= new MixSpaceMotionGraph(_vm) { Name = "MixSpaceMotionGraph" };
}
