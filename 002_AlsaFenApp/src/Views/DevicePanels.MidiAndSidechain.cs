/*
 * Builds the editing panels for several MIDI devices (step sequencer, Euclid, note echo, Turing,
 * poly arp) and several audio devices, plus the MIDI From and sidechain choosers, as nested
 * horizontal and vertical stacks made through a PanelBuilder. Each panel method takes the builder
 * and the device's view model, and parameter-bound controls are made by builder calls keyed by
 * parameter name strings, so a key must match the device's parameter name. Panels with tabs keep
 * the chosen tab in a local captured by closures and either repaint a display or swap a
 * ContentControl's content. Each Refresh or Rebuild runs once while the panel is built and again
 * on the b.OnBox or b.OnParam notifications it subscribes to. Sidechain edits all go through
 * box.SetSidechain, which takes the source track id, point and gain together, so each edit
 * restates the two values it keeps.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public static partial class DevicePanels
{
    // ---- Step Sequencer: two 16-step pages, five lanes ----

    private static Control StepSequencer(PanelBuilder b, DeviceBoxViewModel box)
    {
        // page and lane are locals captured both by the tab callbacks and by the grid's getter
        // lambdas, so the grid reads the current tab each time it paints rather than a value
        // copied at build time.
        var page = 0;
        var lane = 0;
        // grid is declared before the tabs because their callbacks are made first, and it stays
        // null until it is assigned below; the null-conditional calls in the callbacks allow for
        // that.
        StepGrid? grid = null;

        // Switching a lane or page tab repaints the grid.
        var lanes = b.Tabs(["Note", "Velocity", "Length", "Chance", "Mod"], () => lane,
            i =>
            {
                lane = i;
                grid?.InvalidateVisual();
            }, 54);

        // Page index 0 shows steps 1–16 and index 1 shows steps 17–32, matching the two labels.
        var pages = b.Tabs(["1–16", "17–32"], () => page,
            i =>
            {
                page = i;
                grid?.InvalidateVisual();
            }, 44);

        // Given getters instead of values, the grid needs only InvalidateVisual after a tab change
        // to show the new page or lane.
        grid = new StepGrid(box, () => page, () => lane);

        var grids = b.Section(null, PanelBuilder.V(3, PanelBuilder.H(10, lanes, pages),
            b.Display(grid, 384, 116)), true);

        var controls = b.Section(null, PanelBuilder.H(4,
            PanelBuilder.V(3, b.Box("steps", "Steps", 70), b.Choose("rate", "Rate", 70),
                b.Choose("direction", "Direction", 70),
                b.Segments("trigger", 2, 35, ["Play", "Key"])),
            PanelBuilder.V(3, b.Choose("root", "Root", 70), b.Choose("scale", "Scale", 70),
                b.Box("transpose", "Transpose", 70), b.Toggle("thru", "Thru", 70)),
            PanelBuilder.V(3, b.Small("swing", "Swing", 46), b.Small("gate", "Gate", 46),
                b.Small("mod_amount", "Mod", 46))), false);

        return PanelBuilder.H(3, grids, controls);
    }

    // ---- Euclid: the wheel display, four lane tabs and the shared controls ----

    private static Control Euclid(PanelBuilder b, DeviceBoxViewModel box)
    {
        // lane is the selected tab index that the Tabs getter reports and that Rebuild passes to
        // BurstLane to form the parameter key prefix.
        var lane = 1;
        var row = new ContentControl();

        // The whole row is rebuilt because every key in it embeds the lane: with ln substituted,
        // the same six fields bind to e{ln}_steps, e{ln}_pulses and so on for the chosen lane.
        void Rebuild()
        {
            var ln = PanelBuilder.BurstLane(lane);
            row.Content = PanelBuilder.H(3,
                b.Box($"e{ln}_steps", "Steps", 70),
                b.Box($"e{ln}_pulses", "Pulses", 66),
                b.Box($"e{ln}_rotate", "Rot", 52),
                b.Choose($"e{ln}_note", "Note", 76),
                b.Choose($"e{ln}_velocity", "Velocity", 76),
                b.Box($"e{ln}_shrink", "Subdiv", 58));
        }

        // Called once here so the row has content before any tab is clicked; the tab callback
        // calls it again after changing lane.
        Rebuild();
        var lanes = b.Tabs(["Lane 1", "Lane 2", "Lane 3", "Lane 4"], () => lane,
            i => { lane = i; Rebuild(); }, 48);

        // The right-hand controls carry no lane prefix, so they stay bound to the same parameters
        // across tab switches.
        return PanelBuilder.H(3,
            b.Section(null, b.Display(new EuclidDisplay(box), 132, 132), true),
            b.Section(null, PanelBuilder.V(3, lanes, row), false),
            b.Section(null, PanelBuilder.H(4,
                PanelBuilder.V(3, b.Choose("rate", "Rate", 60), b.Box("accent", "Accent", 60),
                    b.Toggle("thru", "Thru", 60)),
                PanelBuilder.V(3, b.Small("swing", "Swing", 46), b.Small("gate", "Gate", 46))), false));
    }

    // ---- Note Echo: the echo display beside its controls ----

    private static Control NoteEcho(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Lays the echo display beside three columns of echo controls.
        return PanelBuilder.H(3,
            b.Section(null, b.Display(new NoteEchoDisplay(box), 220, 96), true),
            b.Section(null, PanelBuilder.H(4,
                PanelBuilder.V(3, b.Choose("time", "Time", 64), b.Box("repeats", "Repeats", 64),
                    b.Box("pitch", "Pitch", 64)),
                PanelBuilder.V(3, b.Small("decay", "Decay", 46), b.Small("length", "Length", 46)),
                PanelBuilder.V(3, b.Toggle("dry", "Dry", 56), b.Toggle("scale", "Scale", 56))), false));
    }

    // ---- Turing: the register display beside its controls ----

    private static Control Turing(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Lays the register display beside five columns of controls, with change as the only knob.
        return PanelBuilder.H(3,
            b.Section(null, b.Display(new TuringDisplay(box), 200, 72), true),
            b.Section(null, PanelBuilder.H(4,
                PanelBuilder.V(3, b.Choose("rate", "Rate", 60), b.Box("length", "Length", 60),
                    b.Box("seed", "Seed", 60)),
                PanelBuilder.V(3, b.Knob("change", "Change", 54)),
                PanelBuilder.V(3, b.Box("base", "Base", 56), b.Box("range", "Range", 56),
                    b.Toggle("scale", "Scale", 56)),
                PanelBuilder.V(3, b.Small("density", "Density", 46), b.Small("gate", "Gate", 46),
                    b.Toggle("thru", "Thru", 46)),
                PanelBuilder.V(3, b.Box("velocity", "Velocity", 56), b.Box("accent", "Accent", 56))), false));
    }

    // ---- Poly Arp: rhythm, octave and velocity lanes under the running display ----

    private static Control PolyArp(PanelBuilder b, DeviceBoxViewModel box)
    {
        var lane = 0;
        var row = new ContentControl();

        // Lane 0 binds the r_ rhythm keys and lane 1 the o_ octave keys; any other value falls to
        // the default arm and binds the v_ velocity keys.
        void Rebuild()
        {
            row.Content = lane switch
            {
                0 => PanelBuilder.H(3, b.Choose("r_shape", "Shape", 72),
                    b.Segments("r_kind", 2, 60, ["Pat", "Euc"]), b.Box("r_length", "Length", 60),
                    b.Box("r_hits", "Fill", 60), b.Box("r_wave", "Span", 60),
                    b.Box("r_wshift", "Shift", 60)),
                1 => PanelBuilder.H(3, b.Choose("o_shape", "Shape", 72),
                    b.Box("o_length", "Length", 60),
                    b.Box("o_low", "Low", 60), b.Box("o_high", "High", 60)),
                _ => PanelBuilder.H(3, b.Choose("v_shape", "Shape", 72),
                    b.Box("v_length", "Length", 60),
                    b.Box("v_low", "Low", 60), b.Box("v_high", "High", 60)),
            };
        }

        Rebuild();
        var lanes = b.Tabs(["Rhythm", "Octave", "Velocity"], () => lane,
            i => { lane = i; Rebuild(); }, 58);

        // r_length, o_length and v_length also appear in the lane rows, so one length can have two
        // controls on screen, both bound by the same key.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new PolyArpDisplay(box), 300, 84), lanes, row), true),
            b.Section(null, PanelBuilder.H(4,
                PanelBuilder.V(3, b.Choose("order", "Order", 72), b.Choose("rate", "Rate", 72),
                    b.Box("octaves", "Octaves", 72)),
                PanelBuilder.V(3, b.Box("r_length", "Rhythm", 56), b.Box("o_length", "Octave", 56),
                    b.Box("v_length", "Velocity", 56)),
                PanelBuilder.V(3, b.Small("gate", "Gate", 46), b.Small("swing", "Swing", 46),
                    b.Toggle("latch", "Latch", 46))), false));
    }

    // ---- MIDI From: the source chooser in the card's header ----

    private static Control MidiFrom(PanelBuilder b, DeviceBoxViewModel box, double width)
    {
        // A device that does not accept MIDI From gets an empty Panel, so callers can place the
        // result without checking.
        if (!box.AcceptsMidiFrom) return new Panel();

        // Below 150 the button takes the full width with its caption above it; otherwise the
        // caption sits beside it. With width 200, the button is 150 wide, and the 48-wide caption
        // plus the stack's spacing of 2 fill the other 50.
        var drawer = width < 150;
        var source = new Button { Classes = { "liveChooser" }, Width = drawer ? width : width - 50, Height = 16,
            HorizontalContentAlignment = HorizontalAlignment.Center, Name = "MidiFromSource" };
        Hint.SetText(source,
            "MIDI From: the MIDI track whose notes this device plays — its clips and live input, with or without an instrument there. Own Track: the notes of this track.");
        // Building and handling the source menu is left to the builder; this method only shows the
        // chosen name.
        source.Click += (_, _) => b.OpenMidiFromMenu(source);

        void Refresh()
        {
            source.Content = box.MidiFromName;
        }

        Refresh();
        // The "MidiFrom" notification re-runs Refresh, so the button text follows a choice made in
        // the menu or anywhere else.
        b.OnBox("MidiFrom", Refresh);
        return drawer
            ? PanelBuilder.V(1, b.Caption("MIDI From", double.NaN), source)
            : PanelBuilder.H(2, b.Caption("MIDI From", 48), source);
    }

    // ---- Sidechain: the source chooser, the Pre/Post/Mix point row and the gain ----

    private static (Button Source, StackPanel Points, DragNumberBox Gain) SidechainParts(
        PanelBuilder b, DeviceBoxViewModel box, double width, double pointWidth)
    {
        // The parts are returned unplaced so the caller can arrange them; the in-place panel below
        // passes a width of 104 and a point width of 34.
        var source = new Button { Classes = { "liveChooser" }, Width = width,
            HorizontalContentAlignment = HorizontalAlignment.Center, Name = "SidechainSource" };
        Hint.SetText(source,
            "Audio From: the track this device listens to (its detector, envelope, the Vocoder's External carrier or Psy Bass's Kick-Lock).");
        // points is kept so Refresh can reach the buttons by index. The loop casts each index to
        // SidechainPoint, so word i and hint i must describe enum value i.
        var points = new List<Button>();
        var pointRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        var pointWords = new[] { "Pre", "Post", "Mix" };
        var pointHints = new[]
        {
            "Pre FX: before the source track's effects.",
            "Post FX: after its effects, before the fader.",
            "Post Mixer: after its fader and mute.",
        };
        // The gain runs from −24 to +24 dB with 0.1 steps and 0.01 fine steps. The formatter puts
        // a plus sign on positive values and a minus sign on negative ones under the invariant
        // culture, so 3.4 shows as "+3.4 dB" and −0.5 as "−0.5 dB".
        var gain = new DragNumberBox { Width = width, Height = 18, Minimum = -24, Maximum = 24,
            DefaultValue = 0, Step = .1, FineStep = .01,
            Formatter = v => v.ToString("+0.0;−0.0;0.0",
                System.Globalization.CultureInfo.InvariantCulture) + " dB",
            Name = "SidechainGain" };
        Hint.SetText(gain,
            "Sidechain gain: drag vertically (Shift — fine), click to type, Alt-click or Delete resets.");

        // The gesture is open only between drag start and drag end, so every change of one drag
        // is one undo step; outside a drag each edit is its own step.
        IDisposable? gesture = null;
        for (var i = 0; i < 3; i++)
        {
            var point = (SidechainPoint)i;
            var button = new Button { Content = pointWords[i], Width = pointWidth, Classes = { "liveTab" } };
            Hint.SetText(button, pointHints[i]);
            // Only the point changes here; the routed source and gain are passed back unchanged.
            button.Click += (_, _) =>
            {
                // Only a routed sidechain has a point to move.
                if (box.Sidechain is { } sidechain) box.SetSidechain(sidechain.SourceTrackId, point, sidechain.GainDb);
            };
            points.Add(button);
            pointRow.Children.Add(button);
        }

        source.Click += (_, _) =>
        {
            // The chooser: no sidechain, then every other track; a dismissed menu changes nothing.
            var menu = new ContextMenu();
            var none = new MenuItem { Header = "No Sidechain" };
            // Clearing sends source id 0 and also resets the point to Post FX and the gain to 0
            // dB.
            none.Click += (_, _) => box.SetSidechain(0, SidechainPoint.PostFx, 0);
            menu.Items.Add(none);
            foreach (var (id, name) in box.SidechainSources)
            {
                var item = new MenuItem { Header = name };
                var pick = id;
                // A new source keeps the current point and gain when a sidechain is routed, and
                // falls back to Post FX and 0 dB when none is.
                item.Click += (_, _) => box.SetSidechain(pick, box.Sidechain?.Point ?? SidechainPoint.PostFx, box.Sidechain?.GainDb ?? 0);
                menu.Items.Add(item);
            }
            menu.Open(source);
        };
        // ??= reuses an open gesture if a second start arrives before a completion, so only one
        // gesture is open at a time.
        gain.DragStarted += (_, _) => gesture ??= box.BeginGesture("Sidechain Gain");
        // Disposing closes the undo step, and clearing the field lets the next drag open a new
        // one.
        gain.DragCompleted += (_, _) => { gesture?.Dispose(); gesture = null; };
        // Each intermediate drag value is written to the model. With no sidechain routed the drag
        // changes nothing there, and the next Refresh puts the box back to 0.
        gain.ValueChanging += (_, e) =>
        {
            if (box.Sidechain is { } sidechain) box.SetSidechain(sidechain.SourceTrackId, sidechain.Point, e.Value);
        };

        void Refresh()
        {
            source.Content = box.SidechainSourceName;
            var buttons = points.ToArray();
            // The channelUsed class marks the button whose index matches the routed point. With no
            // sidechain the comparison against null is false for all three, so none is marked.
            for (var i = 0; i < 3; i++) buttons[i].Classes.Set("channelUsed", box.Sidechain?.Point == (SidechainPoint)i);
            gain.Value = box.Sidechain?.GainDb ?? 0;
        }

        Refresh();
        // The same "Sidechain" notification drives both this Refresh and the fold Refresh in the
        // in-place variant.
        b.OnBox("Sidechain", Refresh);
        return (source, pointRow, gain);
    }

    // The in-place variant: the sidechain settings, folded away behind a narrow button while
    // the sidechain is off.
    private static Control Sidechain(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Point buttons 34 wide, three in a row with spacing 1, come to 104, the same width as the
        // chooser and the gain box.
        var (source, pointRow, gain) = SidechainParts(b, box, 104, 34);
        var panel = b.Section("Sidechain", PanelBuilder.V(3, b.Caption("Audio From", double.NaN),
            source, pointRow, b.Caption("Gain", double.NaN), gain), false);

        var fold = new Button { Classes = { "liveTab" }, Width = 18, MinHeight = 64,
            VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0),
            Name = "SidechainFold" };
        // The narrow fold shows the letters S and C stacked above a right chevron, since an
        // 18-wide button has no room for a word.
        fold.Content = new StackPanel
        {
            Spacing = 2, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "S\nC", FontSize = 9, TextAlignment = TextAlignment.Center },
                Icons.Make(IconKind.ChevronRight, 8),
            },
        };
        Hint.SetText(fold, "Sidechain: let this device listen to another track. Click to show the settings.");
        fold.Click += (_, _) => box.SidechainExpanded = true;

        var hide = new Button { Content = Icons.Make(IconKind.ChevronLeft, 8), Width = 16, Height = 14,
            Padding = new Thickness(0), FontSize = 9, Classes = { "liveTab" }, Name = "SidechainHide" };
        hide.Click += (_, _) => box.SidechainExpanded = false;

        // open holds the settings and the hide button. Both open and fold go into one layered
        // Panel at the same spot, and Refresh keeps exactly one of them visible.
        var open = PanelBuilder.H(1, panel, PanelBuilder.V(0, hide));
        var layered = new Panel();
        layered.Children.Add(open);
        layered.Children.Add(fold);

        void Refresh()
        {
            // Visibility follows SidechainExpanded, not whether a source is routed. The fold and
            // hide clicks only set that flag, so the swap happens when a "Sidechain" notification
            // re-runs this method.
            var enabled = box.SidechainExpanded;
            open.IsVisible = enabled;
            fold.IsVisible = !enabled;
        }

        Refresh();
        b.OnBox("Sidechain", Refresh);
        return layered;
    }

    // ---- Glue Compressor: the needle meter beside its controls ----

    private static Control Glue(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Lays the needle meter and its two toggles beside threshold, makeup, range, ratio and
        // timing, then a separate column holding the dry/wet knob.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new NeedleDisplay(box), 156, 96),
                PanelBuilder.H(3, b.Toggle("soft_clip", "Soft Clip", 76),
                    b.Box("sc_hpf", "SC HPF", 76))), true),
            b.Section(null, PanelBuilder.V(3,
                PanelBuilder.H(2, b.Large("threshold", "Thresh", 56), b.Knob("makeup", "Makeup", 50), b.Knob("range", "Range", 50)),
                PanelBuilder.H(3, PanelBuilder.V(1, b.Caption("Ratio", double.NaN), b.Segments("ratio", 3, 30, ["2", "4", "10"])),
                    b.Choose("attack", "Attack", 60), b.Choose("release", "Release", 60))), false),
            b.Section(null, PanelBuilder.V(4, b.Spacer(24), b.Knob("mix", "Dry/Wet", 56)), false));
    }

    // ---- Multiband Dynamics: three bands, one row each, curve on top ----

    private static Control Multiband(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The same field list drives both the header captions and each band row, so the columns
        // line up. Adding a field adds a column to both and widens the display through the height
        // formula.
        var fields = new (string suffix, string label)[]
        {
            ("below_thr", "Below"), ("above_thr", "Above"), ("below_ratio", "Ratio B"),
            ("above_ratio", "Ratio A"), ("attack", "Attack"), ("release", "Release"),
            ("gain", "Gain"),
        };
        double w = 50, lw = 66;

        // The empty 66-wide border sits over each row's on and solo toggles: 44 + 20 plus one
        // spacing of 2 makes 66.
        var header = PanelBuilder.H(2,
            (from f in fields select b.Caption(f.label, w)).Prepend<Control>(new Border { Width = lw }).ToArray());

        // High sits on top.
        var bands = (from band in new[] { ("high", "High"), ("mid", "Mid"), ("low", "Low") }
            select PanelBuilder.H(2,
                new Control[] { b.Toggle(band.Item1 + "_on", band.Item2, 44), b.Toggle(band.Item1 + "_solo", "S", 20) }
                    .Concat(from f in fields select b.Box(band.Item1 + "_" + f.suffix, "", w))
                    .ToArray())).ToArray();

        // The header row sits first, above the high, mid and low rows.
        var editor = PanelBuilder.V(2, (new[] { header }).Concat(bands).ToArray());
        // The value equals one editor row's width: 66 + 7 × 50 + 7 gaps × 2 = 430. The display
        // above is given 428.
        var height = 64 + fields.Length * w + (fields.Length + 1) * 2;

        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new BandDynamicsDisplay(box), height - 2, 96), editor), true),
            b.Section(null, PanelBuilder.V(3,
                PanelBuilder.H(2, b.Box("low_freq", "Low/Mid", 62), b.Box("high_freq", "Mid/High", 62)),
                PanelBuilder.H(1, b.Small("amount", "Amount", 42), b.Small("time", "Time", 42),
                    b.Small("input", "Input", 42)),
                PanelBuilder.H(2, b.Small("output", "Output", 42),
                    PanelBuilder.V(2, b.Spacer(2), b.Segments("detector", 2, 38, ["Peak", "RMS"]),
                        b.Toggle("soft_knee", "Knee", 77)))), false));
    }

    // ---- Transient Shaper: detector, crossover and a shape section ----

    private static Control TransientShaper(PanelBuilder b, DeviceBoxViewModel box)
    {
        // band picks the parameter suffix through BurstLane and sets the threshold for the overlay
        // flag.
        var band = 0;
        var shape = new ContentControl();

        void Rebuild()
        {
            // overlay is true when multiband is on and the bands value is below band + 1; it is
            // passed to all four shape controls.
            var overlay = b.Param("multiband") && b.Param("bands") < band + 1;
            var n = PanelBuilder.BurstLane(band);
            shape.Content = b.Section("Shape", PanelBuilder.H(3,
                b.Large($"attack{n}", "Attack", 56, overlay),
                b.Large($"release{n}", "Release", 56, overlay),
                b.Knob($"shape{n}", "Shape", 50, overlay),
                b.Knob($"fade{n}", "Fade", 50, overlay)), false);
        }

        Rebuild();
        // Both parameters feed overlay, so a change to either rebuilds the whole Shape section.
        b.OnParam("multiband", Rebuild);
        b.OnParam("bands", Rebuild);

        // The bands selector and the Crossover section are tied to multiband, and the 2 / 3 and 3
        // / 4 boxes add conditions of bands >= 3 and >= 4. Each When lists the parameters its
        // condition reads.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new TransientDisplay(box), 210, 96),
                PanelBuilder.H(4, b.Toggle("multiband", "Multiband", 68),
                    b.When(b.Segments("bands", 3, 22, ["2", "3", "4"]), () => b.Param("multiband"), ["multiband"]),
                    b.Toggle("delta", "Delta", 46))), true),
            shape,
            b.Section("Detector", PanelBuilder.V(3,
                b.Large("sensitivity", "Sensitivity", 64),
                PanelBuilder.H(1, b.Small("attack_time", "Attack", 44), b.Small("release_time", "Release", 44))), false),
            b.When(b.Section("Crossover", PanelBuilder.V(3,
                b.Box("xover1", "1 / 2", 58),
                b.When(b.Box("xover2", "2 / 3", 58), () => b.Param("multiband") && b.Param("bands") >= 3, ["multiband", "bands"]),
                b.When(b.Box("xover3", "3 / 4", 58), () => b.Param("multiband") && b.Param("bands") >= 4, ["multiband", "bands"])), false),
                () => b.Param("multiband"), ["multiband"]),
            b.Section(null, PanelBuilder.V(3, b.Knob("output", "Output", 54), b.Knob("mix", "Dry/Wet", 54)), false));
    }

    // ---- Stereo Imager: band display, band editor and vectorscope ----

    private static Control StereoImager(PanelBuilder b, DeviceBoxViewModel box)
    {
        var selected = 0;
        var global = false;
        var host = new ContentControl();
        // display is declared nullable before Rebuild because Rebuild refers to it and is defined
        // before display is made.
        ImagerBandDisplay? display = null;

        void Rebuild()
        {
            host.Content = b.ImagerBand(selected, global);
            display?.InvalidateVisual();
        }

        // The display reads the selection through a getter and reports clicks to b.PlotSelect
        // instead of setting selected itself.
        display = new ImagerBandDisplay(box, () => selected, i => b.PlotSelect(i));

        // Selection swaps the band editor and updates the display's own Selected field before
        // repainting. It runs only after display is assigned, so it uses display without a null
        // check.
        void Selection(int i)
        {
            host.Content = b.ImagerBand(i, global);
            display.Selected = i;
            display.InvalidateVisual();
        }

        Selection(selected);
        // The shared selection setter updates the local first, so the display's getter and a later
        // Rebuild agree with the editor shown.
        b.ShareSelection(() => selected, i => { selected = i; Selection(i); });
        // When the band count changes, the editor is rebuilt for the same selected index and the
        // display is repainted.
        b.OnParam("bands", Rebuild);

        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, b.Display(display, 226, 112),
                PanelBuilder.H(4, b.Segments("bands", 4, 18, ["1", "2", "3", "4"]),
                    b.Segments("crossover", 2, 64, ["Min Phase", "Linear"]))), true),
            host,
            b.Section(null, b.Display(new ImagerVectorscope(box), 98, 132), true));
    }

    // ---- Spacer: the display and stereo modes beside its controls ----

    private static Control Spacer(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Lays the display and its stereo mode selector beside the amount knob, band, timing,
        // sidechain gain and dry/wet controls.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new SpacerDisplay(box), 236, 112),
                b.Segments("stereo", 5, 44, SpacerLayout.StereoModes.ToArray())), true),
            b.Section(null, PanelBuilder.V(3,
                PanelBuilder.H(3, b.Knob("amount", "Amount", 58),
                    PanelBuilder.V(3, PanelBuilder.H(1, b.Small("low", "Low", 42), b.Small("high", "High", 42)),
                        PanelBuilder.H(1, b.Small("attack", "Attack", 42), b.Small("release", "Release", 42)))),
                PanelBuilder.H(1, b.Small("sc_gain", "SC Gain", 50), b.Small("mix", "Dry/Wet", 50))), false));
    }
}
