using System;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// File ▸ Export Audio: renders the stereo Master of the whole song or the loop to a WAV, AIFF or
/// FLAC file (<c>project.exportAudio</c>), optionally normalized, and reports the result.
/// </summary>
public sealed class AudioExportWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Index 1 means Loop; Range() relies on this order.
    /// </summary>
    private readonly ComboBox _range = new() { ItemsSource = new[] { "Whole song", "Loop" }, SelectedIndex = 0, Width = 160 };
    /// <summary>
    /// ExportAsync maps 1 to aiff, 2 to flac, and anything else to wav, so the order here must
    /// match.
    /// </summary>
    private readonly ComboBox _format = new() { ItemsSource = new[] { "WAV", "AIFF", "FLAC" }, SelectedIndex = 0, Width = 160 };
    /// <summary>
    /// ExportAsync maps 1 to "peak", 2 to "loudness", and anything else to "none".
    /// </summary>
    private readonly ComboBox _normalize = new() { ItemsSource = new[] { "None", "Peak (−1 dBTP)", "Loudness (−14 LUFS)" }, SelectedIndex = 0, Width = 160 };
    private readonly CheckBox _realtime = new() { Content = "Render at playback speed" };
    private readonly CheckBox _analyze = new() { Content = "Measure loudness", IsChecked = true };
    private readonly TextBlock _status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly Button _export = new() { Content = "Export…", IsDefault = true, MinWidth = 90 };

    private AudioExportWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = "Export Audio";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        static Control Row(string label, Control control) => new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { new TextBlock { Text = label, Width = 90, VerticalAlignment = VerticalAlignment.Center }, control },
        };
        var close = new Button { Content = "Close", MinWidth = 90 };
        close.Click += (_, _) => Close();
        _export.Click += async (_, _) => await ExportAsync();
        Content = new StackPanel
        {
            Margin = new Thickness(14), Spacing = 8,
            Children =
            {
                Row("Range", _range), Row("Format", _format), Row("Normalize", _normalize), _realtime, _analyze, _status,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { _export, close } },
            },
        };
    }

    public static AudioExportWindow ShowFor(Window owner, MainViewModel vm)
    {
        var window = new AudioExportWindow(vm);
        window.Show(owner);
        return window;
    }

    /// <summary>The beats to render: the loop, or from 0 to the end of the last clip (at least a bar).</summary>
    private (double Start, double End) Range()
    {
        if (_range.SelectedIndex == 1) return (_vm.Timeline.Loop.Start, _vm.Timeline.Loop.End);
        // DefaultIfEmpty(0) keeps Max from throwing when there are no clips. With the one-bar
        // minimum, an empty 4/4 song renders beats 0 to 4.
        var end = _vm.Session.Project.Tracks.SelectMany(t => t.Clips).Select(c => c.End).DefaultIfEmpty(0).Max();
        return (0, Math.Max(end, _vm.Timeline.Signature.BeatsPerBar));
    }

    private async System.Threading.Tasks.Task ExportAsync()
    {
        var extension = _format.SelectedIndex switch { 1 => "aiff", 2 => "flac", _ => "wav" };
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Audio",
            SuggestedFileName = (_vm.Session.ProjectName ?? "Song") + "." + extension,
            DefaultExtension = extension,
        });
        // A cancelled picker or a file with no local path ends here without exporting.
        if (file?.TryGetLocalPath() is not { } path) return;
        var (start, end) = Range();
        var args = new JsonObject
        {
            ["path"] = path, ["start"] = start, ["end"] = end, ["format"] = extension,
            ["realtime"] = _realtime.IsChecked == true, ["analyze"] = _analyze.IsChecked == true,
            ["normalize"] = _normalize.SelectedIndex switch { 1 => "peak", 2 => "loudness", _ => "none" },
        };
        // The button stays disabled while rendering so a second export cannot start; finally
        // re-enables it, even after a failure.
        _export.IsEnabled = false;
        _status.Text = "Rendering…";
        try
        {
            var result = await _vm.ExecuteAsync("project.exportAudio", args);
            // A null result reads as unfinished. The LUFS reading is appended only when the
            // response carries loudness.integrated.
            _status.Text = result is null ? "The export did not finish." : "Exported to " + path
                + (result["loudness"]?["integrated"] is { } lufs ? $" · {lufs.GetValue<double>():0.0} LUFS" : "");
        }
        catch (Exception ex)
        {
            _status.Text = "Export failed: " + ex.Message;
        }
        finally
        {
            _export.IsEnabled = true;
        }
    }
}
