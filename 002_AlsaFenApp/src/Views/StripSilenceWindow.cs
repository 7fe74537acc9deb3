using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Commands;

namespace AlsaFen.App.Views;

/// <summary>
/// Strip Silence dialog: parameters, a preview of the clip's waveform with the
/// threshold editable by dragging it, and how much of the clip would be kept.
/// The values are the User Settings, so the dialog opens with the last ones and
/// keeps them for the next session.
/// </summary>
public sealed class StripSilenceWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly ulong _trackId, _clipId;
    private readonly List<(ulong Track, ulong Clip)> _clips;
    private StripSilenceOptions _options;
    private readonly SilencePreview _preview = new() { Height = 120, Name = "SilencePreview" };
    private readonly TextBlock _status = new() { FontSize = 10, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Name = "SilenceStatus" };
    private DragNumberBox _threshold = null!;

    private StripSilenceWindow(
        MainViewModel vm,
        ulong trackId,
        ulong clipId,
        string clipName,
        IReadOnlyList<(ulong Track, ulong Clip)> clips)
    {
        _vm = vm;
        _trackId = trackId;
        _clipId = clipId;
        // The clicked one is always in: acting over the whole selection, the
        // dialog stays anchored on the clip it was opened from.
        _clips = clips.Contains((trackId, clipId)) ? [.. clips] : [(trackId, clipId)];
        // Without saved settings the defaults of StripSilenceOptions are used.
        _options = vm.Settings.StripSilence ?? new StripSilenceOptions();

        Title = _clips.Count > 1 ? "Strip Silence — " + _clips.Count + " clips" : "Strip Silence — " + clipName;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        // The drag changes only the threshold: the other values keep the form's.
        _preview.ThresholdDragged += db =>
        {
            // Whole dB within the range of the threshold box, so the dragged value matches what
            // the box can show and set.
            db = Math.Round(Math.Clamp(db, -96, 0));
            // The preview is created before _threshold, and _threshold is still null until its box
            // is built below, hence the guard.
            if (_threshold != null) _threshold.Value = db;
            Set(_options with { ThresholdDb = db });
        };

        _threshold = Number("SilenceThreshold", -96, 0, _options.ThresholdDb, v => $"{v:0} dB", v => Set(_options with { ThresholdDb = v }), 1);
        AlsaFen.App.Infrastructure.Hint.SetText(_threshold, "Peaks below this level count as silence.");
        var minSilence = Number("SilenceMin", 10, 5000, _options.MinSilenceMs, Ms, v => Set(_options with { MinSilenceMs = v }), 10);
        AlsaFen.App.Infrastructure.Hint.SetText(minSilence, "Shorter quiet parts (pauses between words or notes) stay.");
        var minSound = Number("SilenceMinSound", 0, 1000, _options.MinSoundMs, Ms, v => Set(_options with { MinSoundMs = v }), 5);
        AlsaFen.App.Infrastructure.Hint.SetText(minSound, "Shorter sounds above the threshold (clicks, breaths) are removed too.");
        var preRoll = Number("SilencePreRoll", 0, 500, _options.PreRollMs, Ms, v => Set(_options with { PreRollMs = v }), 1);
        AlsaFen.App.Infrastructure.Hint.SetText(preRoll, "Audio kept before each sound, so soft attacks are not cut.");
        var postRoll = Number("SilencePostRoll", 0, 2000, _options.PostRollMs, Ms, v => Set(_options with { PostRollMs = v }), 5);
        AlsaFen.App.Infrastructure.Hint.SetText(postRoll, "Audio kept after each sound, so tails and reverb fade out.");
        var fade = Number("SilenceFade", 0, 200, _options.FadeMs, Ms, v => Set(_options with { FadeMs = v }), 1);
        AlsaFen.App.Infrastructure.Hint.SetText(fade, "Fades at the cuts against clicks.");

        // Remembered with the other settings.
        var close = new CheckBox
        {
            Content = "Close gaps (move the pieces together)",
            IsChecked = _options.CloseGaps,
            FontSize = 11,
            Name = "SilenceCloseGaps",
        };
        close.IsCheckedChanged += (_, _) => Set(_options with { CloseGaps = close.IsChecked == true });

        var apply = new Button { Content = "Strip Silence", Classes = { "liveTab", "blue" }, MinWidth = 100, Height = 24, IsDefault = true, Name = "SilenceApply", HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        apply.Click += (_, _) => Apply();
        var cancel = new Button { Content = "Close", MinWidth = 70, Height = 24, IsCancel = true, Name = "SilenceClose", HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();

        var previewHost = new Border { Child = _preview, CornerRadius = new Avalonia.CornerRadius(3), ClipToBounds = true };
        previewHost[!Border.BackgroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Nd.Brush.Display");

        var root = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };
        root.Children.Add(previewHost);

        // The parameters in two columns: with every value on one line the
        // dialog would stretch far beyond the preview.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };
        grid.Children.Add(Cell(Row("Threshold", _threshold), 0, 0));
        grid.Children.Add(Cell(Row("Min silence", minSilence), 0, 1));
        grid.Children.Add(Cell(Row("Pre-roll", preRoll), 1, 0));
        grid.Children.Add(Cell(Row("Post-roll", postRoll), 1, 1));
        grid.Children.Add(Cell(Row("Min sound", minSound), 2, 0));
        grid.Children.Add(Cell(Row("Fade", fade), 2, 1));
        root.Children.Add(grid);
        root.Children.Add(close);

        root.Children.Add(_status);
        root.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { apply, cancel },
        });
        Content = root;

        // Runs once with the starting values. Every later change goes through Set.
        Analyze();
        // Settings are also kept when the dialog is just closed, not only after applying.
        Closed += (_, _) => Save();
    }

    /// <summary>The chosen options (the values that were applied or will be).</summary>
    public StripSilenceOptions Options => _options;

    /// <summary>Test access: the analysis shown by the preview.</summary>
    internal SilenceAnalysis? Analysis => _preview.Analysis;

    public static StripSilenceWindow ShowFor(
        Window owner,
        MainViewModel vm,
        ulong trackId,
        ulong clipId,
        string clipName)
    {
        // The whole selection: the dialog acts over all selected clips.
        var window = new StripSilenceWindow(vm, trackId, clipId, clipName, [.. vm.Session.SelectedClips]);
        window.Show(owner);
        return window;
    }

    /// <summary>
    /// One second and longer shows in seconds with two decimals: 1500 gives "1.50 s", 250 gives
    /// "250 ms".
    /// </summary>
    private static string Ms(double v) => v >= 1000 ? (v / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " s" : $"{v:0} ms";

    private void Set(StripSilenceOptions options)
    {
        _options = options;
        Analyze();
    }

    /// <summary>The analysis feeding the preview and the status line.</summary>
    private void Analyze()
    {
        try
        {
            var analysis = _vm.Session.AnalyzeSilence(_trackId, _clipId, _options);
            _preview.Show(analysis, _options.ThresholdDb);
            // Seconds per beat. With a tempo of 120, 0.5 s per beat, so 8 kept beats show as 4.0
            // s.
            var beats = 60.0 / _vm.Session.Project.Tempo;
            var keptBeats = analysis.KeptBeats * beats;
            var clipBeats = analysis.ClipLength * beats;
            _status.Text = analysis.Regions.Count == 0
                ? "Everything is below the threshold: the clip would be removed."
                : $"{analysis.Regions.Count} piece{(analysis.Regions.Count == 1 ? "" : "s")} · keeps {Time(keptBeats)} of {Time(clipBeats)}, removes {Time(clipBeats - keptBeats)}" +
                  (_clips.Count > 1 ? $" (preview of the clicked clip; {_clips.Count} clips are stripped)" : "");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            _preview.Show(null, _options.ThresholdDb);
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Under a minute as seconds: "12.3 s". Otherwise m:ss.s, with 75.4 giving "1:15.4". The
    /// Replace turns a decimal comma from the current culture into a point.
    /// </summary>
    private static string Time(double seconds) => seconds < 60 ? seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s" : $"{(int)(seconds / 60)}:{seconds % 60:00.0}".Replace(',', '.');

    /// <summary>Builds the command call with the dialog's options.</summary>
    internal JsonObject Args()
    {
        var o = _options;
        return new JsonObject
        {
            // Every selected clip in the order of the selection: the command
            // strips them as one group.
            ["clips"] = new JsonArray([.. _clips.Select(k => (JsonNode)new JsonArray(k.Track, k.Clip))]),
            ["threshold"] = o.ThresholdDb, ["minSilence"] = o.MinSilenceMs, ["minSound"] = o.MinSoundMs,
            ["preRoll"] = o.PreRollMs, ["postRoll"] = o.PostRollMs, ["fade"] = o.FadeMs, ["closeGaps"] = o.CloseGaps,
        };
    }

    private void Apply()
    {
        try
        {
            // Save and Close run only when the command does not throw. On a failure the dialog
            // stays open with the message shown.
            _vm.Execute("clip.stripSilence", Args());
            // Close raises Closed, which saves once more. Writing the same options twice is
            // harmless.
            Save();
            Close();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or CommandException)
        {
            _status.Text = ex.Message;
        }
    }

    private void Save()
    {
        _vm.Settings.StripSilence = _options;
        _vm.SaveSettings();
    }

    private static Control Cell(Control control, int row, int column)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        control.Margin = new Avalonia.Thickness(0, 2);
        return control;
    }

    private static Control Row(string label, Control control) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children = { new TextBlock { Text = label, Width = 90, FontSize = 11, VerticalAlignment = VerticalAlignment.Center }, control },
    };

    private static DragNumberBox Number(string name, double min, double max, double value, Func<double, string> format, Action<double> set, double step)
    {
        var box = new DragNumberBox
        {
            Minimum = min,
            Maximum = max,
            Value = Math.Clamp(value, min, max),
            DefaultValue = Math.Clamp(value, min, max),
            Step = step,
            FineStep = step / 10,
            Width = 76,
            Height = 20,
            Formatter = format,
            Name = name,
        };
        box.Classes.Add("field");
        // The box is updated right away so it shows the value that set already passes into
        // _options.
        box.ValueChanging += (_, e) => { box.Value = e.Value; set(e.Value); };
        return box;
    }
}

