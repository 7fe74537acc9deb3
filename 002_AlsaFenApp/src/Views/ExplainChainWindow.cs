/*
 * Shows a non-modal Avalonia window that has the session render a chain offline and lists how much
 * each device, or each track under the Master, changes the sound or a chosen band. Two combo boxes
 * pick the chain and an optional band. Explain runs ExplainAsync, which awaits the session's
 * ExplainChainAsync or ExplainBandAsync and stores the result. ShowRows then rebuilds the rows
 * from whichever stored result matches the current selection. Session.Changed refreshes the target
 * list and redraws. Closing unhooks that handler, cancels any running explain and stops any
 * Listen, and ShowFor reuses an open window for the same view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.App.Views;

/// <summary>
/// Explain Chain: renders the loop (or four bars from the play position) offline,
/// cutting the chain before/after each device, and shows who changed what. Non-modal.
/// </summary>
public sealed class ExplainChainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly ComboBox _target;
    private readonly ComboBox _band;
    private readonly Button _explain;
    private readonly Button _cancel;
    private readonly ProgressBar _progress;
    private readonly StackPanel _rows;
    private readonly TextBlock _status;
    /// <summary>
    /// Set only while FillTargets replaces the target list, so both SelectionChanged handlers
    /// ignore the selection changes made by code rather than by the user.
    /// </summary>
    private bool _refreshing;

    /// <summary>The last per-device result (tests).</summary>
    public ExplainChainResult? Result { get; private set; }
    /// <summary>The last band X-ray (tests).</summary>
    public ExplainBandResult? BandResult { get; private set; }
    /// <summary>The running explain (tests may await it).</summary>
    public Task? Running { get; private set; }

    private ExplainChainWindow(MainViewModel vm, ulong trackId)
    {
        _vm = vm;
        Title = "Explain Chain";
        Width = 640; Height = 440; MinWidth = 400; MinHeight = 260;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        _target = new ComboBox { Name = "ExplainTarget", MinWidth = 150 };
        _target.Classes.Add("field");
        _band = new ComboBox { Name = "ExplainBand", MinWidth = 190 };
        _band.Classes.Add("field");
        ToolTip.SetTip(_target, "The chain to explain: a track's devices or the Master's");
        ToolTip.SetTip(_band, "Ask who fills a band: the devices of the track, or the tracks under the Master (each muted in turn)");
        // Index 0 is BandChoice(null), the per-device view; entries 1 to 6 carry bands 0 to 5,
        // which index AutoMixBands.Names and Ranges.
        _band.ItemsSource = new[] { new BandChoice(null) }
            .Concat(Enumerable.Range(0, 6).Select(b => new BandChoice(b))).ToList();
        _band.SelectedIndex = 0;
        FillTargets(trackId);
        _target.SelectionChanged += (_, _) =>
        {
            // A user-chosen chain drops both stored results, so rows for the previous chain cannot
            // reappear when it is selected again.
            if (!_refreshing) { Result = null; BandResult = null; StopListen(); ShowRows(); }
        };
        // A band choice goes through BandChosen, which may start a render instead of only
        // redrawing.
        _band.SelectionChanged += (_, _) => { if (!_refreshing) BandChosen(); };
        _explain = new Button { Name = "ExplainRun", Content = "Explain" };
        _explain.Classes.Add("tb");
        ToolTip.SetTip(_explain, "Render the loop (or 4 bars from the play position) offline and compare; the project does not change");
        _explain.Click += (_, _) => Explain();
        _cancel = new Button { Name = "ExplainCancel", Content = "Cancel", IsVisible = false };
        _cancel.Classes.Add("tb");
        // Cancellation goes through the command; ExplainAsync's OperationCanceledException handler
        // then shows "Cancelled." and restores the buttons.
        _cancel.Click += (_, _) => vm.Execute("device.cancelExplain");
        _progress = new ProgressBar
        {
            Name = "ExplainProgress", Minimum = 0, Maximum = 1, Height = 6, MinHeight = 6,
            Width = 120, IsVisible = false, VerticalAlignment = VerticalAlignment.Center
        };
        _rows = new StackPanel { Name = "ExplainRows", Spacing = 4 };
        _status = new TextBlock
        {
            Name = "ExplainStatus", Opacity = 0.7, TextWrapping = TextWrapping.Wrap
        };
        var header = new WrapPanel { ItemSpacing = 8, LineSpacing = 4, Children = { _target, _band, _explain, _cancel, _progress } };
        DockPanel.SetDock(header, Dock.Top);
        _status.Margin = new Thickness(0, 8, 0, 0);
        DockPanel.SetDock(_status, Dock.Bottom);
        var scroll = new ScrollViewer
        {
            Content = _rows, Margin = new Thickness(0, 8, 0, 0),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        Content = new DockPanel { Margin = new Thickness(12), Children = { header, _status, scroll } };
        // Subscribed here and removed in Closed, so the session does not keep calling into a
        // closed window.
        vm.Session.Changed += Changed;
        Closed += (_, _) =>
        {
            vm.Session.Changed -= Changed;
            vm.Session.CancelExplain();
            StopListen();
        };
        // With no result yet, this fills the status with the "Press Explain" prompt.
        ShowRows();
    }

    /// <summary>The targeted chain (0 = the Master), whatever the control says.</summary>
    public ulong TargetId => (_target.SelectedItem as TargetChoice)?.TrackId ?? 0;

    /// <summary>The chosen band, if any.</summary>
    public int? Band => (_band.SelectedItem as BandChoice)?.Band;

    private sealed record TargetChoice(ulong TrackId, string Name)
    {
        public override string ToString() => Name;
    }

    private sealed record BandChoice(int? Band)
    {
        public override string ToString() => Band is int b ? $"{AutoMixBands.Names[b]} ({AutoMixBands.Ranges[b]})" : "What each device does";
    }

    /// <summary>
    /// Rebuilds the list as Master first, then the project's tracks in project order. It selects
    /// the entry whose id matches, or falls back to Master: if the selected track 7 was removed,
    /// Master becomes the target.
    /// </summary>
    private void FillTargets(ulong select)
    {
        _refreshing = true;
        try
        {
            var items = new[] { new TargetChoice(0, "Master") }
                .Concat(_vm.Session.Project.Tracks.Select(t => new TargetChoice(t.Id, t.Name))).ToList();
            _target.ItemsSource = items;
            _target.SelectedItem = items.FirstOrDefault(c => c.TrackId == select) ?? items[0];
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// Skips Master at index 0 and compares (Id, Name) pairs with the project. The list is rebuilt
    /// only on an add, remove, rename or reorder, so other edits leave the combo box untouched.
    /// While a run is in flight the redraw waits for the end of ExplainAsync.
    /// </summary>
    private void Changed(object? sender, EventArgs e)
    {
        // Track added/removed/renamed → refresh the target list (keep the selection).
        var current = _vm.Session.Project.Tracks.Select(t => (t.Id, t.Name)).ToList();
        if (_target.ItemsSource is not List<TargetChoice> items
            || !items.Skip(1).Select(c => (c.TrackId, c.Name)).SequenceEqual(current))
            FillTargets(TargetId);
        // A graph edit makes the last result stale: redraw the rows.
        if (Running == null) ShowRows();
    }

    /// <summary>Stops a running Listen, if any.</summary>
    private void StopListen()
    {
        // Sends on=false for the device currently being listened to, which turns that Listen off
        // through the same command that turns it on.
        if (_vm.Session.ExplainListen is { } l)
            _vm.Execute("device.explainListen", new JsonObject
            {
                ["trackId"] = l.TrackId, ["deviceId"] = l.DeviceId, ["on"] = false
            });
    }

    /// <summary>
    /// The Master's band view needs ExplainBandAsync, so choosing a band there always renders. A
    /// track reuses a per-device result already held for the same track, because ShowRows derives
    /// the band view from it. Explain does nothing while a run is active.
    /// </summary>
    private void BandChosen()
    {
        BandResult = null;
        if (Band == null) { ShowRows(); return; }
        // A band needs a result for this chain: per-device one (reused) or a fresh X-ray.
        if (TargetId == 0 || Result == null || Result.TrackId != TargetId) Explain();
        else ShowRows();
    }

    /// <summary>Renders the loop offline with the chain cut after each device (nothing
    /// chosen, or a track: the per-device analysis), or the band X-ray of the Master.</summary>
    public void Explain()
    {
        // ExplainAsync runs synchronously up to its first await. If it has already finished,
        // Running stays null. Otherwise Running holds the task, so later calls and ShowFor's
        // explain flag do nothing until it ends.
        if (Running == null) { var t = ExplainAsync(); Running = t.IsCompleted ? null : t; }
    }

    private async Task ExplainAsync()
    {
        var session = _vm.Session;
        // Both values are read once, so changing the combo boxes mid-render does not change what
        // is rendered or how the result is labelled.
        var track = TargetId;
        // Capture the selection: the banner would otherwise describe whatever the combo shows later.
        int? band = Band;
        _explain.IsEnabled = false;
        _cancel.IsVisible = true;
        _progress.IsVisible = true;
        _progress.Value = 0;
        _status.Text = "Rendering…";
        // Reports arriving after Running was cleared in the finally block are ignored, so they
        // cannot move a hidden bar.
        var progress = new Progress<double>(v => { if (Running != null) _progress.Value = v; });
        try
        {
            // End a running Listen before rendering.
            StopListen();
            // A band X-ray is requested only for the Master with a band chosen. Every other case
            // runs the per-device analysis, even when a band is chosen for a track.
            if (band is int b && track == 0)
                BandResult = await session.ExplainBandAsync(b, track, progress: progress);
            else
            {
                Result = await session.ExplainChainAsync(track, progress: progress);
                // Clearing the X-ray after a per-device run keeps ShowRows from preferring an
                // older band result.
                BandResult = null;
            }
            // An empty status marks success. Exceptions of any type not listed in the filter below
            // are not caught here and leave the Running task faulted.
            _status.Text = "";
        }
        catch (OperationCanceledException) { _status.Text = "Cancelled."; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or System.IO.IOException or UnauthorizedAccessException or Engine.EngineException)
        { _status.Text = ex.Message; }
        finally
        {
            // Runs on success, cancellation and error alike, so the Explain button is always
            // re-enabled and the Cancel button and progress bar hidden.
            Running = null;
            _explain.IsEnabled = true;
            _cancel.IsVisible = false;
            _progress.IsVisible = false;
        }
        // A null/empty status means a result was shown (the rows hold the text); anything
        // else is a message worth keeping.
        ShowRows(keepStatus: !string.IsNullOrEmpty(_status.Text));
    }

    private void ShowRows(bool keepStatus = false)
    {
        _rows.Children.Clear();
        var track = TargetId;
        // A stored result counts only if it was made for the chain now selected. Otherwise the
        // view falls back to the prompt.
        var result = Result is { } r && r.TrackId == track ? r : null;
        if (Band is int band)
        {
            // The band run's own result, or the X-ray derived from the per-device run.
            var culprits = BandResult is { } existing && existing.TrackId == track && existing.Band == band
                ? existing.Culprits : result is { } per && track != 0 ? ExplainCards.Culprits(per, band) : null;
            if (culprits == null)
            {
                if (!keepStatus) _status.Text = "Press Explain to render and see who fills this band.";
                return;
            }
            // The largest absolute LowersDb among significant culprits gets a full bar. With -6
            // and -3 dB the bars are 1.0 and 0.5. The 1e-9 floor avoids dividing by zero when
            // nothing is significant.
            var max = Math.Max(1e-9, culprits.Where(c => c.Significant).Select(c => Math.Abs(c.LowersDb)).DefaultIfEmpty(0).Max());
            // A device card is passed only for a track chain, so rows for tracks under the Master
            // get no Fix or Listen buttons.
            foreach (var c in culprits)
                _rows.Children.Add(Row("ExplainCulprit", c, c.Name, c.Text(band), c.Significant ? Math.Abs(c.LowersDb) / max : 0,
                    track == 0 ? null : result?.Cards.FirstOrDefault(x => x.DeviceId == c.Id)));
            if (!keepStatus)
                // Say aloud what was skipped: a band driven by a skipped track looks empty otherwise.
                _status.Text = $"{AutoMixBands.Names[band]}: who lowers it most when taken out comes first"
                    + (BandResult is { } xr && xr.TrackId == track && xr.Skipped.Count > 0 ? $" · {xr.Skipped.Count} track(s) not measured" : "")
                    + Range(BandResult?.From ?? result?.From, BandResult?.To ?? result?.To);
            return;
        }
        if (result == null)
        {
            if (!keepStatus) _status.Text = "Press Explain: the loop (or four bars from the play position) is rendered offline with the chain cut after each device.";
            return;
        }
        // Max over nullable values gives null for an empty list, which becomes 0 and then 1e-9.
        // Influences 0.2 and 0.8 give bars of 0.25 and 1.0.
        var max2 = Math.Max(1e-9, result.Cards.Max(c => (double?)c.Influence) ?? 0);
        foreach (var c in result.Cards)
        {
            _rows.Children.Add(Row("ExplainCard", c, c.Name, c.Text, c.Influence / max2, c));
        }
        if (!keepStatus)
            _status.Text = (result.Cards.Count == 0 ? "No devices in this chain."
                : $"{result.Cards.Count} device(s) · {result.Renders} renders in {result.RenderSeconds:0.0} s")
                + Range(result.From, result.To) + (result.Notes.Count > 0 ? " · " + string.Join(" ", result.Notes) : "");
    }

    /// <summary>Bars of the rendered span.</summary>
    private string Range(double? from, double? to)
    {
        // From and to are in beats. With 4 beats per bar, 16 to 32 gives bar 5 to bar 8. The end
        // never precedes the start, so 16 to 16 gives 5–5, and the 1e-9 terms absorb rounding just
        // below or above a bar line.
        if (from == null || to == null) return "";
        double beats = _vm.Session.Project.TimeSignature.BeatsPerBar;
        return $" · bars {Math.Floor(from.Value / beats + 1e-9) + 1:0}–{Math.Max(Math.Floor(from.Value / beats + 1e-9) + 1, Math.Ceiling(to.Value / beats - 1e-9)):0}";
    }

    private Control Row(string name, object tag, string title, string text, double share, ExplainCard? device)
    {
        // Docked buttons are added before the text stack so that the stack, as the DockPanel's
        // last child, fills the space left of them.
        var row = new DockPanel { Name = name, Tag = tag };
        // Buttons appear only for cards in the Changes or NoChange state.
        if (device is { State: ExplainCardState.Changes or ExplainCardState.NoChange } card)
        {
            // Captured when the row is built, so a click acts on the chain the row describes even
            // if the combo box has moved since.
            ulong track = TargetId;
            if (card.Fix is { } fix)
            {
                // Bypass, not remove: one Undo step, nothing left to wire, reversible.
                var btn = new Button { Name = "ExplainFix", Content = fix.Label, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Tag = card };
                btn.Classes.Add("tb");
                ToolTip.SetTip(btn, "Turn the device off (one Undo step)");
                // Any Listen is stopped first, then the device is bypassed as one command.
                btn.Click += (_, _) => { StopListen(); _vm.Execute("device.setBypass", new JsonObject { ["trackId"] = track, ["deviceId"] = card.DeviceId, ["bypass"] = true }); };
                DockPanel.SetDock(btn, Dock.Right);
                row.Children.Add(btn);
            }
            // Listen: hear the chain without this device, as loud as with it. For playback
            // only — nothing in the project changes, no Undo step is recorded.
            var listening = _vm.Session.ExplainListen;
            // The toggle starts checked only when the session's current Listen is this device on
            // this chain.
            bool onListen = listening != null && listening.TrackId == track && listening.DeviceId == card.DeviceId;
            var listen = new ToggleButton { Name = "ExplainListen", Content = "Listen", Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, IsChecked = onListen, Tag = card };
            listen.Classes.Add("tb");
            ToolTip.SetTip(listen, "Hear the chain without this device, as loud as with it; for playback only — no Undo step, ends when playback stops");
            listen.Click += (_, _) =>
            {
                _vm.Execute("device.explainListen", new JsonObject
                {
                    ["trackId"] = track, ["deviceId"] = card.DeviceId, ["on"] = listen.IsChecked == true
                });
                // The level could not be matched: tell the user.
                if (_vm.Session.ExplainListen is { Matched: false } l && l.DeviceId == card.DeviceId)
                    _vm.InfoText = "Listen: the level is not matched (explain the chain again, or the fader is automated).";
            };
            DockPanel.SetDock(listen, Dock.Right);
            row.Children.Add(listen);
        }
        var bar = new Border
        {
            Name = "ExplainInfluence", Width = Math.Round(60.0 * Math.Clamp(share, 0.0, 1.0)), Height = 4, CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 3, 0, 0)
        };
        bar.Bind(Border.BackgroundProperty, this.GetResourceObservable("Nd.Brush.Accent"));
        var head = new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeight.SemiBold };
        var body = new TextBlock
        {
            Name = "ExplainText", Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.85
        };
        row.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { head, body, bar } });
        var holder = new Border { Padding = new Thickness(8, 5), CornerRadius = new CornerRadius(3), Child = row };
        holder.Bind(Border.BackgroundProperty, this.GetResourceObservable("Nd.Brush.Field"));
        return holder;
    }

    /// <summary>
    /// Shows the single window for this session, focusing the existing one otherwise;
    /// <paramref name="trackId"/>, when given, picks the target chain (an existing window is
    /// repointed to it); <paramref name="explain"/> starts the render the moment the window is up.
    /// </summary>
    public static ExplainChainWindow ShowFor(Window owner, MainViewModel vm, ulong? trackId = null, bool explain = false)
    {
        // An explicit trackId wins, then the session's selected track, then the Master as 0.
        ulong track = trackId ?? vm.Session.SelectedTrackId ?? 0;
        // Among the owner's windows, only one whose view model is this same instance is reused.
        var existing = owner.OwnedWindows.OfType<ExplainChainWindow>().FirstOrDefault(w => ReferenceEquals(w._vm, vm));
        if (existing == null)
        {
            existing = new ExplainChainWindow(vm, track);
            existing.Show(owner);
        }
        else
        {
            // An open window is repointed only when a trackId was passed and differs. FillTargets
            // suppresses the selection handler, so stored results stay, and ShowRows filters them
            // by track.
            if (trackId.HasValue && existing.TargetId != track) { existing.FillTargets(track); existing.ShowRows(); }
            existing.Activate();
        }
        // A render already in progress is left running rather than restarted.
        if (explain && existing.Running == null) existing.Explain();
        return existing;
    }
}
