/*
 * Builds the three Avalonia flyouts for generating and reshaping MIDI clip notes: a drum
 * generator, a melody generator and a tabbed "MIDI Tools" panel with sixteen tools. Parameters
 * live in static state (_drums and _melody are replaced whole with `with`, _tools is one mutable
 * object), so values survive closing and reopening a flyout for as long as the process runs.
 * Control handlers only write into that state. Run or ApplyTool later copies the state into a
 * JsonObject and hands it to Apply, which adds trackId and clipId and calls vm.Execute. Caption,
 * Frame, Field, Toggle, Combo and Row build the small controls every panel shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Generators;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>
/// Controls for the MIDI clip generators — user interface, no business logic. Every panel is a
/// command call: the session is the source of truth, so "Generate" runs one undoable command and
/// shows the result right away.
/// </summary>
public static class GeneratorPanels
{
    /// <summary>
    /// Drum parameters shared by every drum flyout opened in this process. Each edit swaps in a new
    /// value with `with`, so Run can read one consistent copy. The melody options below follow the
    /// same pattern.
    /// </summary>
    private static DrumOptions _drums = new();
    private static MelodyOptions _melody = new();

    // Process-wide RNG: a fresh seed per run; the value lands in the seed field, so every run is
    // still repeatable.
    private static readonly Random Seeds = new();

    // The MIDI tools model: one tool live in the panel, each tool's parameters kept between opens.
    private static readonly ToolState _tools = new();

    // The drum generator: drawing on the pad regenerates straight away (live, like pitch bend).
    public static Flyout Drums(MainViewModel vm, ClipEditorViewModel editor)
    {
        // A new flyout and new controls are built on every call; only _drums carries state from
        // one open to the next.
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The pad's X drives Complexity and its Y drives Loudness (see the Changed handler below).
        var pad = new DrummerPad();
        // Restored so reopening the panel shows the drawn curve and its buttons, not the defaults.
        pad.Set(_drums.Complexity, _drums.Loudness);
        // Four columns, so the style buttons wrap into rows of four whatever the number of
        // DrumStyle values.
        var styles = new UniformGrid { Columns = 4, Width = 236 };
        var styleButtons = new List<Button>();
        // One button per DrumStyle value, in enum order.
        foreach (var candidate in Enum.GetValues<DrumStyle>())
        {
            // The click lambda captures this local, so each button keeps its own style.
            var style = candidate;
            var button = new Button
            {
                Content = style == DrumStyle.HipHop ? "Hip-Hop" : style == DrumStyle.Psytrance ? "Psy" : style.ToString(),
                Classes = { "liveTab" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 1, 1),
            };
            // The "on" class marks the selected style, so opening the flyout lights the button
            // matching the stored style.
            button.Classes.Set("on", style == _drums.Style);
            // A style click stores the style, lights only this button and regenerates right away.
            button.Click += (_, _) =>
            {
                _drums = _drums with { Style = style };
                // By the time anyone can click, the loop has finished and styleButtons holds every
                // style button, so exactly one ends up "on".
                foreach (var other in styleButtons)
                    other.Classes.Set("on", other == button);
                // Run reads _drums after the assignment above, so the new style is already in the
                // args.
                Run();
            };
            styleButtons.Add(button);
            styles.Children.Add(button);
        }
        // Changed only stores the pad position; no command runs until the pad raises Committed.
        pad.Changed += (_, _) => _drums = _drums with { Complexity = pad.X, Loudness = pad.Y };
        // Each Committed event runs one generate command with the latest Complexity and Loudness
        // stored by Changed.
        pad.Committed += (_, _) => Run();
        // Seed runs from 1 to 999999 and is rounded to an int. Editing it does not regenerate;
        // Generate or another live control does that.
        var seed = Field(1, 999999, _drums.Seed, 1, v => $"Seed {v:0}", v => _drums = _drums with { Seed = (int)Math.Round(v) }, 96);
        // Local builder so the Keep Others toggle gets its hover hint before it goes into the
        // parts panel.
        Button KeepOthers()
        {
            // Only flips KeepOtherParts; the new value takes effect the next time Run is called.
            var button = Toggle("Keep Others", _drums.KeepOtherParts, v => _drums = _drums with { KeepOtherParts = v });
            AlsaFen.App.Infrastructure.Hint.SetText(button, "Generate only the parts that are on and keep the notes of the others — for example, new hats over the same kick and snare.");

            return button;
        }

        // "New" picks a fresh seed, shows it and regenerates, so every random result can be
        // repeated later from the seed field.
        var reroll = new Button { Content = Icons.WithText(IconKind.Refresh, "New"), Classes = { "liveToggle" } };
        reroll.Click += (_, _) =>
        {
            // Random.Next excludes its upper bound, so the new seed falls between 1 and 999998,
            // inside the field's range.
            _drums = _drums with { Seed = Seeds.Next(1, 999999) };
            // Pushes the new seed into the field so the displayed value matches the one sent.
            seed.Value = _drums.Seed;
            Run();
        };
        // Explicit Generate is needed because the number fields and part toggles only store values
        // and never call Run.
        var generate = new Button { Content = "Generate", Classes = { "liveToggle", "on" }, MinWidth = 80 };
        generate.Click += (_, _) => Run();
        // Each part toggle writes one flag; a part that is off is left out of the generation.
        var parts = new WrapPanel
        {
            Width = 236,
            Children =
            {
                Toggle("Kick", _drums.Kick, v => _drums = _drums with { Kick = v }),
                Toggle("Snare", _drums.Snare, v => _drums = _drums with { Snare = v }),
                Toggle("Hi-Hat", _drums.HiHat, v => _drums = _drums with { HiHat = v }),
                Toggle("Perc", _drums.Percussion, v => _drums = _drums with { Percussion = v }),
                Toggle("Cymbals", _drums.Cymbals, v => _drums = _drums with { Cymbals = v }),
                KeepOthers(),
            }
        };
        // Fills and Swing are shown as percentages but stored as fractions. For example, Swing 25
        // % is stored as 0.25, and the field caps Swing at 0.5.
        flyout.Content = Frame(
            new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Caption("Drummer"),
                    styles,
                    pad,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 6,
                        Children = { Caption("Fills"), Field(0, 100, _drums.Fills * 100, 1, v => $"{v:0} %", v => _drums = _drums with { Fills = v / 100 }, 52), Caption("Swing"), Field(0, 50, _drums.Swing * 100, 1, v => $"{v:0} %", v => _drums = _drums with { Swing = v / 100 }, 52) }
                    },
                    parts,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { seed, reroll, generate } },
                },
            });
        // Run is a local function declared after the return; the handlers above reach it through
        // their closures.
        return flyout;

        // Packs the current drum options into the argument object of the clip.generateDrums
        // command.
        void Run()
        {
            // A single read of _drums, so every key comes from the same options value even if a
            // handler replaces _drums meanwhile.
            var drums = _drums;
            var args = new JsonObject
            {
                ["style"] = drums.Style.ToString(),
                ["complexity"] = drums.Complexity,
                ["loudness"] = drums.Loudness,
                ["fills"] = drums.Fills,
                ["swing"] = drums.Swing,
                ["kick"] = drums.Kick,
                ["snare"] = drums.Snare,
                ["hihat"] = drums.HiHat,
                ["percussion"] = drums.Percussion,
                ["cymbals"] = drums.Cymbals,
                ["seed"] = drums.Seed,
                ["keepOtherParts"] = drums.KeepOtherParts,
            };
            // Apply adds the track and clip ids and reports a rejected command in the status bar.
            Apply(vm, editor, "clip.generateDrums", args);
        }
    }

    // The melody generator: one undoable command replaces the clip's notes, live while drawing.
    public static Flyout Melody(MainViewModel vm, ClipEditorViewModel editor)
    {
        // Same layout and flow as the drum panel, with key, range and grid controls added.
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The same two-axis pad as the drum panel; here X sets melody Complexity and Y sets
        // Loudness.
        var pad = new DrummerPad();
        // Restores the stored pad position so reopening shows the last drawn point.
        pad.Set(_melody.Complexity, _melody.Loudness);
        var styles = new UniformGrid { Columns = 4, Width = 236 };
        var styleButtons = new List<Button>();
        // One button per MelodyStyle value, in enum order.
        foreach (var candidate in Enum.GetValues<MelodyStyle>())
        {
            var style = candidate;
            // R&B and Classical get display captions; every other style shows its enum name.
            var button = new Button
            {
                Content = style == MelodyStyle.RnB ? "R&B" : style == MelodyStyle.Classical ? "Classic" : style.ToString(),
                Classes = { "liveTab" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 1, 1),
            };
            button.Classes.Set("on", style == _melody.Style);
            button.Click += (_, _) =>
            {
                _melody = _melody with { Style = style };
                foreach (var other in styleButtons)
                    other.Classes.Set("on", other == button);
                Run();
            };
            styleButtons.Add(button);
            styles.Children.Add(button);
        }
        // Dragging only stores values; the command runs on Committed, as in the drum panel.
        pad.Changed += (_, _) => _melody = _melody with { Complexity = pad.X, Loudness = pad.Y };
        pad.Committed += (_, _) => Run();
        // Index into this array is the Root value: 0 is C, 11 is B.
        var roots = new[] { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
        // Step lengths in beats, paired by index with gridNames below. For example, index 3 is 1/3
        // beat, labelled "1/8 T", so the two arrays must stay in the same order.
        var grids = new[] { 0.5, 0.25, 0.125, 1.0 / 3, 1.0 / 6 };
        var gridNames = new[] { "1/8", "1/16", "1/32", "1/8 T", "1/16 T" };
        // The stored Root is used directly as the list index.
        var root = new ComboBox { ItemsSource = roots, SelectedIndex = _melody.Root, Width = 56, MinHeight = 20, FontSize = 10 };
        // SelectedIndex is -1 when nothing is selected; Math.Max turns that into 0, which is C.
        root.SelectionChanged += (_, _) => { _melody = _melody with { Root = Math.Max(0, root.SelectedIndex) }; Run(); };
        var scale = new ComboBox
        {
            ItemsSource = Enum.GetNames<MusicalScaleKind>(),
            SelectedIndex = (int)_melody.Scale, Width = 132, MinHeight = 20, FontSize = 10,
        };
        // The combo index is cast straight back to MusicalScaleKind, which matches only while the
        // enum values run 0, 1, 2… in declaration order, the same order Enum.GetNames lists them.
        scale.SelectionChanged += (_, _) => { _melody = _melody with { Scale = (MusicalScaleKind)Math.Max(0, scale.SelectedIndex) }; Run(); };
        // The stored step is matched with a 1e-9 tolerance because 1/3 and 1/6 are not exact
        // doubles. A step that is in no list entry gives -1 and falls back to index 0 (1/8).
        var grid = new ComboBox
        {
            ItemsSource = gridNames,
            SelectedIndex = Math.Max(0, Array.FindIndex(grids, g => Math.Abs(g - _melody.StepBeats) < 1e-9)),
            Width = 64, MinHeight = 20, FontSize = 10,
        };
        // Picks the step back out of the grids array by the selected index.
        grid.SelectionChanged += (_, _) => { _melody = _melody with { StepBeats = grids[Math.Max(0, grid.SelectedIndex)] }; Run(); };
        // Same seed range and rounding as the drum panel.
        var seed = Field(1, 999999, _melody.Seed, 1, v => $"Seed {v:0}", v => _melody = _melody with { Seed = (int)Math.Round(v) }, 96);
        // Rerolls with the process-wide Seeds RNG and regenerates at once.
        var reroll = new Button { Content = Icons.WithText(IconKind.Refresh, "New"), Classes = { "liveToggle" } };
        reroll.Click += (_, _) =>
        {
            _melody = _melody with { Seed = Seeds.Next(1, 999999) };
            seed.Value = _melody.Seed;
            Run();
        };
        // Needed because the Low, Range and Seed fields store values without regenerating.
        var generate = new Button { Content = "Generate", Classes = { "liveToggle", "on" }, MinWidth = 80 };
        generate.Click += (_, _) => Run();
        // Low runs from pitch 24 to 108 and is shown as a note name. Range is 5–36 semitones, so
        // the top pitch is Low + Range; for example, Low 60 with Range 12 ends at 72.
        flyout.Content = Frame(
            new StackPanel
            {
                Spacing = 6, Width = 236,
                Children =
                {
                    Caption("Melody"),
                    styles,
                    pad,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Caption("Key"), root, scale } },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 6,
                        Children = { Caption("Low"), Field(24, 108, _melody.LowPitch, 1, v => NoteModel.Name((int)Math.Round(v)), v => _melody = _melody with { LowPitch = (int)Math.Round(v) }, 48), Caption("Range"), Field(5, 36, _melody.Range, 1, v => $"{v:0} st", v => _melody = _melody with { Range = (int)Math.Round(v) }, 44), Caption("Grid"), grid }
                    },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { seed, reroll, generate } },
                },
            });
        // Run below is reached only through the handlers' closures.
        return flyout;

        // Packs the melody options into the argument object of clip.generateMelody.
        void Run()
        {
            // Density, Legato and Leaps have no control in this panel; they are sent as whatever
            // _melody already holds.
            var melody = _melody;
            var args = new JsonObject
            {
                ["style"] = melody.Style.ToString(),
                ["complexity"] = melody.Complexity,
                ["loudness"] = melody.Loudness,
                ["root"] = melody.Root,
                ["scale"] = melody.Scale.ToString(),
                ["lowPitch"] = melody.LowPitch,
                ["range"] = melody.Range,
                ["density"] = melody.Density,
                ["stepBeats"] = melody.StepBeats,
                ["legato"] = melody.Legato,
                ["leaps"] = melody.Leaps,
                ["seed"] = melody.Seed,
            };
            // Sent through the same Apply path as the drums.
            Apply(vm, editor, "clip.generateMelody", args);
        }
    }

    // ---------------------------------------------------------------------
    // MIDI tools — the "MIDI Tools" toolbar button: one panel with one tab
    // per tool (generators and transforms).
    // Every parameter is kept between tool switches.
    // ---------------------------------------------------------------------

    // The remembered state of the tabbed tool panel (one instance per app).
    private sealed class ToolState
    {
        /// <summary>
        /// Index of the active tab, 0–15, in the order of the labels array in Tools. BuildPage and
        /// ApplyTool switch on it.
        /// </summary>
        public int Tool;
        /// <summary>
        /// Strum spread in milliseconds; ApplyTool converts it to beats using the project tempo.
        /// </summary>
        public double StrumMs = 30;
        /// <summary>
        /// Strum curve, stored from -1 to 1; the field shows it ×100.
        /// </summary>
        public double StrumCurve;
        public StrumDirection StrumDirection;
        /// <summary>
        /// Keep Ends on by default, so strummed notes end together.
        /// </summary>
        public bool KeepEnds = true;
        /// <summary>
        /// Maximum timing offset in beats; the field shows thousandths of a beat.
        /// </summary>
        public double HumanizeTiming = 0.02;
        /// <summary>
        /// Maximum length change as a fraction of the note length.
        /// </summary>
        public double HumanizeLength = 0.1;
        public int HumanizeVelocity = 8;
        /// <summary>
        /// One seed shared by every tool that sends a seed, so editing it on one tab changes it for
        /// the others.
        /// </summary>
        public int Seed = 1;
        public ArpStyle Arp;
        /// <summary>
        /// Arp step in beats, one of the Tools grid values.
        /// </summary>
        public double ArpRate = 0.25;
        /// <summary>
        /// Arp note length as a fraction of the step.
        /// </summary>
        public double ArpGate = 0.8;
        public int ArpOctaves = 1;
        public StackKind Stack = StackKind.Triad;
        /// <summary>
        /// Euclidean rhythm: Steps cells, Pulses hits spread among them, Rotation shifts the
        /// pattern.
        /// </summary>
        public int Steps = 16;
        public int Pulses = 5;
        public int Rotation;
        /// <summary>
        /// Velocity of the ordinary Euclidean hits; Accent below is the other value sent with the
        /// rhythm.
        /// </summary>
        public int Velocity = 100;
        public int Accent = 120;
        public MelodyStyle MelodyStyle;
        /// <summary>
        /// Step length in beats, shared by Rhythm, Melody, Seed and Shape.
        /// </summary>
        public double StepBeats = 0.25;
        /// <summary>
        /// Note length as a fraction of the step, shared by Rhythm, Connect and Shape.
        /// </summary>
        public double Gate = 0.5;
        public double Complexity = 0.45;
        public double Density = 0.55;
        /// <summary>
        /// Step of the passing notes Connect inserts, in beats.
        /// </summary>
        public double ConnectRate = 0.25;
        public double ConnectDensity = 1;
        public OrnamentKind Ornament;
        /// <summary>
        /// Ornament length in beats, chosen from the grid list.
        /// </summary>
        public double OrnamentTime = 0.125;
        /// <summary>
        /// Ornament velocity as a fraction; the field shows a percentage.
        /// </summary>
        public double OrnamentVelocity = 0.6;
        public int GraceCount = 2;
        public bool GraceAbove = true;
        public SpanMode Span;
        /// <summary>
        /// A length in beats or a factor, depending on Span mode; the field allows 0.05 to 16.
        /// </summary>
        public double SpanValue = 1;
        /// <summary>
        /// Legato gap in beats; the field shows thousandths.
        /// </summary>
        public double SpanGap;
        /// <summary>
        /// Warp amount from -1 to 1; positive slows the phrase and negative speeds it up.
        /// </summary>
        public double Warp = 0.5;
        public VelocityShape VelocityShape;
        /// <summary>
        /// VelocityLow and VelocityHigh bound the velocity shape, each 1–127.
        /// </summary>
        public int VelocityLow = 40;
        public int VelocityHigh = 120;
        /// <summary>
        /// How much the shape replaces the notes' own velocities, from 0 to 1.
        /// </summary>
        public double VelocityAmount = 1;
        /// <summary>
        /// Number of equal parts each note is cut into, 1–64.
        /// </summary>
        public int ChopParts = 4;
        public ChopPattern ChopPattern;
        public double ChopGate = 0.9;
        /// <summary>
        /// Chop decay as a fraction; the field shows a percentage.
        /// </summary>
        public double ChopDecay;
        public RecombineTarget RecombineTarget;
        public RecombineMode RecombineMode;
        /// <summary>
        /// SeedLow and SeedHigh are MIDI pitches bounding the random notes; the defaults span one
        /// octave from 60.
        /// </summary>
        public int SeedLow = 60;
        public int SeedHigh = 72;
        public int SeedVoices = 1;
        public double SeedDensity = 0.5;
        /// <summary>
        /// SeedMin and SeedMax bound the random note lengths in beats.
        /// </summary>
        public double SeedMin = 0.25;
        public double SeedMax = 0.5;
        public ContourShape Contour = ContourShape.Arch;
        /// <summary>
        /// Lowest pitch of the contour line; ShapeRange adds semitones above it.
        /// </summary>
        public int ShapeLow = 60;
        public int ShapeRange = 12;
        public double ShapeDensity = 1;
        /// <summary>
        /// Index into MidiToolsMore.Progressions.
        /// </summary>
        public int Progression;
        /// <summary>
        /// Length of each chord in beats.
        /// </summary>
        public double ChordBeats = 4;
        public StackVoicing Voicing;
        public StackRhythm StackRhythm;
        /// <summary>
        /// Octave of the chords, shown as C followed by this number.
        /// </summary>
        public int ChordOctave = 3;
        public bool Seventh;
    }

    // The MIDI Tools panel: sixteen tabs, each page showing its parameters and a one-line hint;
    // Apply runs the tab's command on the selection, or the whole clip when nothing is selected.
    public static Flyout Tools(MainViewModel vm, ClipEditorViewModel editor)
    {
        // The flyout is rebuilt on each call, and the active tab and its values are restored from
        // _tools.
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // Shared width for the tab rows, hint and page, so the panel keeps one width whichever tab
        // is shown.
        const int Width = 372;
        // Indexed by tool number, so tabButtons[i] is the button for labels[i].
        var tabButtons = new List<Button>();
        // Holds the page of the active tab; SelectTool replaces its content.
        var page = new ContentControl();
        // Shows the active tool's one-line description; BuildPage sets its text.
        var hint = new TextBlock { Width = Width, FontSize = 10, TextWrapping = TextWrapping.Wrap, Classes = { "sectionTitle" } };
        // Step lengths in beats, paired by index with gridNames. This list adds a quarter note at
        // index 0, which unmatched values fall back to.
        double[] grids = [1, 0.5, 0.25, 0.125, 1.0 / 3, 1.0 / 6];
        string[] gridNames = ["1/4", "1/8", "1/16", "1/32", "1/8 T", "1/16 T"];
        // Position in this array is the tool number used by both switch statements below.
        string[] labels =
        [
            "Rhythm", "Melody", "Strum", "Humanize", "Arp", "Stack", "Connect", "Ornament",
            "Span", "Warp", "Velocity", "Chop", "Recombine", "Seed", "Shape", "Chords",
        ];
        // Generate | Transform — rows of six columns so all sixteen tabs are always visible.
        int[] generateTabs = [0, 1, 13, 14, 15];
        // Together with generateTabs this lists each of the sixteen tool numbers once. The rows
        // place buttons by these arrays, so on-screen order differs from tool numbers.
        int[] transformTabs = [2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];
        // Buttons are created in tool-number order, so tabButtons stays indexed by tool.
        for (var i = 0; i < labels.Length; i++)
        {
            // A `for` variable is one variable shared by all iterations, so without this copy
            // every click would see the final value of i.
            var index = i; // closure per iteration
            // The Name, such as "ToolRhythm", gives each tab a stable name in the visual tree.
            var button = new Button
            {
                Content = labels[i], Classes = { "liveTab" }, HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 1, 1), Name = $"Tool{labels[i]}",
            };
            button.Click += (_, _) => SelectTool(index);
            tabButtons.Add(button);
        }
        // Six columns: the five generator tabs leave one cell empty, and the eleven transform tabs
        // wrap into two rows.
        var generateRow = new UniformGrid { Columns = 6, Width = Width };
        foreach (var index in generateTabs)
            generateRow.Children.Add(tabButtons[index]);
        var transformRow = new UniformGrid { Columns = 6, Width = Width };
        foreach (var index in transformTabs)
            transformRow.Children.Add(tabButtons[index]);
        // A single Apply button; ApplyTool reads the active tab from _tools and not from the
        // button.
        var apply = new Button { Content = "Apply", Classes = { "liveToggle", "on" }, MinWidth = 80, Name = "ToolApply" };
        apply.Click += ApplyTool;
        // Runs once the buttons, page and hint exist, because SelectTool writes into all three; it
        // reopens the panel on the last tool used.
        SelectTool(_tools.Tool);
        flyout.Content = Frame(new StackPanel
        {
            Spacing = 6, Width = Width,
            Children =
            {
                Caption("MIDI Tools"),
                Caption("Generate"),
                generateRow,
                Caption("Transform"),
                transformRow,
                page,
                hint,
                Row(apply),
            },
        });
        // The local functions below are used through the closures set up above.
        return flyout;

        // Stores the tool, lights its tab alone and builds that tab's page, which also sets the
        // hint text.
        void SelectTool(int tool)
        {
            _tools.Tool = tool;
            for (var i = 0; i < tabButtons.Count; i++)
                tabButtons[i].Classes.Set("on", i == tool);
            // The page is rebuilt from _tools on every switch, so the fields always show the
            // stored values.
            page.Content = BuildPage(tool);
        }

        // Matches the stored step with a tolerance because 1/3 and 1/6 are inexact; a value in no
        // list entry selects 1/4.
        ComboBox GridCombo(double value, Action<double> set) => Combo(
            gridNames, Math.Max(0, Array.FindIndex(grids, g => Math.Abs(g - value) < 1e-9)),
            i => set(grids[i]), 64);

        // Note ids of the selection (null → the whole clip).
        JsonArray? Ids() => editor.Selection.Count == 0
            ? null
            : new JsonArray(editor.Selection.Select(id => (JsonNode)id).ToArray());

        // Selection time span go into args when something is selected, else the whole clip.
        void Span(JsonObject args)
        {
            // With no clip or an empty selection, no start or end keys are added.
            if (editor.Clip is not { } clip || editor.Selection.Count == 0)
                return;

            // Only selected notes of the current clip count toward the span.
            var notes = clip.Notes.Where(n => editor.Selection.Contains(n.Id)).ToList();
            // Start is the earliest selected note start.
            args["start"] = notes.Min(n => n.Start);
            // End is the latest selected note end, but at least 1/128 beat after the start, so the
            // span is never empty. For example, notes all starting and ending at 2.0 give end
            // 2.0078125.
            args["end"] = Math.Max(notes.Max(n => n.End), notes.Min(n => n.Start) + 1.0 / 128);
        }

        // Each case sets the hint and returns a page whose handlers write straight into _tools, so
        // edits persist without pressing Apply.
        Control BuildPage(int tool)
        {
            // t is the same object as _tools, so the lambdas below change the shared state.
            var t = _tools;
            switch (tool)
            {
                // Hits may be set above Steps here; ApplyTool clamps it to Steps before sending.
                case 0: // Rhythm — Euclidean rhythm on one pitch of the selection span or whole clip
                    hint.Text = "Euclidean rhythm on one pitch (the lowest selected note, else C1) over the selection's time span or the whole clip.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Steps"), Field(1, 64, t.Steps, 1, v => $"{v:0}", v => t.Steps = (int)Math.Round(v), 44),
                                Caption("Hits"), Field(0, 64, t.Pulses, 1, v => $"{v:0}", v => t.Pulses = (int)Math.Round(v), 44),
                                Caption("Rotate"), Field(-32, 32, t.Rotation, 1, v => $"{v:0}", v => t.Rotation = (int)Math.Round(v), 44)),
                            Row(Caption("Grid"), GridCombo(t.StepBeats, v => t.StepBeats = v),
                                Caption("Gate"), Field(5, 100, t.Gate * 100, 1, v => $"{v:0} %", v => t.Gate = v / 100, 52)),
                            Row(Caption("Velocity"), Field(1, 127, t.Velocity, 1, v => $"{v:0}", v => t.Velocity = (int)Math.Round(v), 44),
                                Caption("Accent"), Field(1, 127, t.Accent, 1, v => $"{v:0}", v => t.Accent = (int)Math.Round(v), 44)),
                        },
                    };

                // KeySummary is read when the page is built, so the hint shows the key as it was
                // when the tab was opened.
                case 1: // Melody — project-key melody over the selection span or whole clip
                    hint.Text = $"A melody in the project scale ({vm.KeySummary}) over the selection's time span or the whole clip; notes starting there are replaced.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Style"), Combo(Enum.GetNames<MelodyStyle>(), (int)t.MelodyStyle, v => t.MelodyStyle = (MelodyStyle)v, 96)),
                            Row(Caption("Complexity"), Field(0, 100, t.Complexity * 100, 1, v => $"{v:0} %", v => t.Complexity = v / 100, 52),
                                Caption("Density"), Field(5, 100, t.Density * 100, 1, v => $"{v:0} %", v => t.Density = v / 100, 52)),
                            Row(Caption("Grid"), GridCombo(t.StepBeats, v => t.StepBeats = v),
                                Caption("Seed"), Field(1, 999999, t.Seed, 1, v => $"{v:0}", v => t.Seed = (int)Math.Round(v), 70)),
                        },
                    };

                // Curve is shown from -100 to 100 and stored from -1 to 1.
                case 2: // Strum — spread chord notes over a fixed time, order, curve
                    hint.Text = "Chord notes start one after another; with Keep Ends the notes end together.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Time"), Field(0, 500, t.StrumMs, 1, v => $"{v:0} ms", v => t.StrumMs = v, 56),
                                Caption("Order"), Combo(["Up", "Down", "Alternate"], (int)t.StrumDirection, v => t.StrumDirection = (StrumDirection)v, 90)),
                            Row(Caption("Curve"), Field(-100, 100, t.StrumCurve * 100, 1, v => $"{v:0}", v => t.StrumCurve = v / 100, 52),
                                Toggle("Keep Ends", t.KeepEnds, v => t.KeepEnds = v)),
                        },
                    };

                // Timing is shown in thousandths of a beat. For example, 20 displays as ±0.020 b
                // and is stored as 0.02.
                case 3: // Humanize — random timing/velocity/length
                    hint.Text = "Random timing, velocity and length within the limits; the same seed repeats the result.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Timing"), Field(0, 250, t.HumanizeTiming * 1000, 1, v => $"±{v / 1000:0.000} b", v => t.HumanizeTiming = v / 1000, 76),
                                Caption("Velocity"), Field(0, 64, t.HumanizeVelocity, 1, v => $"±{v:0}", v => t.HumanizeVelocity = (int)Math.Round(v), 44)),
                            Row(Caption("Length"), Field(0, 100, t.HumanizeLength * 100, 1, v => $"±{v:0} %", v => t.HumanizeLength = v / 100, 52),
                                Caption("Seed"), Field(1, 999999, t.Seed, 1, v => $"{v:0}", v => t.Seed = (int)Math.Round(v), 70)),
                        },
                    };

                // The combo index is cast to ArpStyle, so these captions must keep the enum's
                // order.
                case 4: // Arp — chords into arpeggios
                    hint.Text = "Chords become arpeggios over their length.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Style"), Combo(["Up", "Down", "Up-Down", "Down-Up", "Converge", "Diverge", "As Played", "Random"], (int)t.Arp, v => t.Arp = (ArpStyle)v, 96),
                                Caption("Octaves"), Field(1, 4, t.ArpOctaves, 1, v => $"{v:0}", v => t.ArpOctaves = (int)Math.Round(v), 36)),
                            Row(Caption("Rate"), GridCombo(t.ArpRate, v => t.ArpRate = v),
                                Caption("Gate"), Field(5, 100, t.ArpGate * 100, 1, v => $"{v:0} %", v => t.ArpGate = v / 100, 52)),
                        },
                    };

                // Stack has one parameter, so a single row is returned instead of a stack of rows.
                case 5: // Stack — add notes above each note
                    hint.Text = $"Adds notes above each note: a fifth, an octave, or a chord of the project scale ({vm.KeySummary}).";
                    return Row(Caption("Add"), Combo(["Fifth", "Octave", "Triad", "Seventh", "Ninth"], (int)t.Stack, v => t.Stack = (StackKind)v, 96));

                // Gate here is the shared Gate, so it also changes Rhythm and Shape.
                case 6: // Connect — fill the melodic gaps with scale passing notes
                    hint.Text = $"Fills the gaps of the melody with passing notes that walk by steps of the scale ({vm.KeySummary}) toward the next note.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Rate"), GridCombo(t.ConnectRate, v => t.ConnectRate = v),
                                Caption("Density"), Field(5, 100, t.ConnectDensity * 100, 1, v => $"{v:0} %", v => t.ConnectDensity = v / 100, 52)),
                            Row(Caption("Gate"), Field(5, 100, t.Gate * 100, 1, v => $"{v:0} %", v => t.Gate = v / 100, 52),
                                Caption("Seed"), Field(1, 999999, t.Seed, 1, v => $"{v:0}", v => t.Seed = (int)Math.Round(v), 70)),
                        },
                    };

                // Notes and From Above are shown for both kinds and are sent whatever kind is
                // chosen.
                case 7: // Ornament — grace notes
                    hint.Text = "Flam: a softer note just before each note. Grace: quick notes that run into each note by scale steps.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Kind"), Combo(["Flam", "Grace"], (int)t.Ornament, v => t.Ornament = (OrnamentKind)v, 80),
                                Caption("Time"), GridCombo(t.OrnamentTime, v => t.OrnamentTime = v)),
                            Row(Caption("Velocity"), Field(5, 100, t.OrnamentVelocity * 100, 1, v => $"{v:0} %", v => t.OrnamentVelocity = v / 100, 52),
                                Caption("Notes"), Field(1, 4, t.GraceCount, 1, v => $"{v:0}", v => t.GraceCount = (int)Math.Round(v), 36),
                                Toggle("From Above", t.GraceAbove, v => t.GraceAbove = v)),
                        },
                    };

                // Value steps by 0.05; Gap is shown in thousandths of a beat and stored in beats.
                case 8: // Span — note lengths
                    hint.Text = "Legato: each note lasts to the next one (less the gap). Fixed: one length for all. Scale: lengths × the factor (below 1 — staccato).";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Mode"), Combo(["Legato", "Fixed", "Scale"], (int)t.Span, v => t.Span = (SpanMode)v, 80)),
                            Row(Caption("Length / ×"), Field(0.05, 16, t.SpanValue, 0.05, v => $"{v:0.##}", v => t.SpanValue = v, 52),
                                Caption("Gap"), Field(0, 1000, t.SpanGap * 1000, 1, v => $"{v / 1000:0.000} b", v => t.SpanGap = v / 1000, 70)),
                        },
                    };

                // The field shows -100 to 100; for example, 50 is stored as 0.5.
                case 9: // Warp — squeeze/stretch the phrase time
                    hint.Text = "Bends time over the notes' span: positive slows down (the notes spread out), negative speeds up.";
                    return Row(Caption("Amount"), Field(-100, 100, t.Warp * 100, 1, v => $"{v:0}", v => t.Warp = v / 100, 52));

                // Amount 100 % uses the shape alone; lower values mix it with the notes' own
                // velocities, as the hint describes.
                case 10: // Velocity — shape velocities over the span
                    hint.Text = "Velocities follow a shape over the notes' time span; Amount mixes it with their own.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Shape"), Combo(["Ramp Up", "Ramp Down", "Triangle", "Valley", "Sine", "Random"], (int)t.VelocityShape, v => t.VelocityShape = (VelocityShape)v, 96),
                                Caption("Amount"), Field(0, 100, t.VelocityAmount * 100, 1, v => $"{v:0} %", v => t.VelocityAmount = v / 100, 52)),
                            Row(Caption("Low"), Field(1, 127, t.VelocityLow, 1, v => $"{v:0}", v => t.VelocityLow = (int)Math.Round(v), 44),
                                Caption("High"), Field(1, 127, t.VelocityHigh, 1, v => $"{v:0}", v => t.VelocityHigh = (int)Math.Round(v), 44)),
                        },
                    };

                // Gate and Decay are shown as percentages and stored as fractions.
                case 11: // Chop — split into parts
                    hint.Text = "Splits each note into equal parts; the pattern keeps all, the odd, the even or random parts.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Parts"), Field(1, 64, t.ChopParts, 1, v => $"{v:0}", v => t.ChopParts = (int)Math.Round(v), 44),
                                Caption("Pattern"), Combo(["All", "Odd", "Even", "Random"], (int)t.ChopPattern, v => t.ChopPattern = (ChopPattern)v, 80)),
                            Row(Caption("Gate"), Field(5, 100, t.ChopGate * 100, 1, v => $"{v:0} %", v => t.ChopGate = v / 100, 52),
                                Caption("Decay"), Field(0, 100, t.ChopDecay * 100, 1, v => $"{v:0} %", v => t.ChopDecay = v / 100, 52)),
                        },
                    };

                // Seed is shown here because Shuffle uses it; Rotate and Reverse ignore nothing in
                // the panel but still send it.
                case 12: // Recombine — shuffle material between notes
                    hint.Text = "The notes keep their times but trade pitch, velocity or length: rotated, reversed or shuffled.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Trade"), Combo(["Pitch", "Velocity", "Length"], (int)t.RecombineTarget, v => t.RecombineTarget = (RecombineTarget)v, 80),
                                Caption("How"), Combo(["Rotate", "Reverse", "Shuffle"], (int)t.RecombineMode, v => t.RecombineMode = (RecombineMode)v, 80)),
                            Row(Caption("Seed"), Field(1, 999999, t.Seed, 1, v => $"{v:0}", v => t.Seed = (int)Math.Round(v), 70)),
                        },
                    };

                // Lengths step by 1/16 beat (0.0625) between 0.0625 and 4 beats; pitch fields show
                // note names.
                case 13: // Seed — random notes of the project scale
                    hint.Text = $"Random notes of the project scale ({vm.KeySummary}) between Low and High over the selection's time span or the whole clip.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Low"), Field(0, 127, t.SeedLow, 1, v => NoteModel.Name((int)Math.Round(v)), v => t.SeedLow = (int)Math.Round(v), 44),
                                Caption("High"), Field(0, 127, t.SeedHigh, 1, v => NoteModel.Name((int)Math.Round(v)), v => t.SeedHigh = (int)Math.Round(v), 44),
                                Caption("Voices"), Field(1, 4, t.SeedVoices, 1, v => $"{v:0}", v => t.SeedVoices = (int)Math.Round(v), 36)),
                            Row(Caption("Grid"), GridCombo(t.StepBeats, v => t.StepBeats = v),
                                Caption("Density"), Field(5, 100, t.SeedDensity * 100, 1, v => $"{v:0} %", v => t.SeedDensity = v / 100, 52)),
                            Row(Caption("Length"), Field(0.0625, 4, t.SeedMin, 0.0625, v => $"{v:0.###} b", v => t.SeedMin = v, 56),
                                Caption("to"), Field(0.0625, 4, t.SeedMax, 0.0625, v => $"{v:0.###} b", v => t.SeedMax = v, 56),
                                Caption("Seed"), Field(1, 999999, t.Seed, 1, v => $"{v:0}", v => t.Seed = (int)Math.Round(v), 70)),
                        },
                    };

                // Grid and Gate are the shared StepBeats and Gate values.
                case 14: // Shape — a line following a contour
                    hint.Text = $"A line that follows a contour in the project scale ({vm.KeySummary}) over the selection's time span or the whole clip.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Shape"), Combo(["Rise", "Fall", "Arch", "Valley", "Wave", "Zigzag"], (int)t.Contour, v => t.Contour = (ContourShape)v, 80),
                                Caption("Low"), Field(0, 127, t.ShapeLow, 1, v => NoteModel.Name((int)Math.Round(v)), v => t.ShapeLow = (int)Math.Round(v), 44),
                                Caption("Range"), Field(0, 48, t.ShapeRange, 1, v => $"{v:0} st", v => t.ShapeRange = (int)Math.Round(v), 44)),
                            Row(Caption("Grid"), GridCombo(t.StepBeats, v => t.StepBeats = v),
                                Caption("Density"), Field(5, 100, t.ShapeDensity * 100, 1, v => $"{v:0} %", v => t.ShapeDensity = v / 100, 52),
                                Caption("Gate"), Field(5, 100, t.Gate * 100, 1, v => $"{v:0} %", v => t.Gate = v / 100, 52)),
                        },
                    };

                // Any tool number not matched above, 15 in practice, lands on the Chords page.
                default: // Chords — chord progression
                    hint.Text = $"A chord progression of the project scale ({vm.KeySummary}) over the selection's time span or the whole clip.";
                    return new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(Caption("Progression"), Combo(MidiToolsMore.Progressions.Select(p => p.Name).ToArray(), t.Progression, v => t.Progression = v, 120),
                                Caption("Chord"), Field(0.25, 16, t.ChordBeats, 0.25, v => $"{v:0.##} b", v => t.ChordBeats = v, 52)),
                            Row(Caption("Voicing"), Combo(["Close", "Open", "Wide"], (int)t.Voicing, v => t.Voicing = (StackVoicing)v, 72),
                                Caption("Rhythm"), Combo(["Sustain", "Pulse", "Offbeat"], (int)t.StackRhythm, v => t.StackRhythm = (StackRhythm)v, 80)),
                            Row(Caption("Octave"), Field(0, 6, t.ChordOctave, 1, v => $"C{v:0}", v => t.ChordOctave = (int)Math.Round(v), 44),
                                Toggle("Seventh", t.Seventh, v => t.Seventh = v)),
                        },
                    };
            }
        }

        // Must switch on the same numbers as BuildPage. Generators call Span to add a time range;
        // transforms send noteIds from Ids.
        void ApplyTool(object? _, RoutedEventArgs e)
        {
            var t = _tools;
            JsonObject args;
            string command;
            switch (t.Tool)
            {
                // Tool 0, Euclidean rhythm.
                case 0:
                    command = "note.generateRhythm";
                    args = new JsonObject
                    {
                        ["steps"] = t.Steps,
                        ["pulses"] = Math.Min(t.Pulses, t.Steps),
                        ["rotation"] = t.Rotation,
                        ["stepBeats"] = t.StepBeats,
                        ["gate"] = t.Gate,
                        ["velocity"] = t.Velocity,
                        ["accent"] = t.Accent,
                        ["pitch"] = editor.Clip is { } clip
                            ? clip.Notes.Where(n => editor.Selection.Contains(n.Id)).Select(n => n.Pitch).DefaultIfEmpty(36).Min()
                            : 36,
                    };
                    Span(args);
                    break;

                // No key is sent; the hint names the project scale as the source.
                case 1:
                    command = "note.generateMelody";
                    args = new JsonObject
                    {
                        ["style"] = t.MelodyStyle.ToString(),
                        ["complexity"] = t.Complexity,
                        ["density"] = t.Density,
                        ["stepBeats"] = t.StepBeats,
                        ["seed"] = t.Seed,
                    };
                    Span(args);
                    break;

                // Strum needs its spread in beats, not milliseconds.
                case 2:
                    command = "note.strum";
                    args = new JsonObject
                    {
                        ["step"] = Math.Min(4, t.StrumMs * vm.Session.Project.Tempo / 60000),
                        ["direction"] = t.StrumDirection.ToString(),
                        ["curve"] = t.StrumCurve,
                        ["keepEnds"] = t.KeepEnds,
                        ["noteIds"] = Ids(),
                    };
                    break;

                // Humanize sends its limits, the shared seed and the selected ids.
                case 3:
                    command = "note.humanize";
                    args = new JsonObject
                    {
                        ["timing"] = t.HumanizeTiming,
                        ["velocity"] = t.HumanizeVelocity,
                        ["length"] = t.HumanizeLength,
                        ["seed"] = t.Seed,
                        ["noteIds"] = Ids(),
                    };
                    break;

                // Arpeggiate sends the shared seed, which the Random style can use.
                case 4:
                    command = "note.arpeggiate";
                    args = new JsonObject
                    {
                        ["style"] = t.Arp.ToString(),
                        ["rate"] = t.ArpRate,
                        ["gate"] = t.ArpGate,
                        ["octaves"] = t.ArpOctaves,
                        ["seed"] = t.Seed,
                        ["noteIds"] = Ids(),
                    };
                    break;

                // Stack has only its kind and the ids.
                case 5:
                    command = "note.stack";
                    args = new JsonObject { ["kind"] = t.Stack.ToString(), ["noteIds"] = Ids() };
                    break;

                // Connect uses the shared Gate and Seed.
                case 6:
                    command = "note.connect";
                    args = new JsonObject
                    {
                        ["rate"] = t.ConnectRate, ["gate"] = t.Gate, ["density"] = t.ConnectDensity, ["seed"] = t.Seed,
                        ["noteIds"] = Ids(),
                    };
                    break;

                // Ornament sends every field whatever kind is chosen.
                case 7:
                    command = "note.ornament";
                    args = new JsonObject
                    {
                        ["kind"] = t.Ornament.ToString(),
                        ["time"] = t.OrnamentTime,
                        ["velocity"] = t.OrnamentVelocity,
                        ["count"] = t.GraceCount,
                        ["above"] = t.GraceAbove,
                        ["noteIds"] = Ids(),
                    };
                    break;

                // Span mode goes as its enum name; value and gap are in the units stored above.
                case 8:
                    command = "note.span";
                    args = new JsonObject
                    {
                        ["mode"] = t.Span.ToString(), ["value"] = t.SpanValue, ["gap"] = t.SpanGap,
                        ["noteIds"] = Ids(),
                    };
                    break;

                // Time warp sends only the amount and the ids.
                case 9:
                    command = "note.timeWarp";
                    args = new JsonObject { ["amount"] = t.Warp, ["noteIds"] = Ids() };
                    break;

                // Velocity shape sends low, high, amount and the shared seed.
                case 10:
                    command = "note.shapeVelocity";
                    args = new JsonObject
                    {
                        ["shape"] = t.VelocityShape.ToString(),
                        ["low"] = t.VelocityLow, ["high"] = t.VelocityHigh,
                        ["amount"] = t.VelocityAmount, ["seed"] = t.Seed,
                        ["noteIds"] = Ids(),
                    };
                    break;

                // Chop sends its pattern as the enum name.
                case 11:
                    command = "note.chop";
                    args = new JsonObject
                    {
                        ["parts"] = t.ChopParts, ["pattern"] = t.ChopPattern.ToString(),
                        ["gate"] = t.ChopGate, ["decay"] = t.ChopDecay, ["seed"] = t.Seed,
                        ["noteIds"] = Ids(),
                    };
                    break;

                // Recombine sends target and mode as enum names.
                case 12:
                    command = "note.recombine";
                    args = new JsonObject
                    {
                        ["target"] = t.RecombineTarget.ToString(), ["mode"] = t.RecombineMode.ToString(),
                        ["seed"] = t.Seed, ["noteIds"] = Ids(),
                    };
                    break;

                // The shared StepBeats is sent under the key "grid" here, not "stepBeats".
                case 13:
                    command = "note.generateSeed";
                    args = new JsonObject
                    {
                        ["low"] = t.SeedLow, ["high"] = t.SeedHigh,
                        ["grid"] = t.StepBeats, ["density"] = t.SeedDensity, ["voices"] = t.SeedVoices,
                        ["minLength"] = t.SeedMin, ["maxLength"] = t.SeedMax, ["seed"] = t.Seed,
                    };
                    Span(args);
                    break;

                // Shape also sends StepBeats as "grid" and uses the shared Gate.
                case 14:
                    command = "note.generateShape";
                    args = new JsonObject
                    {
                        ["shape"] = t.Contour.ToString(), ["low"] = t.ShapeLow, ["range"] = t.ShapeRange,
                        ["grid"] = t.StepBeats, ["density"] = t.ShapeDensity, ["gate"] = t.Gate,
                        ["seed"] = t.Seed,
                    };
                    Span(args);
                    break;

                // Chords, reached for tool 15 and any other unmatched number.
                default:
                    command = "note.generateChords";
                    args = new JsonObject
                    {
                        ["progression"] = t.Progression, ["chordBeats"] = t.ChordBeats,
                        ["voicing"] = t.Voicing.ToString(), ["rhythm"] = t.StackRhythm.ToString(),
                        ["seventh"] = t.Seventh, ["octave"] = t.ChordOctave,
                    };
                    Span(args);
                    break;
            }
            // Ids returns null when nothing is selected, and the key is then dropped so the
            // command sees no noteIds key at all; for tabs that never set it, Remove does nothing.
            if (args["noteIds"] == null)
                args.Remove("noteIds");
            // All tools share Apply, so a missing clip or a rejected command is reported the same
            // way.
            Apply(vm, editor, command, args);
        }
    }

    /// <summary>
    /// Runs one clip command with the current track and clip attached, and reports a failure
    /// in the status bar.
    /// </summary>
    private static void Apply(MainViewModel vm, ClipEditorViewModel editor, string command, JsonObject args)
    {
        // With no MIDI or pattern clip open, nothing runs and the status bar says so.
        if (editor.Clip is not { } clip)
        {
            vm.SetInfo("Select a MIDI or pattern clip first.");

            return;
        }
        // Added after the callers build their args, so these two keys always name the editor's
        // current track and clip.
        args["trackId"] = editor.TrackId;
        args["clipId"] = clip.Id;
        // Only argument, invalid-operation and command exceptions become a status message; any
        // other exception propagates out of the click handler.
        try
        {
            vm.Execute(command, args);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or CommandException)
        {
            vm.SetInfo(exception.Message);
        }
    }

    // A small vertically centred label for panel rows.
    private static TextBlock Caption(string text) => new()
    {
        Text = text, FontSize = 10, Classes = { "sectionTitle" }, VerticalAlignment = VerticalAlignment.Center,
    };

    // The panel background around a generator flyout.
    private static Border Frame(Control content) => new()
    {
        Classes = { "device" }, Padding = new Thickness(8), Child = content, Width = double.NaN,
    };

    // A compact numeric field; set() receives the edited value.
    private static DragNumberBox Field(double min, double max, double value, double step,
        Func<double, string> format, Action<double> set, double width = 64)
    {
        // FineStep is a tenth of the normal step, so a 1-unit field moves in 0.1 steps during fine
        // drags.
        var box = new DragNumberBox
        {
            Minimum = min, Maximum = max, Value = value, Step = step, FineStep = step / 10,
            Width = width, Height = 18, Classes = { "field" }, Formatter = format,
        };
        // Each change both shows the new value in the box and pushes it to the caller's setter.
        box.ValueChanging += (_, e) => { box.Value = e.Value; set(e.Value); };

        // Returned so callers can set Value later, as the reroll buttons do.
        return box;
    }

    // A dark two-state pill toggle (the flat look of the clip toolbar controls).
    private static Button Toggle(string text, bool on, Action<bool> set)
    {
        // MinWidth 54 keeps short labels such as "Kick" at a common pill size.
        var button = new Button { Content = text, Classes = { "liveToggle" }, MinWidth = 54 };
        button.Classes.Set("on", on);
        button.Click += (_, _) =>
        {
            // The current state is read from the "on" class, not from the captured flag, so the
            // visible state decides what the next click sets.
            on = !button.Classes.Contains("on");
            button.Classes.Set("on", on);
            set(on);
        };

        // The setter runs on every click, so the stored flag always follows the button.
        return button;
    }

    // A compact dark dropdown; set() receives the clamped index.
    internal static ComboBox Combo(string[] items, int selected, Action<int> set, double width = 96)
    {
        // The starting index is used unchecked; callers pass stored indices or enum values.
        var box = new ComboBox
        {
            ItemsSource = items,
            SelectedIndex = selected,
            Width = width,
            MinHeight = 20,
            FontSize = 10,
        };
        // A SelectedIndex of -1 (no selection) is passed on as 0.
        box.SelectionChanged += (_, _) => set(Math.Max(0, box.SelectedIndex));

        return box;
    }

    // A horizontal row of panel controls with even spacing.
    internal static StackPanel Row(params Control[] items)
    {
        // Spacing 6 matches the vertical spacing of the panels.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var item in items)
            row.Children.Add(item);

        // Items appear left to right in the order given.
        return row;
    }
}
