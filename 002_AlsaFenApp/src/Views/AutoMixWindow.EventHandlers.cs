/*
 * Event handlers for the Auto Mix window. Most of them send a named "automix.*" command to the
 * view model with a JSON argument object and then turn the JSON result into text on the status
 * line. Long-running commands are wrapped in Begin and End, with End in a finally block so it runs
 * with whatever result arrived, or null if the await threw. Handlers for control changes return
 * early while _building is set, so filling the controls in code sends no commands. Closing the
 * window stops two timers and unsubscribes from the session's Changed event.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    private void MarkProblems(bool clear)
    {
        // The sign of "markers" tells the two cases apart: 4 gives "4 problem markers in the
        // arrangement.", and -3 gives "3 problem markers taken away." A zero count falls into the
        // second branch. A null result, or one without "markers", shows the view model's InfoText.
        var result = _vm.Execute("automix.markProblems", clear ? new JsonObject { ["clear"] = true } : new JsonObject());
        _status.Text = result?["markers"] is { } markers
            ? (int)markers > 0 ? $"{(int)markers} problem markers in the arrangement." : $"{-(int)markers} problem markers taken away."
            : _vm.InfoText;
    }

    private void MarkProblems_Click(object? sender, RoutedEventArgs e) => MarkProblems(false);

    private void ClearProblems_Click(object? sender, RoutedEventArgs e) => MarkProblems(true);

    private void OnShown(object? sender, EventArgs e)
    {
        // The first time the window is used, the tour shows once the window is up.
        if (!_vm.Session.AutoMixTourSeen)
            if (Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
             {
                // The flag is set before the tour is posted, so later Shown events skip it.
                // Posting at Background priority lets the window finish appearing before the tour
                // at index 0 opens.
                _vm.Session.AutoMixTourSeen = true;
                Dispatcher.UIThread.Post(() => ShowTour(0), DispatcherPriority.Background);
            }
    }

    private async void ApplySuggest_Click(object? sender, RoutedEventArgs e) => await ApplyAllAsync();

    /// <summary>Build and measure every version in the queue, then show what came out.</summary>
    private async void Deliverables_Click(object? sender, RoutedEventArgs e)
    {
        Begin("Rendering and measuring the versions in the render queue…");
        // The result is declared outside the try so that End in the finally block can receive it.
        // It stays null if ExecuteAsync throws.
        JsonNode? result = null;
        try
        {
            result = await _vm.ExecuteAsync("automix.checkDeliverables", new JsonObject());
        }
        finally { End(result); }
        // Each job becomes one line, for example "Radio: -14 LUFS, true peak -1.2 dBTP, 185.5 s".
        // A missing lufs or truePeak prints as a dash. The seconds, over and ceiling fields are
        // cast with the null-forgiving operator, so each job is expected to carry them. "0.#"
        // rounds 185.46 to 185.5.
        if (result?["jobs"] is JsonArray jobs)
            _status.Text = string.Join("\n", jobs.OfType<JsonObject>().Select(j => $"{(string?)j["job"]}: " +
                $"{j["lufs"]?.ToString() ?? "—"} LUFS, true peak {j["truePeak"]?.ToString() ?? "—"} dBTP, " +
                $"{(double)j["seconds"]!:0.#} s" +
                $"{((bool)j["over"]! ? $" — over its ceiling ({(double)j["ceiling"]!:0.#} dBTP)" : "")}"));
    }

    private async void ExportStems_Click(object? sender, RoutedEventArgs e)
    {
        var folder = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Export Auto Mix Stems", AllowMultiple = false });
        // A cancelled picker, or a folder with no local file-system path, returns before anything
        // is rendered.
        if (folder.Count == 0 || folder[0].TryGetLocalPath() is not { } path) return;

        Begin("Rendering the stems…");
        JsonNode? result = null;
        try
        {
            result = await _vm.ExecuteAsync("automix.exportStems", new JsonObject { ["folder"] = path });
        }
        finally { End(result); }
        if (result?["files"] is JsonArray files)
            _status.Text = $"{files.Count} stems written to {path}.";
    }

    private async void QuickListen_Click(object? sender, RoutedEventArgs e)
    {
        Begin("Quick listen to the busiest part…");
        JsonNode? result = null;
        try
        {
            // The result goes only to End, and this handler sets no status text of its own.
            result = await _vm.ExecuteAsync("automix.analyzeQuick", new JsonObject());
        }
        finally { End(result); }
    }

    private async void ExportReport_Click(object? sender, RoutedEventArgs e)
    {
        var file = await TopLevel.GetTopLevel(this)!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Auto Mix Report",
            SuggestedFileName = $"{_vm.Session.ProjectName} — Auto Mix.html",
            DefaultExtension = ".html",
            FileTypeChoices = [new FilePickerFileType("Web page") { Patterns = ["*.html"] }],
        });
        // The report command runs only when a local path is available, and no status text is set
        // afterwards.
        if (file?.TryGetLocalPath() is { } path)
            _vm.Execute("automix.exportReport", new JsonObject { ["path"] = path });
    }

    private async void ExportJson_Click(object? sender, RoutedEventArgs e)
    {
        var file = await TopLevel.GetTopLevel(this)!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Auto Mix Analysis", SuggestedFileName = "Auto Mix.json", DefaultExtension = ".json",
            FileTypeChoices = [new FilePickerFileType("JSON") { Patterns = ["*.json"] }],
        });
        // The confirmation shows only the file name, and only when the command returned a non-null
        // result.
        if (file?.TryGetLocalPath() is { } path &&
            _vm.Execute("automix.exportJson", new JsonObject { ["path"] = path }) is not null)
            _status.Text = $"Analysis written to {Path.GetFileName(path)}.";
    }


    private async void CopyTodo_Click(object? sender, RoutedEventArgs e)
    {
        // The command gets a null argument, and the handler stops if there is no result or no
        // "text" string.
        var result = _vm.Execute("automix.todo", null);
        if (result is null || (string?)result["text"] is not { } todo) return;
        if (Clipboard is not null) await Clipboard.SetTextAsync(todo);
        _status.Text = "To-do list copied.";
    }

    private void Diagnose_Click(object? sender, RoutedEventArgs e) => ShowLog();

    private void Goal_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_building) return;
        // An empty box counts as 0, and the cast truncates the value. A score below 1 sends an
        // empty object instead of a score, and 3 sends {"score":3}.
        var score = (int)(_goal.Value ?? 0);
        _vm.Execute("automix.goal", score >= 1 ? new JsonObject { ["score"] = score } : new JsonObject());
    }

    private void Version_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Choosing "The Mix" sends an empty object, and any other entry is sent as the "job" name.
        if (!_building && _version.SelectedItem is string name)
            _vm.Execute("automix.hearVersion", name == "The Mix" ? new JsonObject() : new JsonObject { ["job"] = name });
    }

    private void ShowFrom_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_building || _showFrom.SelectedIndex < 0) return;
        // The selected index indexes ShowFromValues, and -1 (nothing selected) was filtered out
        // above. The cards are then rebuilt from the session's AutoMix state.
        _vm.Execute("automix.showFrom", new JsonObject { ["severity"] = ShowFromValues[_showFrom.SelectedIndex] });
        ShowCards(_vm.Session.AutoMix);
    }

    private void ShowCards_Click(object? sender, RoutedEventArgs e) => ShowTour(0);

    private void Preview_Click(object? sender, RoutedEventArgs e)
    {
        // The command asks for the opposite of the current preview flag, and the status then reads
        // the flag after the command has run. A matchDb of -1.5 prints as "−1.5 dB" with an
        // explicit sign, and 0 is left out.
        var result = _vm.Execute("automix.previewPlan", new JsonObject { ["on"] = !_vm.Session.PreviewingAutoMixPlan });
        _status.Text = result is null ? _vm.InfoText : _vm.Session.PreviewingAutoMixPlan
            ? $"Hearing the plan{(result?["matchDb"] is { } db && (double)db != 0 ? $", the Master {(double)db:+0.0;−0.0} dB to keep the loudness" : "")}. Apply to make it real."
            : "The mix again.";
        // The buttons are refreshed because their state depends on whether the plan is being
        // previewed.
        ShowButtons(_vm.Session.AutoMix);
    }

    private void ResetLearning_Click(object? sender, RoutedEventArgs e) => _vm.Execute("automix.resetLearning", null);

    /// <summary>What the Auto Mix makes of the bit of the song playing right now.</summary>
    private void LiveTick(object? sender, EventArgs e)
    {
        // When the session is disposed or the transport is stopped, the live text is cleared and
        // nothing is measured.
        if (_vm.Session.IsDisposed || !_vm.Session.GetTransportState().Playing) { _live.Text = ""; return; }
        var lufs = _vm.Session.AutoMixHeardAt(_vm.Session.GetTransportState().Beat);
        var peak = Math.Max(_vm.Master.MeterPeakLeft, _vm.Master.MeterPeakRight);
        // The louder channel's linear peak is converted to decibels, so 0.5 gives about -6.0 dBFS.
        // Peaks at or below 1e-6 (-120 dB) count as silence, and the peak part is then left off.
        var dbfs = peak > 1e-6 ? 20 * Math.Log10(peak) : double.NegativeInfinity;
        _live.Text = (lufs is { } l ? $"Here: {l:0.0} LUFS heard (target {_vm.Session.AutoMixTargetLufs:0.0})" : "Here: not analyzed") +
            (double.IsFinite(dbfs) ? $" · peak {dbfs:0.0} dBFS" : "");
    }
    /// <summary>
    /// Toggling playback starts the live timer that drives LiveTick.
    /// </summary>
    private void OnTogglePlaying(object? sender, EventArgs e) => _liveTimer.Start();

    private void Window_Closed(object? sender, EventArgs e)
    {
        _timer.Stop();
        _idle.Stop();
        // Unsubscribing stops the session from calling OnSessionChanged on a window that is
        // already closed.
        _vm.Session.Changed -= OnSessionChanged;
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Each tab button passes its Tab value to Show.
    /// </summary>
    private void SuggestionsTab_Click(object? sender, RoutedEventArgs e) => Show(Tab.Suggestions);

    private void PlanTab_Click(object? sender, RoutedEventArgs e) => Show(Tab.Plan);

    private void StageTab_Click(object? sender, RoutedEventArgs e) => Show(Tab.Stage);

    private void ToneTab_Click(object? sender, RoutedEventArgs e) => Show(Tab.Tone);

}
