/*
 * Edits the room correction of one device on one track: the window builds all its controls in
 * code, sends each user edit as a command through the view model with the track and device ids
 * attached, and redraws from the session's state. Reload copies the session's room-correction
 * state and device parameters into the controls while _loading is set, so change handlers fired by
 * those writes send nothing back. Reload runs at construction, on a channel switch and on each
 * session Changed event, which is posted to the UI thread. A 100 ms timer polls the live
 * measurement status for the mic level and sweep progress. A static table keeps one window per
 * session, track and device, and the Closed handler unhooks the session event, stops the timer and
 * removes the table entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.RoomCorrection;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

/// <summary>
/// Measures the room through a measurement microphone and generates
/// a correction curve from the averaged positions.
/// </summary>
public sealed class RoomCorrectionWindow : Window
{
    /// <summary>
    /// One window per (session, track, device), so several dialogs for
    /// the same device are the same dialog. Keyed by the session too, so
    /// the windows of a session can be closed together.
    /// </summary>
    private static readonly Dictionary<(object Session, ulong Track, ulong Device), RoomCorrectionWindow> Open = [];

    public static void CloseFor(object session)
    {
        // The matching windows are copied to a list before any is closed, because each Close
        // raises Closed, whose handler removes the entry from Open; enumerating Open itself while
        // it shrinks would throw. The session is compared by reference, since both sides are typed
        // object.
        foreach (var window in Open.Where(p => p.Key.Session == session)
            .Select(p => p.Value).ToList())
        {
            window.Close();
        }
    }

    private readonly MainViewModel _vm;
    private readonly ulong _track;      // 0 = master
    private readonly ulong _device;
    private readonly RoomCorrectionGraph _graph;
    private readonly TextBlock _status;
    private readonly TextBlock _level;
    private readonly TextBlock _summary;
    private readonly TextBlock _positions;
    private readonly TextBlock _calibration;

    private readonly ToggleButton _left;
    private readonly ToggleButton _right;
    private readonly ToggleButton _compare;
    private readonly Button _measure;
    private readonly Button _cancel;
    private readonly ComboBox _mic;
    private readonly ComboBox _speakers;
    private readonly ComboBox _target;
    private readonly ComboBox _mode;
    private readonly ComboBox _smoothing;
    private readonly ComboBox _taps;
    private readonly NumericUpDown _sweepLevel;
    private readonly NumericUpDown _sweepLength;
    private readonly NumericUpDown _tilt;
    private readonly NumericUpDown _bassDb;
    private readonly NumericUpDown _bassHz;
    private readonly NumericUpDown _low;
    private readonly NumericUpDown _high;
    private readonly NumericUpDown _boost;
    private readonly NumericUpDown _cut;
    private readonly NumericUpDown _bandCount;
    private readonly CheckBox _link;
    private readonly CheckBox _auto;
    private readonly StackPanel _bandRows;
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Set while Reload writes session values into the controls; the change handlers check it,
    /// directly or through Setting and Param, so loading values does not echo them back as edits.
    /// Graph drags and the band remove button call Run without this check.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True only while MeasureAsync awaits its command, so UpdateLive overwrites the status line
    /// with progress only during a measurement started from this window.
    /// </summary>
    private bool _measuring;
    /// <summary>
    /// Chooses which speaker's curves, measurements and bands are drawn, and is the channel sent
    /// with every band command.
    /// </summary>
    private int _channel;  // 0 left, 1 right
    /// <summary>
    /// The last RoomCorrectionText that was drawn. Reload skips rebuilding the graph, summary and
    /// band rows while the text is unchanged, and SetChannel clears it to force a redraw.
    /// </summary>
    private string? _shownText;

    public ulong TrackId => _track;
    public ulong DeviceId => _device;
    public int Channel => _channel;

    /// <summary>
    /// The response graph, so the view can refresh it when playback
    /// switches to or from the finished correction.
    /// </summary>
    public RoomCorrectionGraph Graph => _graph;

    public static RoomCorrectionWindow ShowFor(Window? owner, MainViewModel vm,
        ulong trackId, ulong deviceId)
    {
        // A second request for the same key brings the existing window forward and returns it
        // instead of opening another one.
        if (Open.TryGetValue((vm.Session, trackId, deviceId), out var existing))
        {
            existing.Activate();
            return existing;
        }
        var window = new RoomCorrectionWindow(vm, trackId, deviceId);
        // With an owner the window is shown as owned by it; without one it is shown on its own.
        // Either way it is registered under the key only after it is shown.
        if (owner is not null)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }
        Open[(vm.Session, trackId, deviceId)] = window;
        return window;
    }

    private static ComboBox Combo(string name)
    {
        return new ComboBox { Name = name, Width = 150, FontSize = 10 };
    }

    private static NumericUpDown Number(string name, double min, double max, decimal step)
    {
        // Limits arrive as doubles and are converted to decimal, while the step is already
        // decimal, so increments such as 0.1 stay exact. "0.##" shows at most two decimals, e.g.
        // 0.1 shows as "0.1" and 3 as "3".
        return new NumericUpDown
        {
            Name = name,
            Minimum = (decimal)min,
            Maximum = (decimal)max,
            Increment = step,
            FormatString = "0.##",
            Width = 150,
            FontSize = 10
        };
    }

    private RoomCorrectionWindow(MainViewModel vm, ulong trackId, ulong deviceId)
    {
        _vm = vm;
        _track = trackId;
        _device = deviceId;
        Title = "Room Correction";
        Width = 1080;
        Height = 700;
        MinWidth = 640;
        MinHeight = 420;
        // Binds the background to a dynamic resource, so the brush follows resource changes
        // instead of being copied once.
        this[!BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.DeviceChain");

        _graph = new RoomCorrectionGraph { Name = "RoomGraph", MinHeight = 220 };
        _status = new TextBlock { FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Name = "RoomStatus" };
        _level = new TextBlock { FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Name = "RoomMicLevel", Width = 120 };
        _summary = new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap, Name = "RoomSummary" };
        _positions = new TextBlock { FontSize = 10, Name = "RoomPositions" };
        _calibration = new TextBlock { FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis, Name = "RoomCalibration", Width = 150 };

        _left = new ToggleButton { Content = "Left", Classes = { "liveTab" }, Width = 52, IsChecked = true, Name = "RoomLeft" };
        _right = new ToggleButton { Content = "Right", Classes = { "liveTab" }, Width = 52, Name = "RoomRight" };
        _compare = new ToggleButton { Content = "A/B", Classes = { "liveTab" }, Width = 44, Name = "RoomCompare" };
        _measure = new Button { Content = "Measure", Classes = { "liveTab", "blue" }, Width = 76, Name = "RoomMeasure" };
        _cancel = new Button { Content = "Cancel", Classes = { "liveTab" }, Width = 60, IsEnabled = false, Name = "RoomCancel" };
        _mic = Combo("RoomMic");
        _speakers = Combo("RoomSpeakers");
        _target = Combo("RoomTarget");
        _mode = Combo("RoomMode");
        _smoothing = Combo("RoomSmoothing");
        _taps = Combo("RoomTaps");
        _sweepLevel = Number("RoomSweepLevel", -50, -3, 1);
        _sweepLength = Number("RoomSweepLength", 1, 8, 1);
        _tilt = Number("RoomTilt", -3, 3, 0.1m);
        _bassDb = Number("RoomBassDb", -12, 18, 0.5m);
        _bassHz = Number("RoomBassHz", 20, 500, 5);
        _low = Number("RoomLowHz", 10, 20000, 5);
        _high = Number("RoomHighHz", 20, 22000, 50);
        _boost = Number("RoomMaxBoost", 0, 18, 0.5m);
        _cut = Number("RoomMaxCut", 0, 30, 0.5m);
        _bandCount = Number("RoomBandCount", 1, 20, 1);
        _link = new CheckBox { Content = "Link speakers", FontSize = 10, Name = "RoomLink" };
        _auto = new CheckBox { Content = "Auto-fit", FontSize = 10, Name = "RoomAutoFit" };
        _bandRows = new StackPanel { Spacing = 2, Name = "RoomBands" };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        // The item order is part of the protocol: the target handler and Reload both map indexes
        // 0, 1 and 2 to "flat", "house" and "custom", and mode index 1 means "fir".
        foreach (var item in new[] { "Left", "Right", "Both" })
        {
            _speakers.Items.Add(item);
        }
        foreach (var item in new[] { "Flat", "House curve", "Custom points" })
        {
            _target.Items.Add(item);
        }
        foreach (var item in new[] { "Parametric EQ (min. phase)", "FIR (min. phase)" })
        {
            _mode.Items.Add(item);
        }
        // Smoothing and FIR length items are built in array order, so a selected index indexes
        // straight back into RoomCorrectionState.Smoothings or FirLengths, and Reload finds the
        // index with Array.IndexOf.
        foreach (var s in RoomCorrectionState.Smoothings)
        {
            _smoothing.Items.Add($"1/{s} octave");
        }
        foreach (var t in RoomCorrectionState.FirLengths)
        {
            _taps.Items.Add($"{t} taps");
        }

        _left.Click += (_, _) => SetChannel(0);
        _right.Click += (_, _) => SetChannel(1);
        // A/B is stored as the device parameter "compare" with the value 1 or 0; Reload reads it
        // back as checked when it is at least 0.5.
        _compare.Click += (_, _) => Param("compare",
            _compare.IsChecked == true ? 1 : 0);
        Hint.SetText(_compare, "A/B: hear the uncorrected speakers (B) at the same level as the correction (A).");
        _measure.Click += async (_, _) => await MeasureAsync();
        Hint.SetText(_measure, "Play a sweep on the chosen speakers and record the measurement microphone. Measure several listening positions: they are averaged.");
        // Cancel only sends a command. The Measure and Cancel buttons are reset by the finally
        // block of MeasureAsync once its awaited command returns.
        _cancel.Click += (_, _) => Run("roomcorrection.cancelMeasurement", null);
        var fit = new Button { Content = "Fit", Classes = { "liveTab" }, Width = 60, Name = "RoomFit" };
        fit.Click += (_, _) => Run("roomcorrection.fit", null);
        Hint.SetText(fit, "Fit the parametric bands to the measurement, target and limits.");

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(8, 6),
            Children =
            {
                _left, _right, Gap(), _measure, _cancel, _level, Gap(),
                fit, _compare, _status
            }
        };

        // Mic, speakers and sweep values are device parameters sent through device.setParam, while
        // target and correction values go through roomcorrection.setSettings. The selected index
        // itself is the value sent, so "Off" at index 0 sends 0 and "Input 2" sends 2.
        _mic.SelectionChanged += (_, _) =>
        {
            if (!_loading && _mic.SelectedIndex >= 0)
            {
                Param("mic_input", _mic.SelectedIndex);
            }
        };
        _speakers.SelectionChanged += (_, _) =>
        {
            if (!_loading && _speakers.SelectedIndex >= 0)
            {
                Param("speakers", _speakers.SelectedIndex);
            }
        };
        _sweepLevel.ValueChanged += (_, _) =>
        {
            if (!_loading && _sweepLevel.Value is { } v)
            {
                Param("sweep_level", (double)v);
            }
        };
        _sweepLength.ValueChanged += (_, _) =>
        {
            if (!_loading && _sweepLength.Value is { } v)
            {
                Param("sweep_length", (double)v);
            }
        };
        // There is no index guard here: index -1, meaning no selection, falls to the default arm
        // and sends "flat" unless _loading is set.
        _target.SelectionChanged += (_, _) =>
            Setting("target", _target.SelectedIndex switch
            {
                1 => "house",
                2 => "custom",
                _ => "flat"
            });
        _mode.SelectionChanged += (_, _) => Setting("mode",
            _mode.SelectedIndex == 1 ? "fir" : "peq");
        _smoothing.SelectionChanged += (_, _) =>
        {
            // The guard is needed because index -1 would be out of range for the Smoothings array.
            if (_smoothing.SelectedIndex >= 0)
            {
                Setting("smoothing",
                    RoomCorrectionState.Smoothings[_smoothing.SelectedIndex]);
            }
        };
        _taps.SelectionChanged += (_, _) =>
        {
            if (_taps.SelectedIndex >= 0)
            {
                Setting("firTaps",
                    RoomCorrectionState.FirLengths[_taps.SelectedIndex]);
            }
        };
        NumberSetting(_tilt, "tilt");
        NumberSetting(_bassDb, "bassDb");
        NumberSetting(_bassHz, "bassHz");
        NumberSetting(_low, "lowHz");
        NumberSetting(_high, "highHz");
        NumberSetting(_boost, "maxBoost");
        NumberSetting(_cut, "maxCut");
        // The band count is cast to int, which truncates, e.g. 7.9 becomes 7; the box's range is 1
        // to 20 with step 1.
        _bandCount.ValueChanged += (_, _) =>
        {
            if (!_loading && _bandCount.Value is { } v)
            {
                Setting("bands", (int)v);
            }
        };
        // IsCheckedChanged also fires when Reload sets IsChecked; the _loading check inside
        // Setting drops those calls.
        _link.IsCheckedChanged += (_, _) => Setting("link", _link.IsChecked == true);
        _auto.IsCheckedChanged += (_, _) => Setting("autoFit", _auto.IsChecked == true);

        var correctionBox = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(8, 4, 8, 8),
            Width = 260,
            Children =
            {
                Header("Measurement"),
                Row("Mic Input", _mic),
                Row("Sweep Level dB", _sweepLevel),
                Row("Sweep Length s", _sweepLength),
                Row("Speakers", _speakers),
                Row("Positions", new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 4,
                    Children = { _positions }
                }),
                Row("", new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 4,
                    Children =
                    {
                        SmallButton("Remove Last", "RoomRemoveLast", () =>
                        {
                            // The measurement count is read from the session at click time, and
                            // the last index is removed, e.g. 3 measurements remove index 2.
                            // Nothing is sent when there are none.
                            var last = _vm.Session.RoomCorrectionOf(_track, _device).Measurements.Count;
                            if (last > 0)
                            {
                                Run("roomcorrection.removeMeasurement", new JsonObject { ["index"] = last - 1 });
                            }
                        }),
                        SmallButton("Clear", "RoomClear", () => Run("roomcorrection.clearMeasurements")),
                    }
                }),
                Row("Mic Calibration", _calibration),
                Row("", new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 4,
                    Children =
                    {
                        SmallButton("Load…", "RoomLoadCalibration", async () =>
                        {
                            // A cancelled picker or a file with no local path gives null, and then
                            // no command is sent.
                            var path = await PickFile("Load Microphone Calibration", ["*.cal", "*.txt", "*.frd"]);
                            if (path is not null)
                            {
                                Run("roomcorrection.loadCalibration", new JsonObject { ["path"] = path });
                            }
                        }),
                        SmallButton("Clear", "RoomClearCalibration", () => Run("roomcorrection.clearCalibration")),
                    }
                }),
                Header("Target"),
                Row("Curve", _target),
                Row("Tilt dB/oct", _tilt),
                Row("Bass Shelf dB", _bassDb),
                Row("Shelf Hz", _bassHz),
                Row("", SmallButton("Load Target…", "RoomLoadTarget", async () =>
                {
                    var path = await PickFile("Load Target Curve", ["*.txt", "*.csv", "*.frd"]);
                    if (path is not null)
                    {
                        Run("roomcorrection.loadTarget", new JsonObject { ["path"] = path });
                    }
                })),
                Header("Correction"),
                Row("Filter", _mode),
                Row("Smoothing", _smoothing),
                Row("From Hz", _low),
                Row("To Hz", _high),
                Row("Max Boost dB", _boost),
                Row("Max Cut dB", _cut),
                Row("Bands", _bandCount),
                Row("FIR Length", _taps),
                Row("", new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { _link, _auto }
                }),
                _summary,
                Header("Bands"),
                _bandRows,
                SmallButton("Add Band", "RoomAddBand", () => Run("roomcorrection.addBand", new JsonObject
                {
                    ["channel"] = _channel, ["hz"] = 100, ["gain"] = 0, ["q"] = 2
                }))
            }
        };
        var scroller = new ScrollViewer
        {
            Content = correctionBox,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        scroller[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.DeviceSection");

        // Dragging a band on the graph sends its new frequency and gain for the shown channel;
        // Reload then redraws when the session reports the change.
        _graph.BandMoved += (index, hz, gain) => Run("roomcorrection.setBand", new JsonObject
        {
            ["channel"] = _channel, ["index"] = index, ["hz"] = hz, ["gain"] = gain
        });
        // Q is rounded to three decimals before it is sent, e.g. 1.23456 becomes 1.235.
        _graph.BandQChanged += (index, q) => Run("roomcorrection.setBand", new JsonObject
        {
            ["channel"] = _channel, ["index"] = index, ["q"] = System.Math.Round(q, 3)
        });

        var graphBorder = new Border
        {
            Child = _graph,
            Margin = new Thickness(8, 0, 4, 8),
            Classes = { "liveDisplay" }
        };

        // The order of the children matters: the header is added first, so it spans the full width
        // above the right-docked scroller, and the graph, added last, fills the remaining space.
        var dock = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(scroller, Dock.Right);
        dock.Children.Add(header);
        dock.Children.Add(scroller);
        dock.Children.Add(graphBorder);

        // The interface scale is read only once, e.g. 125 percent gives a factor of 1.25. A
        // LayoutTransform scales the measured size too, so the controls take the scaled space in
        // the layout.
        var scale = vm.InterfaceScalePercent / 100.0;
        var wrapper = new LayoutTransformControl
        {
            LayoutTransform = new ScaleTransform(scale, scale),
            Child = dock
        };
        Content = wrapper;

        // The Closed handler removes this subscription again, so a closed window stops reloading
        // and is no longer referenced from the session's event.
        _vm.Session.Changed += OnSessionChanged;
        _timer.Tick += (_, _) => UpdateLive();
        _timer.Start();
        Closed += (_, _) =>
        {
            _vm.Session.Changed -= OnSessionChanged;
            Open.Remove((_vm.Session, _track, _device));
            _timer.Stop();
        };

        // Called last, once every control exists and every handler is wired; _loading keeps the
        // first fill from sending commands.
        Reload();
    }

    private static Control Gap()
    {
        return new Border { Width = 8 };
    }

    private static TextBlock Header(string text)
    {
        return new TextBlock
        {
            Text = text,
            Classes = { "sectionTitle" },
            Margin = new Thickness(0, 6, 0, 0)
        };
    }

    private static Control Row(string label, Control control)
    {
        // Two columns: a fixed 100-pixel label column and the control in the rest. An empty label
        // keeps button rows aligned with the labelled rows.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("100,*") };
        grid.Children.Add(new TextBlock { Text = label, FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    private static Button SmallButton(string text, string name, System.Action click)
    {
        var button = new Button
        {
            Content = text,
            Classes = { "liveTab" },
            Name = name,
            Padding = new Thickness(6, 0),
            Height = 18,
            FontSize = 10
        };
        // Wraps the click in a plain Action, so both sync lambdas and async lambdas (as async
        // void) can be passed.
        button.Click += (_, _) => click();
        return button;
    }

    private void NumberSetting(NumericUpDown box, string name)
    {
        box.ValueChanged += (_, _) =>
        {
            // A cleared box gives a null Value; nothing is sent then.
            if (!_loading && box.Value is { } v)
            {
                Setting(name, (double)v);
            }
        };
    }

    private JsonObject Args(JsonObject? extra = null)
    {
        // Every command carries the track and device ids. Extra values are deep-cloned because a
        // JsonNode can have only one parent and these nodes already belong to extra. An extra key
        // named trackId or deviceId overwrites the id.
        var args = new JsonObject { ["trackId"] = _track, ["deviceId"] = _device };
        if (extra is not null)
        {
            foreach (var pair in extra)
            {
                args[pair.Key] = pair.Value?.DeepClone();
            }
        }
        return args;
    }

    private void Run(string command, JsonObject? extra = null)
    {
        // Execute is not awaited and its result is ignored; the window sees the effect through the
        // session's Changed event.
        _vm.Execute(command, Args(extra));
    }

    /// <summary>
    /// The JsonNode parameter accepts strings, ints, doubles and bools through implicit
    /// conversions, and each call sends a single-key settings object.
    /// </summary>
    private void Setting(string name, JsonNode value)
    {
        if (_loading)
        {
            return;
        }
        Run("roomcorrection.setSettings", new JsonObject { [name] = value });
    }

    private void Param(string id, double value)
    {
        if (_loading)
        {
            return;
        }
        Run("device.setParam", new JsonObject { ["param"] = id, ["value"] = value });
    }

    private async Task<string?> PickFile(string title, string[] patterns)
    {
        // The filter list offers the given patterns as "Frequency response" plus an all-files
        // entry, and only one file can be chosen.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Frequency response") { Patterns = patterns },
                Avalonia.Platform.Storage.FilePickerFileTypes.All
            ]
        });
        // Returns the first file's local path, or null when the picker was cancelled or the file
        // has no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private void SetChannel(int channel)
    {
        _channel = channel;
        // A toggle button flips itself on click, so both states are set explicitly; this keeps
        // exactly one side checked even when the checked side is clicked again.
        _left.IsChecked = channel == 0;
        _right.IsChecked = channel == 1;
        // RoomCorrectionText takes no channel, so its text does not change with a channel switch;
        // clearing it is what makes Reload redraw the other channel.
        _shownText = null;
        Reload();
    }

    private async Task MeasureAsync()
    {
        _measuring = true;
        // Disabling Measure prevents a second measurement from starting while this one is awaited.
        _measure.IsEnabled = false;
        _cancel.IsEnabled = true;
        _status.Text = "Measuring… keep the room quiet.";
        try
        {
            var result = await _vm.ExecuteAsync("roomcorrection.measure", Args());
            // A JsonObject result reports how many measurements were added and the total; any
            // other result shows the view model's info text.
            _status.Text = result is JsonObject o
                ? $"Added {o["added"]} measurement(s); {o["measurements"]} in total."
                : _vm.InfoText;
        }
        finally
        {
            // The finally block restores the buttons even when the command throws, so the window
            // never stays stuck in the measuring state.
            _measuring = false;
            _measure.IsEnabled = true;
            _cancel.IsEnabled = false;
        }
    }

    private void UpdateLive()
    {
        // Polling is skipped while the window is hidden.
        if (!IsVisible)
        {
            return;
        }
        try
        {
            var status = _vm.Session.RoomMeasureStatusOf(_track, _device);
            if (status is { } st)
            {
                // Levels of -120 dB or lower show a dash. Otherwise the level is rounded to whole
                // dB, e.g. -34.6 shows "Mic -35 dBFS".
                _level.Text = st.InputDb > -120
                    ? "Mic " + st.InputDb.ToString("0", CultureInfo.InvariantCulture) + " dBFS"
                    : "Mic —";
                if (_measuring && st.State == RoomMeasureState.Measuring)
                {
                    // Progress is a fraction shown as a percentage, e.g. 0.427 shows 43%; speaker
                    // 0 is named left and any other value right.
                    _status.Text = $"Measuring {(st.Speaker == 0 ? "left" : "right")}… " +
                        $"{st.Progress * 100:0}%";
                }
            }
        }
        catch (System.ArgumentException)
        {
            // An ArgumentException from the status lookup closes the window, the same response
            // Reload uses.
            Close();
        }
    }

    private void OnSessionChanged(object? sender, System.EventArgs e)
    {
        // Post defers the reload to the UI thread, whatever thread raised Changed, and a hidden
        // window skips it.
        Dispatcher.UIThread.Post(() =>
        {
            if (IsVisible)
            {
                Reload();
            }
        });
    }

    private void Reload()
    {
        RoomCorrectionState state;
        string text;
        try
        {
            // Both lookups are in one try, so an ArgumentException from either closes the window
            // before any control is touched.
            state = _vm.Session.RoomCorrectionOf(_track, _device);
            text = _vm.Session.RoomCorrectionText(_track, _device);
        }
        catch (System.ArgumentException)
        {
            Close();
            return;
        }
        var compare = _vm.Session.GetDeviceParam(_track, _device, "compare") >= 0.5;
        _loading = true;
        try
        {
            Title = "Room Correction — " + DeviceName();
            _compare.IsChecked = compare;
            var audio = _vm.Session.Engine.GetAudioStatus();
            // At least two inputs are always listed. The items are rebuilt only when the count
            // differs, e.g. 4 inputs give "Off" plus 4 entries, 5 items in all.
            var inputs = System.Math.Max(audio.InputChannels, 2);
            if (_mic.Items.Count != inputs + 1)
            {
                _mic.Items.Clear();
                _mic.Items.Add("Off");
                for (var i = 1; i <= inputs; i++)
                {
                    _mic.Items.Add($"Input {i}");
                }
            }
            var micRaw = (int)System.Math.Round(
                _vm.Session.GetDeviceParam(_track, _device, "mic_input"));
            // A raw value from 0 to 64 that is below the item count is used as is; a raw value
            // above 100 has 100 subtracted if the result is below the count, e.g. 103 gives index
            // 3 when there are at least 4 items. Anything else selects "Off".
            _mic.SelectedIndex = micRaw is >= 0 and <= 64 && micRaw < _mic.Items.Count
                ? micRaw
                : micRaw > 100 && micRaw - 100 < _mic.Items.Count ? micRaw - 100 : 0;
            _speakers.SelectedIndex = (int)System.Math.Round(
                _vm.Session.GetDeviceParam(_track, _device, "speakers"));
            _sweepLevel.Value = (decimal)_vm.Session.GetDeviceParam(_track, _device,
                "sweep_level");
            _sweepLength.Value = (decimal)_vm.Session.GetDeviceParam(_track, _device,
                "sweep_length");
            _target.SelectedIndex = state.Target switch
            {
                "house" => 1,
                "custom" => 2,
                _ => 0
            };
            _tilt.Value = (decimal)state.Tilt;
            _bassDb.Value = (decimal)state.BassDb;
            _bassHz.Value = (decimal)state.BassHz;
            // Tilt and the bass shelf apply only to the house curve, so they are enabled only for
            // that target.
            _tilt.IsEnabled = _bassDb.IsEnabled = _bassHz.IsEnabled = state.Target == "house";
            _mode.SelectedIndex = state.Mode == "fir" ? 1 : 0;
            // A value missing from the array makes IndexOf return -1, which Max turns into the
            // first entry.
            _smoothing.SelectedIndex = System.Math.Max(0,
                System.Array.IndexOf(RoomCorrectionState.Smoothings, state.Smoothing));
            _taps.SelectedIndex = System.Math.Max(0,
                System.Array.IndexOf(RoomCorrectionState.FirLengths, state.FirTaps));
            // FIR length applies only in FIR mode and the band count only in parametric mode.
            _taps.IsEnabled = state.Mode == "fir";
            _bandCount.IsEnabled = state.Mode == "peq";
            _low.Value = (decimal)state.LowHz;
            _high.Value = (decimal)state.HighHz;
            _boost.Value = (decimal)state.MaxBoost;
            _cut.Value = (decimal)state.MaxCut;
            _bandCount.Value = (decimal)state.Bands;
            _link.IsChecked = state.Link;
            _auto.IsChecked = state.AutoFit;

            _positions.Text = $"Left {state.Count(0)} · Right {state.Count(1)}";
            // With no calibration points the label reads flat; otherwise it shows the calibration
            // name, or the point count when the name is empty.
            _calibration.Text = state.Calibration.Count == 0
                ? "None (flat)"
                : state.CalibrationName.Length > 0 ? state.CalibrationName : $"{state.Calibration.Count} points";
            ToolTip.SetTip(_calibration, _calibration.Text);
            // This early return is still inside the try, so the finally block clears _loading.
            if (text == _shownText)
            {
                return;
            }
            _shownText = text;
            // Reload the measurements and recompute the summary only when
            // the state they depend on changed.
            var curves = _vm.Session.RoomCorrectionCurves(_track, _device, _channel);
            var measurements = new List<float[]>();
            for (var i = 0; i < state.Measurements.Count; i++)
            {
                // When linked, all measurements are shown; otherwise only those of the shown
                // channel, or all of them when that channel has none. E.g. with two left and no
                // right measurements, the right view still shows both left ones.
                if (state.Link || state.Measurements[i].Channel == _channel || state.Count(_channel) == 0)
                {
                    measurements.Add(_vm.Session.RoomMeasurementCurve(_track, _device, i));
                }
            }
            // Bands exist only in parametric mode; when linked, the channel 0 bands are shown for
            // both sides.
            var bands = state.Mode == "peq"
                ? state.BandsOf(state.Link ? 0 : _channel).ToList()
                : new List<RoomBand>();
            // Curves are passed as null until at least one position has been measured, so the
            // graph shows only the measurements and bands.
            _graph.SetData(curves.Summary.Positions > 0 ? curves : null, measurements, bands,
                state.LowHz, state.HighHz);
            var summary = curves.Summary;
            // The summary text differs by mode: FIR reports its taps and latency in samples,
            // parametric mode its band count.
            _summary.Text = !summary.Valid
                ? "Measure the speakers to compute a correction."
                : $"Preamp {summary.PreampDb:0.0} dB · max boost {summary.MaxBoostDb:0.0} dB · " +
                  $"deviation in range ±{summary.MaxErrorDb:0.0} dB · " +
                  (state.Mode == "fir"
                      ? $"FIR {summary.FirTaps} taps, latency {summary.Latency} samples"
                      : $"{summary.Bands} bands, no latency");
            RebuildBands(bands, state);
        }
        finally
        {
            _loading = false;
        }
    }

    private void RebuildBands(IReadOnlyList<RoomBand> bands, RoomCorrectionState state)
    {
        // Rows are recreated from scratch on each redraw. Reload calls this while _loading is set,
        // so the initial checks and values do not send commands.
        _bandRows.Children.Clear();
        if (state.Mode == "fir")
        {
            _bandRows.Children.Add(new TextBlock
            {
                Text = "FIR mode follows the measurement directly.",
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }
        for (var i = 0; i < bands.Count; i++)
        {
            // The index is copied per iteration because a for-loop variable is shared by all
            // closures; without the copy every row would send bands.Count.
            var index = i;
            var band = bands[i];
            var on = new CheckBox { IsChecked = band.On, FontSize = 10, MinWidth = 0 };
            on.IsCheckedChanged += (_, _) =>
            {
                if (!_loading)
                {
                    Run("roomcorrection.setBand", new JsonObject
                    {
                        ["channel"] = _channel, ["index"] = index, ["on"] = on.IsChecked == true
                    });
                }
            };
            var remove = new Button
            {
                Content = Icons.Make(IconKind.Close, 8),
                Classes = { "tb" },
                Width = 18,
                Height = 18,
                Padding = new Thickness(0)
            };
            remove.Click += (_, _) => Run("roomcorrection.removeBand", new JsonObject
            {
                ["channel"] = _channel, ["index"] = index
            });
            Hint.SetText(remove, "Remove this band.");
            _bandRows.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                Children =
                {
                    on,
                    Num(band.Hz, 10, 22000, 1, "hz", 70),
                    Num(band.Gain, -state.MaxCut, state.MaxBoost, 0.5m, "gain", 52),
                    Num(band.Q, 0.1, 40, 0.1m, "q", 48),
                    remove
                }
            });

            // Builds a box without spinner for one band field; each change sends only that field's
            // key for this row's index and the shown channel.
            NumericUpDown Num(double value, double min, double max, decimal step, string key, double width)
            {
                var box = new NumericUpDown
                {
                    Minimum = (decimal)min,
                    Maximum = (decimal)max,
                    Increment = step,
                    Value = (decimal)value,
                    FormatString = "0.##",
                    Width = width,
                    FontSize = 10,
                    ShowButtonSpinner = false
                };
                box.ValueChanged += (_, _) =>
                {
                    if (!_loading && box.Value is { } v)
                    {
                        Run("roomcorrection.setBand", new JsonObject
                        {
                            ["channel"] = _channel, ["index"] = index, [key] = (double)v
                        });
                    }
                };
                return box;
            }
        }
        // Shows a placeholder when parametric mode has no bands.
        if (bands.Count == 0)
        {
            _bandRows.Children.Add(new TextBlock { Text = "No bands yet.", FontSize = 10 });
        }
    }

    private string DeviceName()
    {
        // Track 0 means the master track. A missing track or device falls back to the plain window
        // title.
        var device = _track == 0
            ? _vm.Session.Project.Master.FindDevice(_device)
            : _vm.Session.Project.FindTrack(_track)?.FindDevice(_device);
        return device?.Name ?? "Room Correction";
    }
}