/// <summary>
/// The parameters' effect on the clip: the amplitude envelope in dB, the
/// threshold line (editable by dragging) and the parts that are kept, each
/// bounded by an edge, with the removed parts shaded. Just a preview: the
/// command does the actual work.
/// </summary>
internal sealed class SilencePreview : Control
{
    // The visual range: levels below the floor are drawn at the bottom.
    private const double FloorDb = -72;

    /// <summary>The analysis being shown (null while there is none).</summary>
    public SilenceAnalysis? Analysis { get; private set; }

    /// <summary>The threshold, in dB, to be edited by dragging the preview.</summary>
    public event Action<double>? ThresholdDragged;
    private double _threshold = -45;

    public SilencePreview() => Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeNorthSouth);

    public void Show(SilenceAnalysis? analysis, double thresholdDb)
    {
        Analysis = analysis;
        _threshold = thresholdDb;
        InvalidateVisual();
    }

    /// <summary>
    /// Maps a level to a y coordinate with a 2-pixel margin top and bottom: 0 dB lands at y 2,
    /// FloorDb at height − 2. With a height of 120, -36 dB gives (1 − 36/72) × 116 + 2 = 60. Levels
    /// outside 0…FloorDb are clamped first, so no point leaves the drawing.
    /// </summary>
    private double Y(double db, double height) => (1 - (Math.Clamp(db, FloorDb, 0) - FloorDb) / -FloorDb) * (height - 4) + 2;
    /// <summary>
    /// The inverse of Y without its clamp, so a drag above the top or below the preview gives a
    /// value above 0 dB or below FloorDb. The handler in the dialog clamps it to -96…0. With a
    /// height of 120, y 60 gives -72 × 58 / 116 = -36 dB.
    /// </summary>
    private double Db(double y, double height) => FloorDb * (y - 2) / (height - 4);

    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Capture keeps pointer moves arriving while the pointer is outside the preview.
        // OnPointerMoved only reacts while this control holds the capture.
        e.Pointer.Capture(this); // the drag continues beyond the preview
        ThresholdDragged?.Invoke(Db(e.GetPosition(this).Y, Bounds.Height));
    }

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (e.Pointer.Captured == this)
        {
            ThresholdDragged?.Invoke(Db(e.GetPosition(this).Y, Bounds.Height));
        }
    }

    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        e.Pointer.Capture(null);
    }

    private Avalonia.Media.IBrush Brush(string name) =>
        this.TryFindResource("Nd.Brush." + name, ActualThemeVariant, out var r) && r is Avalonia.Media.IBrush brush ? brush : Avalonia.Media.Brushes.Gray;

    public override void Render(Avalonia.Media.DrawingContext ctx)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        // Something always behind the preview: a drag aimed at the threshold
        // must not miss through pixels with nothing painted.
        ctx.FillRectangle(Avalonia.Media.Brushes.Transparent, new Avalonia.Rect(Bounds.Size));
        var grid = new Avalonia.Media.Pen(Brush("DisplayLine"));
        foreach (var lineDb in new double[] { -12, -24, -36, -48, -60 })
        {
            ctx.DrawLine(grid, new Avalonia.Point(0, Y(lineDb, h)), new Avalonia.Point(w, Y(lineDb, h)));
        }
        if (Analysis is not { EnvelopeDb.Length: > 0 } analysis)
        {
            return;
        }
        // Turns a beat position into an x coordinate across the clip. This relies on ClipLength
        // being non-zero whenever an envelope is present.
        double X(double beat) => (beat - analysis.ClipStart) / analysis.ClipLength * w;
        var count = analysis.EnvelopeDb.Length;

        // The envelope is drawn per pixel as the loudest value of its column,
        // so short peaks are not lost.
        var shape = new Avalonia.Media.StreamGeometry();
        using (var sc = shape.Open())
        {
            // The figure starts and ends on the bottom edge, so closing it fills the area under
            // the envelope.
            sc.BeginFigure(new Avalonia.Point(0, h), isFilled: true);
            // Ceiling covers a partial last pixel, so the fill reaches the right edge.
            for (var x = 0; x < (int)Math.Ceiling(w); x++)
            {
                // Splits the envelope samples evenly over the pixel columns. The long product
                // keeps x × count from overflowing int. Max(1, …) avoids a division by zero when
                // the width is under one pixel.
                var from = (int)((long)x * count / Math.Max(1, (int)w));
                // At least one sample per column, so when there are more pixels than samples each
                // column still reads a sample, repeating its neighbours, and never stays empty.
                var to = Math.Max(from + 1, (int)((long)(x + 1) * count / Math.Max(1, (int)w)));
                // Starts at the floor, so a column past the last sample (from ≥ count) is drawn at
                // the bottom.
                var peak = FloorDb;
                for (var i = from; i < Math.Min(to, count); i++)
                {
                    peak = Math.Max(peak, analysis.EnvelopeDb[i]);
                }
                sc.LineTo(new Avalonia.Point(x, Y(peak, h)), isStroked: true);
            }
            sc.LineTo(new Avalonia.Point(w, h), isStroked: true);
            sc.EndFigure(isClosed: true);
        }
        ctx.DrawGeometry(Brush("DisplayAccent"), null, shape);

        // The removed parts are shaded darker; each kept part is bounded by
        // an edge on both sides.
        var dim = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black, 0.55);
        var drawn = 0.0;
        var edge = new Avalonia.Media.Pen(Brush("DisplayTitle"));
        foreach (var (from, to) in analysis.Regions)
        {
            // Shades the gap between the end of the previous kept part and this one. This assumes
            // the regions come in ascending order and do not overlap.
            if (X(from) > drawn)
            {
                ctx.FillRectangle(dim, new Avalonia.Rect(drawn, 0, X(from) - drawn, h));
            }
            // Offset by half a pixel so the 1-pixel edge falls on whole pixels. The width is at
            // least 1, so a very short kept part still shows.
            ctx.DrawRectangle(null, edge, new Avalonia.Rect(X(from) + 0.5, 0.5, Math.Max(1, X(to) - X(from) - 1), h - 1));
            drawn = X(to);
        }
        // The trailing part after the last kept piece, shaded like the others.
        if (drawn < w)
        {
            ctx.FillRectangle(dim, new Avalonia.Rect(drawn, 0, w - drawn, h));
        }

        // The threshold line with its value, drawn above the envelope and the
        // shading.
        var ty = Y(_threshold, h);
        ctx.DrawLine(new Avalonia.Media.Pen(Brush("DisplayAccent2"), 1.5) { DashStyle = new Avalonia.Media.DashStyle([4, 3], 0) }, new Avalonia.Point(0, ty), new Avalonia.Point(w, ty));
        var label = new Avalonia.Media.FormattedText(AlsaFen.App.Infrastructure.Localization.T($"{_threshold:0} dB"), CultureInfo.InvariantCulture, Avalonia.Media.FlowDirection.LeftToRight, Avalonia.Media.Typeface.Default, 9, Brush("DisplayAccent2"));
        // The label sits above the line, but never above the top edge, so it stays readable at
        // thresholds near 0 dB.
        ctx.DrawText(label, new Avalonia.Point(w - label.Width - 4, Math.Max(0, ty - label.Height - 1)));
    }
}
