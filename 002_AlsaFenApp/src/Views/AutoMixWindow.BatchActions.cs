using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.App.Views;

/// <summary>The card list's batch actions: fix the safe suggestions, accept a kind, take fixes back.</summary>
public sealed partial class AutoMixWindow
{
    /// <summary>Accept every safe suggestion in one step, then a new render; the score before and after.</summary>
    private async Task FixSafeAsync()
    {
        Begin("Accepting the safe suggestions and checking on a new render…");
        JsonNode? result = null;
        try { result = await _vm.ExecuteAsync("automix.fixSafe", new JsonObject()); }
        finally { End(result); }
        if (result?["scoreBefore"] is JsonNode before && result["scoreAfter"] is JsonNode after)
            _status.Text = $"Fixed {(int?)result["accepted"] ?? 0} safe suggestions: score {(int)before} → {(int)after}.";
    }

    /// <summary>The kinds on the list, each with its count; choosing one accepts them all.</summary>
    private Task AcceptByKindAsync(Control anchor)
    {
        var items = _vm.Session.AutoMixKindsOnList.Select(k =>
        {
            var item = new MenuItem { Header = $"{k.Kind} ({k.Count})", Name = $"AutoMixAcceptKind:{k.Kind}" };
            item.Click += async (_, _) => await AcceptKindAsync(k.Kind);
            return (object)item;
        }).ToList();
        if (items.Count == 0) _status.Text = "No suggestion to accept.";
        else new ContextMenu { ItemsSource = items }.Open(anchor);
        return Task.CompletedTask;
    }

    /// <summary>Take accepted fixes back by their places in the accepted list: one step, then a new render.</summary>
    private async Task WithdrawAsync(IReadOnlyList<int> indices)
    {
        if (indices.Count == 0) return;
        Begin("Taking the fixes back and checking on a new render…");
        JsonNode? result = null;
        try
        {
            result = await _vm.ExecuteAsync("automix.withdraw", new JsonObject
            {
                ["indices"] = new JsonArray(indices.Select(i => (JsonNode?)i).ToArray()),
            });
        }
        finally
        {
            _withdrawPicked.Clear();
            End(result);
        }
        if (result?["withdrawn"] is JsonArray withdrawn)
            _status.Text = $"Took back {withdrawn.Count} fix{(withdrawn.Count == 1 ? "" : "es")}.";
    }

    /// <summary>The card's first fix on every card of its kind: one Undo step, one render after them all.</summary>
    private async Task AcceptLikeAsync(string findingId)
    {
        Begin("Applying the fix to every card like this one and checking on a new render…");
        JsonNode? result = null;
        try { result = await _vm.ExecuteAsync("automix.acceptLike", new JsonObject { ["id"] = findingId }); }
        finally { End(result); }
        if ((int?)result?["accepted"] is { } accepted)
            _status.Text = $"Accepted {accepted} suggestion{(accepted == 1 ? "" : "s")} like this one.";
    }

    /// <summary>Write, change or (empty) remove the note on a suggestion; it is kept with the project.</summary>
    private async Task EditNoteAsync(string findingId, string? current)
    {
        var text = await TextPrompt.ShowAsync(this, "Note on the Suggestion", "Note", current ?? "");
        if (text is null) return;
        var args = new JsonObject { ["id"] = findingId };
        if (!string.IsNullOrWhiteSpace(text)) args["note"] = text.Trim();
        if (_vm.Execute("automix.setNote", args) is null) _status.Text = _vm.InfoText;
        ShowCards(_vm.Session.AutoMix);
    }

