/*
 * Shows one comparison line for two AutoMix history runs: it sends both selected indexes to the
 * view model's command and formats each measured value as an A → B pair.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    /// <summary>Two history runs side by side — the measured values of
    /// snapshot A and B.</summary>
    private void ShowComparison()
    {
        // With no selection in either list or fewer than two runs, the text is cleared and no
        // command runs.
        if (_compareA.SelectedIndex < 0 || _compareB.SelectedIndex < 0 || _vm.Session.AutoMixHistory.Count < 2)
        {
            _comparison.Text = "";
            return;
        }
        var result = _vm.Execute("automix.compareHistory", new JsonObject
        {
            ["a"] = _compareA.SelectedIndex,
            ["b"] = _compareB.SelectedIndex,
        });
        var data = result?["a"] as JsonObject;
        var datB = result?["b"] as JsonObject;
        // If either run object is missing, the previous text stays.
        if (data is null || datB is null)
        {
            return;
        }
        // A missing key shows "—". For example, lufs -14 and -12 gives "-14 → -12 LUFS".
        string Pair(string key, string unit) => (data[key]?.ToString() ?? "—") + " → "
            + (datB[key]?.ToString() ?? "—") + unit;
        _comparison.Text = $"Loudness {Pair("lufs", " LUFS")} · true peak {Pair("truePeak", " dBTP")} · "
            + $"range {Pair("lra", " LU")} · width {Pair("correlation", "")} · score {Pair("score", "")} "
            + $"· cards {Pair("cards", "")}";
    }
}
