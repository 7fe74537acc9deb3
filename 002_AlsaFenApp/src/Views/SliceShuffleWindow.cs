/*
 * A non-modal tool window for one clip. It edits a SliceShuffleOptions value and runs it through
 * MainViewModel.Execute as the JSON arguments of clip.sliceShuffle or clip.sliceToSampler. Each
 * control handler replaces _options with a `with` copy, and Args reads that value only when a
 * command runs. Options are loaded from settings and written back after a successful Apply, after
 * a successful Slice to Sampler, and on close. A static table keyed by session records which
 * window applied last, so "Another Variation" only undoes and reruns while its own result is still
 * the top undo step.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Commands;

namespace AlsaFen.App.Views;

/*
 * Slice and Shuffle — opens when a CLIP is double-clicked.
 *
 * The clip is cut (Mode), and then — if asked — the pieces are
 * rearranged (Order), perturbed (the probabilities), and put back
 * end-to-end in the session's tempo. This does no rendering of its
 * own: it runs the clip.sliceShuffle command.
 */
public sealed class SliceShuffleWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly ulong _trackId;
    private readonly ulong _clipId;
    /// <summary>
    /// Replaced as a whole through with-expressions rather than changed in place, so every handler
    /// and Args see one consistent set of values.
    /// </summary>
    private SliceShuffleOptions _options;
    /// <summary>
    /// Set only after a successful Apply. CanVary checks it so that a window that never applied
    /// cannot undo another window's result.
    /// </summary>
    private bool _applied;
    // The window whose run each session applied last.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DawSession, SliceShuffleWindow> s_lastApplied = new();

    /// <summary>
    /// Starts disabled. Apply enables it after a success, and its own click disables it again when
    /// CanVary fails.
    /// </summary>
    private readonly Button _again;
    /// <summary>
    /// Shows either the slice count from the last successful run or the message of a caught command
    /// failure.
    /// </summary>
    private readonly TextBlock _status = new()
    {
        FontSize = 10,
        TextWrapping = TextWrapping.Wrap,
        Name = "SliceStatus",
    };

    /// <summary>The options as they are set right now.</summary>
    public SliceShuffleOptions Options => _options;

    private SliceShuffleWindow(
        MainViewModel vm, ulong trackId, ulong clipId,
        string clipName, double gridBeats)
    {
        _vm = vm;
        _trackId = trackId;
        _clipId = clipId;
        // With no saved options, the defaults of a new SliceShuffleOptions are used.
        _options = vm.Settings.SliceShuffle ?? new SliceShuffleOptions();

        // A saved grid that matches none of the options gives way to
        // the one passed in.
        if (_options.Mode == SliceMode.Grid
            && !Grids.Any(g => Math.Abs(g.Beats - _options.GridBeats) < 1e-9))
        {
            // This check runs only in Grid mode, so in other modes an unmatched saved grid is kept
            // and still sent. If gridBeats itself is not in Grids, BuildMode's lookup gets -1 and
            // Choice shows "1/4", but _options keeps gridBeats until the user picks a grid.
            _options = _options with { GridBeats = gridBeats };
        }

        Title = $"Slice and Shuffle — {clipName}";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // An ordinary tool window: the host's background rather than the
        // editors' near-black.
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        // Holds only the parameter row for the current mode. BuildMode replaces it on every mode
        // change.
        var modeHost = new ContentControl();
        var modeBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
        };
        var modeButtons = new List<Button>();
        foreach (var (text, value) in new[]
        {
            ("Grid", SliceMode.Grid),
            ("Transients", SliceMode.Transients),
            ("Bars", SliceMode.Bars),
            ("Equal", SliceMode.Equal),
        })
        {
            var button = new Button
            {
                Content = text,
                Classes = { "liveTab" },
                Height = 20,
                Padding = new Thickness(10, 0),
                Name = $"SliceMode{text}",
            };
            // Values set in other modes stay in _options, because Args sends all of them whatever
            // the mode.
            button.Click += (_, _) =>
            {
                _options = _options with { Mode = value };
                foreach (var b in modeButtons)
                {
                    // Exactly one mode button carries the "on" class: the one just clicked.
                    b.Classes.Set("on", b == button);
                }
                modeHost.Content = BuildMode();
            };
            // Sets the initial highlight from the loaded mode before any click.
            button.Classes.Set("on", _options.Mode == value);
            modeButtons.Add(button);
            modeBar.Children.Add(button);
        }
        modeHost.Content = BuildMode();

        // An order not found in Orders gives -1, which shows as "Random". _options.Order keeps its
        // loaded value until the selection changes, because the handler is attached after
        // SelectedIndex is set.
        var order = Choice("ShuffleOrder",
            Orders.Select(o => o.Name),
            Math.Max(0, Array.FindIndex(Orders, o => o.Value == _options.Order)),
            i => _options = _options with { Order = Orders[i].Value });
        var amount = Number("ShuffleAmount", 0.0, 1.0, _options.Amount,
            Percent, v => _options = _options with { Amount = v }, 0.01);
        // AnchorEvery is matched by value, and 0 shows as "None". An unlisted value displays as
        // "None" but is sent unchanged.
        var anchor = Choice("ShuffleAnchor",
            Anchors.Select(a => a.Name),
            Math.Max(0, Array.FindIndex(Anchors, a => a.Every == _options.AnchorEvery)),
            i => _options = _options with { AnchorEvery = Anchors[i].Every });

        var probabilities = new StackPanel { Spacing = 4 };
        probabilities.Children.Add(ChanceRow(
            "ChanceReverse", "Reverse",
            _options.ReverseChance, v => _options = _options with { ReverseChance = v }));
        probabilities.Children.Add(ChanceRow(
            "ChanceRepeat", "Repeat (stutter)",
            _options.RepeatChance, v => _options = _options with { RepeatChance = v }));
        probabilities.Children.Add(ChanceRow(
            "ChanceDrop", "Drop (gap)",
            _options.DropChance, v => _options = _options with { DropChance = v }));
        // The pitch range accepts 1 to 24 in whole steps and is stored rounded, so a dragged 7.6
        // is saved as 8 semitones.
        probabilities.Children.Add(ChanceRow(
            "ChancePitch", "Pitch",
            _options.PitchChance, v => _options = _options with { PitchChance = v },
            Labeled("±", Number("PitchRange", 1.0, 24.0, _options.PitchRange,
                v => $"{v:0} st", v => _options = _options with { PitchRange = Math.Round(v) }, 1.0))));
        // The gain range is a positive number from 0.5 to 24 in 0.5 steps. Only the display adds
        // the minus sign, so 6 shows "−6 dB".
        probabilities.Children.Add(ChanceRow(
            "ChanceGain", "Quieter",
            _options.GainChance, v => _options = _options with { GainChance = v },
            Labeled("down to", Number("GainRange", 0.5, 24.0, _options.GainRange,
                v => $"−{v:0.#} dB", v => _options = _options with { GainRange = v }, 0.5))));

        // Seed: empty — a new one each time; a number to repeat.
        var seedBox = new TextBox
        {
            Width = 90,
            Height = 22,
            FontSize = 10,
            Name = "SliceSeed",
            PlaceholderText = "random",
            Text = _options.Seed?.ToString(CultureInfo.InvariantCulture) ?? "",
        };
        Hint.SetText(seedBox,
            "Seed: the same number gives the same result; empty — a new one each time.");
        // Text that is empty or not an integer makes the seed null, so Args leaves "seed" out.
        seedBox.LostFocus += (_, _) => _options = _options with
        {
            Seed = int.TryParse(seedBox.Text, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var v) ? v : null,
        };
        var newSeed = new Button
        {
            Content = "New Seed",
            Classes = { "liveTab" },
            Height = 20,
            Padding = new Thickness(8, 0),
            Name = "SliceNewSeed",
        };
        newSeed.Click += (_, _) =>
        {
            // Next's upper bound is exclusive, so seeds run from 1 to 99999.
            var v = Random.Shared.Next(1, 100000);
            seedBox.Text = v.ToString(CultureInfo.InvariantCulture);
            _options = _options with { Seed = v };
        };

        var apply = new Button
        {
            Content = "Apply",
            Classes = { "liveTab", "blue" },
            MinWidth = 80,
            Height = 24,
            IsDefault = true,
            Name = "SliceApply",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        apply.Click += (_, _) =>
        {
            // Pressing Enter fires this default button without focus leaving the seed box. Without
            // this call, a typed seed that never lost focus would be ignored.
            CommitSeed(seedBox);
            Apply();
        };

        // A new variation: undo what is out there and shuffle again
        // with a new seed, instead of numbering them by hand. Only
        // while the last undo step is still this window's result.
        _again = new Button
        {
            Content = "Another Variation",
            Classes = { "liveTab" },
            Height = 24,
            Padding = new Thickness(10, 0),
            IsEnabled = false,
            Name = "SliceAgain",
        };
        Hint.SetText(_again,
            "Undo the last result and slice again with a new seed.");
        _again.Click += (_, _) =>
        {
            // Checked again at click time, because another command or undo may have run after the
            // button was enabled.
            if (!CanVary())
            {
                _again.IsEnabled = false;
                return;
            }
            // The undo must come before Apply so the new result replaces this window's previous
            // one instead of stacking on it.
            _vm.Session.Undo();
            var seed = Random.Shared.Next(1, 100000);
            seedBox.Text = seed.ToString(CultureInfo.InvariantCulture);
            _options = _options with { Seed = seed };
            Apply();
        };

        // Put each slice in a Sampler on its own MIDI track:
        // the pad keys play the slices in the order of this clip.
        var toSampler = new Button
        {
            Content = "Slice to Sampler",
            Classes = { "liveTab" },
            Height = 24,
            Padding = new Thickness(10, 0),
            Name = "SliceToSampler",
        };
        Hint.SetText(toSampler,
            "Put the slices (at most 32) in a Sampler on a new MIDI track, with a clip that plays them in this order.");
        toSampler.Click += (_, _) =>
        {
            CommitSeed(seedBox);
            // On failure Run has already put the message in the status line, and the window stays
            // open. This path does not set _applied or enable Another Variation.
            if (Run("clip.sliceToSampler") is not null)
            {
                Save();
                Close();
            }
        };

        // IsCancel lets Escape close the window. The Closed handler then saves the options.
        var close = new Button
        {
            Content = "Close",
            MinWidth = 70,
            Height = 24,
            IsCancel = true,
            Name = "SliceClose",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        close.Click += (_, _) => Close();

        var panel = new StackPanel();
        panel.Margin = new Thickness(16);
        panel.Spacing = 10;
        panel.Children.Add(Section("Slice", new StackPanel
        {
            Spacing = 6,
            Children = { modeBar, modeHost },
        }));
        panel.Children.Add(Section("Shuffle", new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Row("Order", order),
                Row("Amount", amount),
                Row("Anchor", anchor),
            },
        }));
        panel.Children.Add(Section("Variations", probabilities));
        panel.Children.Add(Row("Seed", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { seedBox, newSeed },
        }));
        panel.Children.Add(_status);
        // With LastChildFill off, the right-hand group stays docked at the right edge instead of
        // stretching over the middle.
        panel.Children.Add(new DockPanel
        {
            LastChildFill = false,
            Children =
            {
                Docked(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { toSampler },
                }, Dock.Left),
                Docked(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { _again, apply, close },
                }, Dock.Right),
            },
        });

        Content = panel;

        // Use to repeat: the last options go back into settings.
        Closed += (_, _) => Save();
    }

    /// <summary>Opens the window for a clip, owned by <paramref name="owner"/>.</summary>
    public static SliceShuffleWindow ShowFor(Window owner, MainViewModel vm,
        ulong trackId, ulong clipId, string clipName, double gridBeats)
    {
        // Show with an owner is non-modal, so the caller gets the window back at once and the main
        // window stays usable.
        var window = new SliceShuffleWindow(vm, trackId, clipId, clipName, gridBeats);
        window.Show(owner);
        return window;
    }

    // Slices are cut at grid lines spaced this many beats apart.
    private static readonly (string Name, double Beats)[] Grids =
    [
        ("1/4", 1),
        ("1/8", 0.5),
        ("1/8 T", 1.0 / 3.0),
        ("1/16", 0.25),
        ("1/16 T", 1.0 / 6.0),
        ("1/32", 0.125),
        ("1/64", 0.0625),
    ];

    /// <summary>
    /// A display name paired with each enum value. The index in this array is the ComboBox index
    /// that Choice passes back.
    /// </summary>
    private static readonly (string Name, ShuffleOrder Value)[] Orders =
    [
        ("Random", ShuffleOrder.Random),
        ("Reverse", ShuffleOrder.Reverse),
        ("Swap Pairs", ShuffleOrder.SwapPairs),
        ("Rotate", ShuffleOrder.Rotate),
        ("None (slice only)", ShuffleOrder.None),
    ];

    /// <summary>
    /// Every is the anchor spacing sent as anchorEvery, where 0 means no anchors.
    /// </summary>
    private static readonly (string Name, int Every)[] Anchors =
    [
        ("None", 0),
        ("Every 2nd", 2),
        ("Every 4th", 4),
        ("Every 8th", 8),
        ("Every 16th", 16),
    ];

    /// <summary>
    /// The fraction is rounded to a whole percent, so 0.456 becomes 45.6, rounds to 46 and shows
    /// "46 %".
    /// </summary>
    private static string Percent(double v) => $"{Math.Round(v * 100):0} %";

    /// <summary>
    /// Builds new controls from the current _options on each call. The default arm covers Equal,
    /// and the Bars and Count values are rounded to integers before they are stored.
    /// </summary>
    private Control BuildMode() => _options.Mode switch
    {
        SliceMode.Grid => Row("Grid", Choice("SliceGrid",
            Grids.Select(g => g.Name),
            Array.FindIndex(Grids, g => Math.Abs(g.Beats - _options.GridBeats) < 1e-9),
            i => _options = _options with { GridBeats = Grids[i].Beats })),
        SliceMode.Transients => Row("Sensitivity", Number("SliceSensitivity",
            0.0, 1.0, _options.Sensitivity, Percent,
            v => _options = _options with { Sensitivity = v }, 0.01)),
        SliceMode.Bars => Row("Bars per slice", Number(
            "SliceBars", 1, 16, _options.Bars,
            v => $"{v:0}", v => _options = _options with
            {
                Bars = (int)Math.Round(v),
            }, 1.0)),
        _ => Row("Slices", Number("SliceCount", 2, 64, _options.Count,
            v => $"{v:0}", v => _options = _options with
            {
                Count = (int)Math.Round(v),
            }, 1.0)),
    };

    /// <summary>
    /// Uses the same parsing as the seed box's LostFocus handler, so a click path gets the same
    /// result as tabbing away.
    /// </summary>
    private void CommitSeed(TextBox seed) => _options = _options with
    {
        Seed = int.TryParse(seed.Text, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var v) ? v : null,
    };

    /// <summary>
    /// All three must hold: this window applied, no later window applied for the same session, and
    /// the top undo label is still "Slice and Shuffle".
    /// </summary>
    private bool CanVary()
        // Something else was done since Apply (another command or an
        // undo): varying now would undo that.
        => _applied && s_lastApplied.TryGetValue(_vm.Session, out var last) && last == this
            && _vm.Session.UndoLabel == "Slice and Shuffle";

    private void Apply()
    {
        // On failure _applied, the table and the button are left as they were, and nothing is
        // saved.
        if (Run("clip.sliceShuffle") is null)
        {
            return;
        }
        _applied = true;
        // Replaces any earlier window for this session, so that window's CanVary fails from now
        // on.
        s_lastApplied.AddOrUpdate(_vm.Session, this);
        _again.IsEnabled = true;
        Save();
    }

    /// <summary>Runs a command and reports its result. On failure the
    /// message goes in the status line.</summary>
    private JsonNode? Run(string command)
    {
        // Only the three listed exception types are turned into a status message. Any other
        // exception propagates to the caller.
        try
        {
            var data = _vm.Execute(command, Args());
            // The text is chosen by command name. For clip.sliceShuffle it counts the result's
            // "clipIds" array, and a missing array reports 0.
            _status.Text = command == "clip.sliceShuffle"
                ? $"{data?["clipIds"]?.AsArray().Count ?? 0} slices placed."
                : "Slices are in the Sampler on a new track.";
            // A null result still becomes a non-null object, so callers can tell success from the
            // null that means failure.
            return data ?? new JsonObject();
        }
        catch (Exception e) when (e is ArgumentException
            or InvalidOperationException or CommandException)
        {
            _status.Text = e.Message;
            return null;
        }
    }

    /// <summary>The options as clip.sliceShuffle's arguments.</summary>
    internal JsonObject Args()
    {
        // Copied once so every field below comes from the same options value.
        var o = _options;

        // Every mode's parameters are sent, so the command can choose among grid, sensitivity,
        // bars and count based on "mode".
        var data = new JsonObject
        {
            ["trackId"] = _trackId,
            ["clipId"] = _clipId,
            ["mode"] = o.Mode switch
            {
                SliceMode.Transients => "transients",
                SliceMode.Bars => "bars",
                SliceMode.Equal => "equal",
                _ => "grid",
            },
            ["grid"] = o.GridBeats,
            ["sensitivity"] = o.Sensitivity,
            ["bars"] = o.Bars,
            ["count"] = o.Count,
            ["order"] = o.Order switch
            {
                ShuffleOrder.None => "none",
                ShuffleOrder.Reverse => "reverse",
                ShuffleOrder.SwapPairs => "swapPairs",
                ShuffleOrder.Rotate => "rotate",
                _ => "random",
            },
            ["amount"] = o.Amount,
            ["anchorEvery"] = o.AnchorEvery,
            ["reverseChance"] = o.ReverseChance,
            ["repeatChance"] = o.RepeatChance,
            ["dropChance"] = o.DropChance,
            ["pitchChance"] = o.PitchChance,
            ["pitchRange"] = o.PitchRange,
            ["gainChance"] = o.GainChance,
            ["gainRange"] = o.GainRange,
        };
        // Only a set seed is sent. Without one the argument is absent from the object.
        if (o.Seed is { } seed)
        {
            data["seed"] = seed;
        }
        return data;
    }

    private void Save()
    {
        // Stores the current options in settings and saves them, so the next window opens with
        // them.
        _vm.Settings.SliceShuffle = _options;
        _vm.SaveSettings();
    }

    // ---- layout helpers ----

    private static Control Docked(Control control, Dock dock)
    {
        // Sets the attached Dock property before the control is added to the DockPanel, which
        // reads it during layout.
        DockPanel.SetDock(control, dock);
        return control;
    }

    private static Control Section(string title, Control content)
    {
        var header = new TextBlock
        {
            Text = title,
            Classes = { "sectionTitle" },
            FontSize = 10,
            Margin = new Thickness(0, 0, 0, 4),
        };
        return new Border
        {
            Classes = { "liveSection" },
            Padding = new Thickness(10, 6),
            CornerRadius = new CornerRadius(4),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.PanelRaised"),
            Child = new StackPanel { Children = { header, content } },
        };
    }

    private static Control Row(string label, Control control)
    {
        // A fixed label width lines up the controls of all rows in one column.
        var name = new TextBlock { Text = label, Width = 120, FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center };
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { name, control },
        };
    }

    /// <summary>A small LABEL beside a control, for the extras on a row.</summary>
    private static Control Labeled(string label, Control control)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    Text = label,
                    FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                control,
            },
        };
    }

    private static ComboBox Choice(string name, IEnumerable<string> items, int selected,
        Action<int> set)
    {
        // The items are copied into a list. A selected index of -1 from a failed lookup shows the
        // first item.
        var box = new ComboBox
        {
            ItemsSource = items.ToList(),
            SelectedIndex = Math.Max(0, selected),
            Width = 150,
            Height = 22,
            MinHeight = 22,
            FontSize = 10,
            Padding = new Thickness(6, 0),
            Name = name,
        };
        box.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared. That case is ignored so set never
            // gets an invalid index into the tables.
            if (box.SelectedIndex >= 0)
            {
                set(box.SelectedIndex);
            }
        };
        return box;
    }

    private static DragNumberBox Number(string name, double min, double max, double value,
        Func<double, string> format, Action<double> set, double step = 0.01)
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
            Classes = { "field" },
        };
        // The handler writes the value back to the box itself, then sends it to set.
        box.ValueChanging += (_, e) =>
        {
            box.Value = e.Value;
            set(e.Value);
        };
        return box;
    }

    /// <summary>
    /// Every chance is a 0 to 1 fraction shown as a percentage. An optional extra control, such as
    /// a range, follows on the same row.
    /// </summary>
    internal static Control ChanceRow(string name, string label, double value,
        Action<double> set, Control? extra = null)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { Number(name, 0, 1, value, Percent, set) },
        };
        if (extra is not null)
        {
            row.Children.Add(extra);
        }
        return Row(label, row);
    }
}
