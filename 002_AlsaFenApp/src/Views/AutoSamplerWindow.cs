/*
 * Collects an auto-sampling plan from six numeric fields and a name box, then runs it through the
 * view model as one `cv.autoSample` command. Each field change rebuilds the plan and validates it,
 * which updates the summary line and turns the Sample button on or off. While the command is
 * pending, `_running` turns the Sample button into Stop, and a 100 ms timer copies the session's
 * progress ratio into the bar. A second click, or closing the window, sends `cv.cancelAutoSample`
 * instead.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

// Sets up auto-sampling for a CV Instrument: which range of notes to play and record, the step
// between them, how many velocity layers, the note and release lengths and the new track's name.
// The recording and the building of the track are left to the `cv.autoSample` command; this
// window only sends it the plan for the device it is working on and shows the progress.
public sealed class AutoSamplerWindow : Window
{
    /// <summary>
    /// Fixed at construction and sent unchanged as `trackId` and `deviceId` in every payload.
    /// </summary>
    private readonly MainViewModel _vm;
    private readonly ulong _trackId;
    private readonly ulong _deviceId;

    private readonly NumericUpDown _low;
    private readonly NumericUpDown _high;
    private readonly NumericUpDown _step;
    private readonly NumericUpDown _layers;
    private readonly NumericUpDown _note;
    private readonly NumericUpDown _release;
    private readonly TextBox _name;
    private readonly TextBlock _summary;
    private readonly ProgressBar _progress;
    private readonly Button _sample;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// True from the start of a run until its finally block; it makes Sample act as Stop, freezes
    /// the summary and makes closing send a cancel.
    /// </summary>
    private bool _running;

    /// <summary>
    /// Shows the window without blocking and returns at once, so the caller gets the instance while
    /// it is still open.
    /// </summary>
    public static AutoSamplerWindow ShowFor(Window owner, MainViewModel vm, ulong trackId, ulong deviceId)
    {
        var window = new AutoSamplerWindow(vm, trackId, deviceId);
        window.Show(owner);
        return window;
    }

    private AutoSamplerWindow(MainViewModel vm, ulong trackId, ulong deviceId)
    {
        _vm = vm;
        _trackId = trackId;
        _deviceId = deviceId;
        Title = "Auto Sampler";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // Binding to the resource observable rather than reading it once lets the background
        // follow later changes to that resource.
        this.Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        // Arguments are minimum, maximum, default and increment; the defaults match the fallbacks
        // used in Plan.
        _low = Field("AutoSampleLow", 0, 127, 36, 1);
        _high = Field("AutoSampleHigh", 0, 127, 84, 1);
        _step = Field("AutoSampleStep", 1, 24, 3, 1);
        _layers = Field("AutoSampleLayers", 1, 4, 1, 1);
        _note = Field("AutoSampleNote", 0.05m, 30, 1.5m, 0.1m);
        _release = Field("AutoSampleRelease", 0, 30, 1, 0.1m);
        _name = new TextBox { Name = "AutoSampleName", PlaceholderText = "<track> Sampled", Height = 24, MinHeight = 22, FontSize = 10 };
        _summary = new TextBlock { Name = "AutoSampleSummary", FontSize = 10 };
        _summary.Classes.Add("sectionTitle");
        _summary.TextWrapping = TextWrapping.Wrap;
        _progress = new ProgressBar { Name = "AutoSampleProgress", Minimum = 0, Maximum = 1, Height = 6, MinHeight = 6 };
        _sample = new Button { Content = "Sample", MinWidth = 80, IsDefault = true, Name = "AutoSampleStart", HorizontalContentAlignment = HorizontalAlignment.Center };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("120,*"), RowDefinitions = new RowDefinitions("30,30,30,30,30,30,30"), ColumnSpacing = 8 };
        Row(0, "Lowest note", _low); Row(1, "Highest note", _high); Row(2, "Step (semitones)", _step);
        Row(3, "Velocity layers", _layers); Row(4, "Note length (s)", _note); Row(5, "Release (s)", _release); Row(6, "Track name", _name);
        // Every numeric change re-runs Summarize; the name box is not hooked, since the name does
        // not affect validity or the estimate.
        foreach (var numeric in new[] { _low, _high, _step, _layers, _note, _release })
            numeric.ValueChanged += (_, _) => Summarize();

        var close = new Button { Content = "Close", MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Click += (_, _) => Close();
        _sample.Click += async (_, _) => await SampleAsync();
        // When the session reports no progress (null), the bar keeps its last value rather than
        // resetting.
        _timer.Tick += (_, _) => { if (vm.Session.AutoSampleProgress is { } ratio) _progress.Value = ratio; };
        Closed += (_, _) =>
        {
            _timer.Stop();
            // Without this, closing during a run would leave the command going with no window to
            // stop it.
            if (_running) vm.Execute("cv.cancelAutoSample", null);
        };

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Plays every note on the modular through this CV Instrument and records what comes back (Ping first so the takes line up), then builds a new MIDI track with an Instrument Rack of Samplers. Keep the voice's level steady.", TextWrapping = TextWrapping.Wrap, FontSize = 10 },
                grid,
                _summary,
                _progress,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { _sample, close } },
            },
        };
        // Called once here so the summary and the Sample button match the defaults before any
        // field is touched.
        Summarize();

        void Row(int row, string label, Control field)
        {
            var caption = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
            Grid.SetRow(caption, row);
            Grid.SetRow(field, row);
            Grid.SetColumn(field, 1);
            // The name box fills the second column; the numeric fields keep their fixed 110 width
            // at the left.
            field.HorizontalAlignment = field is TextBox ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            grid.Children.Add(caption);
            grid.Children.Add(field);
        }
    }

    /// <summary>
    /// Fractional increments get two decimals, so the 0.1 note length shows "1.50"; whole
    /// increments show integers like "36".
    /// </summary>
    private static NumericUpDown Field(string name, decimal min, decimal max, decimal value, decimal increment) =>
        new()
        {
            Name = name,
            Minimum = min,
            Maximum = max,
            Value = value,
            Increment = increment,
            Width = 110,
            Height = 24,
            MinHeight = 22,
            FontSize = 10,
            FormatString = increment < 1 ? "0.00" : "0",
            NumberFormat = System.Globalization.CultureInfo.InvariantCulture.NumberFormat,
        };

    /// <summary>
    /// A cleared field (null Value) falls back to the same default as its field; note counts are
    /// cast to int, and a blank or whitespace-only name becomes null.
    /// </summary>
    private AutoSamplePlan Plan() => new(
        (int)(_low.Value ?? 36),
        (int)(_high.Value ?? 84),
        (int)(_step.Value ?? 3),
        (int)(_layers.Value ?? 1),
        (double)(_note.Value ?? 1.5m),
        (double)(_release.Value ?? 1),
        string.IsNullOrWhiteSpace(_name.Text) ? null : _name.Text.Trim());

    private void Summarize()
    {
        // While running, the summary shows progress text and must not be overwritten by a field
        // change.
        if (_running) return;
        var plan = Plan();
        try
        {
            plan.Validate();
            var samples = plan.Notes.Count * plan.Velocities.Count;
            // Estimated time is one note plus one release per sample, e.g. 10 samples × (1.5 + 1)
            // s gives "about 25 s".
            var seconds = samples * (plan.NoteSeconds + plan.ReleaseSeconds);
            _summary.Text = $"{Modular(plan.LowNote)}–{Modular(plan.HighNote)}: {samples} samples, about {seconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} s.";
            _sample.IsEnabled = !_running;
        }
        catch (ArgumentException ex)
        {
            _summary.Text = ex.Message;
            _sample.IsEnabled = false;
        }
    }

    // The note name the Modular's own Note parameter would print.
    private static string Modular(int note) => AlsaFen.Core.Modular.ModularParamSpec.NoteName(note);

    private async Task SampleAsync()
    {
        if (_running)
        {
            // A click while running is the Stop action: it only asks for cancellation, and the
            // pending run resets the UI in its own finally block.
            _vm.Execute("cv.cancelAutoSample", null);
            return;
        }
        // The plan is read again at click time, not cached from the last Summarize.
        var plan = Plan();
        _running = true;
        _sample.Content = "Stop";
        _progress.Value = 0;
        _timer.Start();
        _summary.Text = "Sampling…";
        try
        {
            var payload = new JsonObject
            {
                ["trackId"] = _trackId,
                ["deviceId"] = _deviceId,
                ["lowNote"] = plan.LowNote,
                ["highNote"] = plan.HighNote,
                ["step"] = plan.Step,
                ["layers"] = plan.VelocityLayers,
                ["noteSeconds"] = plan.NoteSeconds,
                ["releaseSeconds"] = plan.ReleaseSeconds,
            };
            // `name` is left out of the payload entirely when the box is blank.
            if (plan.Name is not null) payload["name"] = plan.Name;
            var result = await _vm.ExecuteAsync("cv.autoSample", payload);
            // A JSON object with a `samples` value reports the count; any other result shows the
            // view model's InfoText instead.
            _summary.Text = result is JsonObject obj && obj["samples"] is not null ? $"Done: {obj["samples"]!.GetValue<int>()} samples on a new track." : _vm.InfoText;
        }
        finally
        {
            // Runs even if ExecuteAsync throws, so the button always returns to Sample and
            // enabled; the summary keeps its last text until the next field change.
            _running = false;
            _timer.Stop();
            _sample.Content = "Sample";
            _sample.IsEnabled = true;
        }
    }
}
