/*
 * Drives the one-click mastering command through the view model and shows its result. The
 * constructor builds the character buttons, the target combo and the EQ-amount box. Master runs
 * "master.assistant" asynchronously while a 100 ms timer copies the session's progress into the
 * bar, then prints a before/after summary. Compare and Remove send their own commands against the
 * session's mastering rack. After every action ShowState reads the button states back from the
 * session. ShowFor keeps one window per owner and calls FillTargets again so the reference entry
 * matches the session.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>The one-click mastering pipeline (<c>master.assistant</c>): builds a mastering chain
/// on the master from the chosen character, target and EQ amount, and shows the result as a
/// before/after. Compare bypasses the whole rack in one click; Remove takes it out.</summary>
public sealed class MasteringAssistantWindow : Window, IBusyWindow
{
    /// <summary>
    /// The selected index _character points into this array, and its lowercased entry is what gets
    /// sent as the character.
    /// </summary>
    private static readonly string[] Characters = ["Clean", "Warm", "Punch", "Open"];
    /// <summary>
    /// These are display labels only: MasterAsync maps the selected index by position into
    /// DawCommands.MasteringTargetNames. When a reference entry is appended, it sits at index
    /// Targets.Length (4).
    /// </summary>
    private static readonly string[] Targets =
        ["Streaming  −14 LUFS", "Apple Music  −16 LUFS", "Loud Master  −9 LUFS", "Club  −6 LUFS"];

    private readonly MainViewModel _vm;
    private readonly List<Button> _characters = [];
    private readonly ComboBox _target;
    private readonly DragNumberBox _amount;
    private readonly ProgressBar _progress;
    private readonly TextBlock _result;
    private readonly Button _master, _compare, _remove;
    /// <summary>
    /// The timer runs only while a mastering run is in flight; MasterAsync starts and stops it, and
    /// closing the window stops it too.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Starts at 0, so a new window begins on "Clean".
    /// </summary>
    private int _character;

    /// <summary>The track's reference, when it has one — shown as a comparison target after the
    /// fixed ones, selectable as <c>"reference"</c>.</summary>
    private LoudnessMeterLayout.Target? _reference;

    /// <summary>Busy while a mastering run is in progress.</summary>
    public bool IsBusy => _vm.Session.IsMasteringRunning;

    /// <summary>
    /// For example, index 2 gives "punch".
    /// </summary>
    public string Character => Characters[_character].ToLowerInvariant();

    /// <summary>Masters against the reference instead of a fixed delivery target.</summary>
    public bool ReferenceTarget => _reference != null && _target.SelectedIndex == Targets.Length;

    /// <summary>
    /// This is private, so the window is only created through ShowFor.
    /// </summary>
    private MasteringAssistantWindow(MainViewModel vm)
    {
        _vm = vm;
        _target = new ComboBox { Name = "MasteringTarget", ItemsSource = Targets, SelectedIndex = 0, MinWidth = 200, Height = 24, MinHeight = 22, FontSize = 10 };
        _amount = new DragNumberBox
        {
            Name = "MasteringEqAmount",
            Classes = { "field" },
            Minimum = 0,
            Maximum = 100,
            Value = 60,
            DefaultValue = 60,
            Step = 5,
            FineStep = 1,
            Width = 70,
            Formatter = v => $"{v:0} %",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _progress = new ProgressBar { Name = "MasteringProgress", Minimum = 0, Maximum = 1, Height = 6, MinHeight = 6, IsVisible = false };
        _result = new TextBlock { Name = "MasteringResult", FontSize = 10, TextWrapping = TextWrapping.Wrap };
        _master = new Button { Name = "MasteringRun", Content = "Master", MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        _compare = new Button { Name = "MasteringCompare", Content = "Compare (bypass)", Classes = { "tb" }, Height = 24 };
        _remove = new Button { Name = "MasteringRemove", Content = "Remove", Classes = { "tb" }, Height = 24 };
        // This must run after _vm and _target are assigned, because it reads the session and
        // rewrites the combo's items and selection.
        FillTargets();
        Title = "Mastering Assistant";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));
        var characters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        for (var i = 0; i < Characters.Length; i++)
        {
            // A C# for loop shares one variable i across iterations, so each click closure needs
            // its own copy. Without it, every button would see 4 and index past Characters.
            var index = i;
            var button = new Button { Name = "MasteringCharacter" + Characters[i], Content = Characters[i], Classes = { "tb" }, MinWidth = 64, Height = 24, HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Click += (_, _) => { _character = index; ShowCharacter(); };
            _characters.Add(button);
            characters.Children.Add(button);
        }
        // Each ValueChanging value is written straight into Value, so _amount.Value, which
        // MasterAsync reads, follows the value while it is still changing.
        _amount.ValueChanging += (_, e) => _amount.Value = e.Value;
        // The label column is 110 px and the field takes the rest, with one 32 px row for each of
        // the three settings.
        var grid = new Grid { ColumnDefinitions = new("110,*"), RowDefinitions = new("32,32,32"), ColumnSpacing = 8 };
        // The label keeps the default column 0, and the field is moved to column 1 of the same
        // row.
        void Field(int row, string label, Control field)
        {
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
            Grid.SetRow(text, row);
            Grid.SetRow(field, row);
            Grid.SetColumn(field, 1);
            field.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(text);
            grid.Children.Add(field);
        }
        Field(0, "Character", characters);
        Field(1, "Target", _target);
        Field(2, "EQ correction", _amount);
        // The handler can await MasterAsync without extra handling, because MasterAsync catches
        // its own exceptions.
        _master.Click += async (_, _) => await MasterAsync();
        _compare.Click += (_, _) =>
        {
            // Compare does nothing without a rack. Otherwise it asks for the opposite of the
            // rack's current Bypass, so each click toggles it.
            var rack = _vm.Session.MasteringRack;
            if (rack == null) return;
            var response = _vm.Execute("master.assistantBypass", new JsonObject { ["bypass"] = !rack.Bypass });
            // The InfoText is shown only when the command returned null and the rack is gone.
            if (response == null && _vm.Session.MasteringRack == null)
                _result.Text = _vm.InfoText;
            ShowState();
        };
        // Removing also clears the before/after text, which would otherwise describe a rack that
        // no longer exists.
        _remove.Click += (_, _) => { _vm.Execute("master.assistantRemove"); _result.Text = ""; ShowState(); };
        // A null MasteringProgress leaves the bar at its last value.
        _timer.Tick += (_, _) => { if (vm.Session.MasteringProgress is { } p) _progress.Value = p; };
        Closed += (_, _) => _timer.Stop();
        var close = new Button { Content = "Close", MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = "Listens to the arrangement and builds a mastering chain on the master: Mastering EQ, "
                        + "Linear-Phase Multiband, Stereo Imager (mono bass), Maximizer at the target loudness and a "
                        + "Loudness Meter — in one rack you can tweak, compare or remove.",
                    TextWrapping = TextWrapping.Wrap, FontSize = 10
                },
                grid,
                _progress,
                _result,
                new DockPanel
                {
                    Children =
                    {
                        Docked(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _compare, _remove } }, Dock.Left),
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { _master, close } }
                    }
                }
            }
        };
        // This sets the initial "on" highlight and button states before the window is shown.
        ShowCharacter();
        ShowState();
    }

    /// <summary>
    /// It sets the attached Dock property and returns the same control, so it can be used inline in
    /// a collection initializer.
    /// </summary>
    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    /// <summary>Shows the assistant for this host — the same window again brings itself forward
    /// and refilled instead of opening a second one. <paramref name="reference"/> opens it with
    /// the comparison target selected, when the track has one.</summary>
    public static MasteringAssistantWindow ShowFor(Window owner, MainViewModel vm, bool reference = false)
    {
        // Looking among the owner's owned windows ensures there is at most one assistant per
        // owner.
        var existing = owner.OwnedWindows.OfType<MasteringAssistantWindow>().FirstOrDefault();
        if (existing == null)
        {
            existing = new MasteringAssistantWindow(vm);
            existing.Show(owner);
        }
        else
        {
            // The reference may have been loaded or removed since the window opened, so the combo
            // is rebuilt before activation.
            existing.FillTargets();
            existing.Activate();
        }
        // The reference is selected only when the session currently has one that can be measured;
        // otherwise the current target stays and the result line says why.
        if (reference && existing._reference != null)
            existing._target.SelectedIndex = Targets.Length;
        else if (reference)
            existing._result.Text = "Load a reference track into a Loudness Meter of the project first.";
        return existing;
    }

    /// <summary>(Re)fills the targets combo with the fixed delivery levels, plus the reference
    /// when the session has one — a lost reference falls back to the last fixed one.</summary>
    private void FillTargets()
    {
        // SelectedIndex is −1 when nothing is selected; Max turns that into 0.
        var selected = Math.Max(0, _target.SelectedIndex);
        // MasteringReferenceTarget's value is cached here, and ReferenceTarget and ShowFor read
        // this cache.
        _reference = _vm.Session.MasteringReferenceTarget();
        _target.ItemsSource = _reference == null
            ? Targets
            : [.. Targets, $"Reference  {_reference.Name}  {_reference.Lufs:0.0} LUFS · {_reference.TruePeak:0.0} dBTP".Replace('-', '−')];
        // The old index is clamped to the new list. For example, a reference at index 4 that
        // disappears gives min(4, 3) = 3, which is "Club".
        _target.SelectedIndex = Math.Min(selected, (_reference == null ? Targets.Length : Targets.Length + 1) - 1);
    }

    private void ShowCharacter()
    {
        // Only the button at _character carries the "on" class.
        for (var i = 0; i < _characters.Count; i++)
            _characters[i].Classes.Set("on", i == _character);
    }

    private void ShowState()
    {
        var rack = _vm.Session.MasteringRack;
        // Compare and Remove need an existing rack and no run in progress.
        _compare.IsEnabled = _remove.IsEnabled = rack != null && !_vm.Session.IsMasteringRunning;
        // The "on" class on Compare shows that the rack is currently bypassed.
        _compare.Classes.Set("on", rack?.Bypass ?? false);
        _master.IsEnabled = !_vm.Session.IsMasteringRunning;
        // Once a rack exists, Master runs again over it, so the label changes.
        _master.Content = rack == null ? "Master" : "Master Again";
    }

    public async Task MasterAsync()
    {
        _progress.Value = 0;
        _progress.IsVisible = true;
        _timer.Start();
        _result.Text = "Listening to the arrangement…";
        // The session may not report IsMasteringRunning until the command starts, so Master is
        // also disabled explicitly on the next line.
        ShowState();
        _master.IsEnabled = false;
        try
        {
            var result = await _vm.ExecuteAsync("master.assistant", new JsonObject
            {
                ["character"] = Character,
                ["target"] = ReferenceTarget ? "reference" : DawCommands.MasteringTargetNames[Math.Clamp(_target.SelectedIndex, 0, Targets.Length - 1)],
                ["eqAmount"] = _amount.Value / 100.0,
            });
            // A null result means the command produced nothing, and the view model's InfoText is
            // shown instead. Describe also runs inside this try, so a malformed result lands in
            // the catch.
            _result.Text = result == null ? _vm.InfoText : Describe(result);
        }
        catch (Exception exception)
        {
            // Failures are shown on the result line rather than thrown to the click handler.
            _result.Text = exception.Message;
        }
        finally
        {
            // Whether the run succeeds or fails, the timer stops, the bar hides and the buttons
            // are refreshed.
            _timer.Stop();
            _progress.IsVisible = false;
            ShowState();
        }
    }

    /// <summary>Before/after loudness, true peak and loudness range, plus the correction EQ that
    /// was applied.</summary>
    private static string Describe(JsonNode result)
    {
        // The result must carry "before", "after" and an "eq" array. A missing key surfaces as an
        // exception in MasterAsync's catch.
        var before = result["before"]!;
        var after = result["after"]!;
        // Non-negative gains get an explicit "+", while negative ones already carry the minus from
        // FormatNumber. For example, 2.0 becomes "+2.0 dB" and −1.5 becomes "−1.5 dB".
        var eq = string.Join(", ", ((JsonArray)result["eq"]!).Select(m =>
            $"{(string?)m!["region"]} {((double)m["gainDb"]! >= 0 ? "+" : "")}{FormatNumber(m["gainDb"])} dB"));
        return $"Before: {FormatNumber(before["lufs"])} LUFS · {FormatNumber(before["truePeak"])} dBTP · LRA {FormatNumber(before["lra"])} LU\n"
             + $"After:  {FormatNumber(after["lufs"])} LUFS · {FormatNumber(after["truePeak"])} dBTP · LRA {FormatNumber(after["lra"])} LU\n"
             + $"EQ: {eq}. The Mastering Assistant rack is on the master: open the master channel to tweak it.";
    }

    /// <summary>
    /// The invariant culture keeps "." as the decimal point, with one decimal and a typographic
    /// minus. For example, −14.04 becomes "−14.0". A null or non-numeric node makes the cast throw.
    /// </summary>
    internal static string FormatNumber(JsonNode? v) => ((double)v!).ToString("0.0", CultureInfo.InvariantCulture).Replace('-', '−');
}