    /// <summary>The evidence behind a suggestion: what its kind means, why it was found, why each fix.</summary>
    private void ShowEvidence(AutoMixFinding finding, Control anchor)
    {
        var lines = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(8), MaxWidth = 420, Name = "AutoMixEvidence" };
        TextBlock Line(string text) => new() { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 10 };
        lines.Children.Add(Line(AlsaFen.Core.DawSession.KindHelp.GetValueOrDefault(finding.Kind, finding.Kind.ToString())));
        lines.Children.Add(Line($"Found: {finding.Why} (severity {finding.Severity:0.00})."));
        var names = finding.Tracks.Select(id => _vm.Session.Project.FindTrack(id)?.Name).OfType<string>().ToList();
        if (names.Count > 0) lines.Children.Add(Line("Tracks: " + string.Join(", ", names) + "."));
        foreach (var fix in finding.Fixes) lines.Children.Add(Line($"{fix.Label}: {fix.Why}"));
        new Flyout { Placement = Avalonia.Controls.PlacementMode.Bottom, Content = lines }.ShowAt(anchor);
    }

    /// <summary>A wrapping line of the track story.</summary>
    private TextBlock Wrap(string text)
    {
        var line = Value(text);
        line.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        line.TextTrimming = Avalonia.Media.TextTrimming.None;
        return line;
    }

    /// <summary>Hear the track without its devices, matched to the same loudness (a short render
    /// measures it), or with them again.</summary>
    private async Task ToggleBypassAsync(ulong trackId, bool on)
    {
        if (!on)
        {
            if (_storyBypassed) _vm.Execute("automix.bypassTrack", new JsonObject());
            _storyBypassed = false;
            return;
        }
        _status.Text = "Measuring the track with and without its devices…";
        var m = await _vm.ExecuteAsync("automix.bypassTrackMatched", new JsonObject { ["trackId"] = trackId });
        _storyBypassed = m is not null;
        _status.Text = m?["matchDb"] is { } db
            ? $"Without its devices, {(double)db:+0.0;−0.0;0} dB to keep the loudness."
            : _vm.InfoText;
    }

    /// <summary>Hear only these tracks (playback only, nothing changes); an empty list — the whole mix.</summary>
    private void HearOnly(IReadOnlyList<ulong> tracks) =>
        _vm.Execute("mixspace.soloArea", new JsonObject { ["trackIds"] = new JsonArray(tracks.Select(id => (JsonNode?)id).ToArray()) });
}

/// <summary>Where in the song a suggestion's tracks sound together: the stretches (beats) on a strip
/// from the start to the song's end; a click moves the playhead there.</summary>
internal sealed class AutoMixStretchStrip : Control
{
    private readonly AlsaFen.App.ViewModels.MainViewModel _vm;
    private readonly IReadOnlyList<(double Start, double End)> _stretches;
    private readonly double _end;

    public AutoMixStretchStrip(AlsaFen.App.ViewModels.MainViewModel vm, IReadOnlyList<(double Start, double End)> stretches, double end)
    {
        _vm = vm;
        _stretches = stretches;
        // The strip spans the song: the mastering end, else the last stretch.
        _end = end > 0 ? end : stretches.Count > 0 ? stretches.Max(s => s.End) : 1;
        Height = 10;
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
    }

    public override void Render(Avalonia.Media.DrawingContext ctx)
    {
        var w = Bounds.Width;
        ctx.FillRectangle(new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(40, 128, 128, 128)), new Avalonia.Rect(Bounds.Size));
        var fill = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(200, 90, 160, 240));
        foreach (var (start, end) in _stretches)
        {
            var x0 = Math.Clamp(start / _end, 0, 1) * w;
            var x1 = Math.Clamp(end / _end, 0, 1) * w;
            ctx.FillRectangle(fill, new Avalonia.Rect(x0, 0, Math.Max(1, x1 - x0), Bounds.Height));
        }
    }

    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var beat = Math.Clamp(e.GetPosition(this).X / Math.Max(1, Bounds.Width), 0, 1) * _end;
        // A click inside a stretch goes to its start, so the playhead lands where they meet.
        var hit = _stretches.FirstOrDefault(s => beat >= s.Start && beat <= s.End);
        _vm.Execute("transport.locate", new JsonObject { ["beat"] = hit == default ? beat : hit.Start });
        e.Handled = true;
    }
}
