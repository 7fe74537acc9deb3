/*
 * Builds a toolbar strip whose buttons each run one capture.* command through the main view model
 * and then read capture.state again to rewrite the status line. A DispatcherTimer repeats that
 * read every 500 ms while the panel is attached to the visual tree, and Dispose stops it. Argument
 * and invalid-operation errors from a command are shown in the status text instead of being thrown
 * on.
 */
using System;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// The Megasampler strip under the arrangement: the Master's last seconds are always kept
/// (<c>capture.*</c> commands); Freeze holds a snapshot, Insert puts it on the arrangement as one
/// undo step, Save writes it to a WAV file. The status line follows the capture twice a second.
/// </summary>
public sealed class MasterCapturePanel : Border, IDisposable
{
    private readonly MainViewModel _vm;
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) };
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public MasterCapturePanel(MainViewModel vm)
    {
        _vm = vm;
        Padding = new Thickness(4, 2);
        // The optional args function runs at click time, so Insert takes the transport beat at the
        // moment it is pressed, not when the panel was built.
        Button Command(string label, string command, Func<JsonObject?>? args = null)
        {
            var button = new Button { Content = label, Classes = { "tb" } };
            button.Click += (_, _) => { Run(command, args?.Invoke()); Refresh(); };
            return button;
        }
        var save = new Button { Content = "Save…", Classes = { "tb" } };
        save.Click += async (_, _) =>
        {
            // Without a top level or storage provider the handler returns before anything else,
            // including the Refresh below.
            if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
            var folders = await storage.OpenFolderPickerAsync(new() { Title = "Save Master Capture" });
            // Only the first picked folder with a local path is used, and the info text changes
            // only when capture.save returns a result; its path field names the written file.
            if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } folder
                && await _vm.ExecuteAsync("capture.save", Selection("folder", folder)) is { } saved)
                _vm.InfoText = "Saved the Master capture to " + (string?)saved["path"];
            Refresh();
        };
        Child = new DockPanel
        {
            Children =
            {
                new StackPanel
                {
                    // Insert sends from 0 to the frozen snapshot's duration (0 when nothing is
                    // frozen) plus start at the current beat; for example, a 12.5 s snapshot at
                    // beat 16 sends from 0, to 12.5, start 16.
                    Orientation = Orientation.Horizontal, Spacing = 3, [DockPanel.DockProperty] = Dock.Left,
                    Children =
                    {
                        new TextBlock { Text = "Megasampler", VerticalAlignment = VerticalAlignment.Center, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                        Command("Start", "capture.start"), Command("Pause", "capture.stop"), Command("Freeze", "capture.freeze"),
                        Command("Follow", "capture.follow"), Command("Insert", "capture.insert", () => Selection("start", _vm.Session.GetTransportState().Beat)), save, Command("Clear", "capture.clear"),
                    },
                },
                _status,
            },
        };
        _poll.Tick += (_, _) => Refresh();
        // The immediate Refresh fills the status before the first tick, and polling runs only
        // while the panel is attached.
        AttachedToVisualTree += (_, _) => { Refresh(); _poll.Start(); };
        DetachedFromVisualTree += (_, _) => _poll.Stop();
    }

    /// <summary>The whole frozen snapshot in seconds, with one more argument.</summary>
    private JsonObject Selection(string name, JsonNode value) =>
        new() { ["from"] = 0, ["to"] = _vm.Session.MasterRecorder.Frozen?.Duration ?? 0, [name] = value };

    private JsonNode? Run(string command, JsonObject? args = null)
    {
        try { return _vm.Execute(command, args); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            _status.Text = ex.Message;
            return null;
        }
    }

    private void Refresh()
    {
        // A panel that is not effectively visible makes no capture.state call, so the timer does
        // no command work while the strip is hidden.
        if (!IsEffectivelyVisible) return;
        // When the state call fails or returns something other than an object, the old text stays;
        // after a Run failure that text is the error message.
        if (Run("capture.state") is not JsonObject state) return;
        bool running = state["running"]?.GetValue<bool>() ?? false, frozen = state["frozen"]?.GetValue<bool>() ?? false;
        _status.Text = (running ? $"Keeping the last {(double?)state["seconds"]:0.0} s of the Master" : "Paused")
                       + (frozen ? " · frozen snapshot ready" : "");
    }

    public void Dispose() => _poll.Stop();
}
