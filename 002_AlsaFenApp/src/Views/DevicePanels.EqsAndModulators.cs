/*
 * Builds the Avalonia control trees for the equalizer, modulation-effect and CV-modulator device
 * panels. Each method asks the PanelBuilder b for parameter controls keyed by parameter id strings
 * and arranges them into rows, columns and sections with PanelBuilder.H, PanelBuilder.V and
 * b.Section. The band-based EQ panels keep a local selected band index that their closures
 * capture. The display reads that index through a getter, and b.ShareSelection registers the same
 * getter with a marking function. Controls wrapped in b.When are shown only while a predicate on a
 * parameter value holds, and the id of the parameter the predicate reads is passed along with it.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public static partial class DevicePanels
{
    /// <summary>
    /// Lays out the graphic EQ: a response display over eight band tabs, a band host, and an output
    /// column.
    /// </summary>
    private static Control Equalizer(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Zero-based band index, so 1 starts on the second band. It is applied to the display and
        // the tabs by the Mark(selected) call further down.
        var selected = 1;
        // Sits in the returned row between the display section and the output section.
        var bandHost = new ContentControl();
        var buttons = new List<Button>();
        EqDisplay display = null!;
        // The display reads the current band through the getter and routes a band picked on it to
        // b.Select, the same entry point the tabs use.
        display = new EqDisplay(box, () => selected, w => b.Select(w));

        // Below the display: each band's power toggle over a tab that selects the band.
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        // One column per band, w = 0 to 7, shown to the user as 1 to 8.
        for (int w = 0; w < 8; w++)
        {
            // The for variable w is shared across iterations, so without this copy every Click
            // lambda would see its final value of 8.
            int index = w;
            // Each band's power toggle binds to an id built from its one-based number; index 2
            // gives "b3_on" with the label "3". Eight 40-wide columns with 1 of spacing come to
            // 327, close to the display's 326 width.
            var power = b.Toggle($"b{index + 1}_on", (index + 1).ToString(CultureInfo.InvariantCulture), 40);
            var button = new Button
            {
                Content = Icons.Make(IconKind.ChevronUp, size: 8), Width = 40, Height = 12,
                FontSize = 9, Classes = { "liveTab", "blue" }, Padding = new Thickness(0),
            };
            // Clicking goes through the builder rather than calling Mark directly, so the
            // selection change passes through the path shared with the display.
            button.Click += (_, _) => b.Select(index);
            buttons.Add(button);
            tabs.Children.Add(PanelBuilder.V(1, power, button));
        }

        // Stores the band, redraws the display so it reflects the new selection, and gives the
        // "selected" class to tab w only. A w outside 0 to 7 stores the value but highlights no
        // tab.
        void Mark(int w)
        {
            selected = w;
            display.InvalidateVisual();
            for (int i = 0; i < buttons.Count; i++)
                buttons[i].Classes.Set("selected", i == w);
        }
        // Marks the initial band so the second tab starts highlighted.
        Mark(selected);
        // Hands the builder a getter and setter for this panel's selection, so the builder can
        // read and change the selected band.
        b.ShareSelection(() => selected, w => Mark(w));

        // Output and Scale knobs stacked in a column to the right of the band host.
        var placeOutput = b.Section(null, PanelBuilder.V(4, b.Knob("output", "Output", 54), b.Knob("scale", "Scale", 54)), false);

        return PanelBuilder.H(3, b.Section(null, PanelBuilder.V(3, b.Display(display, 326, 128), tabs), true), bandHost, placeOutput);
    }

    /// <summary>The dynamic EQ: the same band rack, plus a mode choice that swaps the band rack
    /// for a de-esser — listen at its frequency, reduce when it gets sibilant.</summary>
    private static Control DynamicEq(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Starts on the third band, with zero-based index 2.
        var selected = 2;
        var bandHost = new ContentControl();
        var buttons = new List<Button>();
        DynamicEqDisplay display = null!;
        display = new DynamicEqDisplay(box, () => selected, w => b.Select(w));

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        // Same eight-band tab row as the graphic EQ. At 33 wide, eight columns plus spacing come
        // to 271, close to the 270-wide display.
        for (int w = 0; w < 8; w++)
        {
            // Per-iteration copy, so each Click lambda keeps its own band.
            int index = w;
            // The toggle's id comes from DynamicEqLayout.Param with the one-based band number and
            // the "on" suffix.
            var power = b.Toggle(DynamicEqLayout.Param(index + 1, "on"), (index + 1).ToString(CultureInfo.InvariantCulture), 33);
            var button = new Button
            {
                Content = Icons.Make(IconKind.ChevronUp, size: 8), Width = 33, Height = 12,
                FontSize = 9, Classes = { "liveTab", "blue" }, Padding = new Thickness(0),
            };
            button.Click += (_, _) => b.Select(index);
            buttons.Add(button);
            tabs.Children.Add(PanelBuilder.V(1, power, button));
        }

        // Same marking as the graphic EQ: store, redraw, and highlight only tab w.
        void Mark(int w)
        {
            selected = w;
            display.InvalidateVisual();
            for (int i = 0; i < buttons.Count; i++)
                buttons[i].Classes.Set("selected", i == w);
        }
        Mark(selected);
        // Shares this panel's selection with the builder, like the graphic EQ.
        b.ShareSelection(() => selected, w => Mark(w));

        // The "mode" segments give 0 for EQ and 1 for De-Esser. Every predicate below splits at
        // 0.5.
        var placeOutput = b.Section(null, PanelBuilder.V(3, b.Segments("mode", 1, 58, ["EQ", "De-Esser"]), b.Small("output", "Output", 58), b.Toggle("analyzer", "Spectrum", 58)), false);

        // The de-esser faces: swap the band rack for sibilance tools.
        var deess = b.Section("De-Esser", PanelBuilder.V(3,
            PanelBuilder.H(2, b.Box("ds_low", "Low", 72), b.Box("ds_high", "High", 72), b.Toggle("ds_listen", "Listen", 50)),
            PanelBuilder.H(2, b.Small("ds_thresh", "Thresh", 44), b.Small("ds_range", "Range", 44), b.Small("ds_release", "Release", 44),
                PanelBuilder.V(1, b.Spacer(12), b.Segments("ds_wide", 2, 34, ["Split", "Wide"])))), false);

        // The tabs and the band host show while mode is below 0.5, and the de-esser section shows
        // while it is 0.5 or more. The predicates are complementary, so exactly one face is
        // visible. An unset mode reads as 0 and gives the EQ face.
        return PanelBuilder.H(3, b.Section(null, PanelBuilder.V(3, b.Display(display, 270, 108), b.When(tabs, () => b.Value("mode", 0) < 0.5, "mode")), true),
            b.When(bandHost, () => b.Value("mode", 0) < 0.5, "mode"),
            b.When(deess, () => b.Value("mode", 0) >= 0.5, "mode"),
            placeOutput);
    }

    /// <summary>The mastering EQ: a band rack under its display, stepped through band by band.</summary>
    private static Control MasteringEq(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Builds a small icon button with a name and a hover hint. It is used for the three
        // navigation buttons.
        Button Nav(IconKind icon, string name, string hint)
        {
            var button = new Button { Content = Icons.Make(icon, size: 8), Width = 22, Height = 16, Padding = new Thickness(0), Classes = { "liveTab" }, Name = name };
            Hint.SetText(button, hint);
            return button;
        }

        var selected = 1;
        var bandHost = new ContentControl();
        MasteringEqDisplay display = null!;
        // Unlike the other EQs, the display is handed Mark itself. A band picked on the display
        // updates the local selection and redraws it directly, without going through b.Select.
        display = new MasteringEqDisplay(box, () => selected, Mark) { Name = "MasteringEqDisplay" };

        var previous = Nav(IconKind.ChevronLeft, "MasteringEqPrevious", "Previous band.");
        var next = Nav(IconKind.ChevronRight, "MasteringEqNext", "Next band.");
        var add = Nav(IconKind.Plus, "MasteringEqAdd", "Add a band (or double-click the display). Double-click or right-click a band's marker to remove it; Cmd/Ctrl+click types its numbers.");

        // There are no tabs to highlight here, so marking only stores the band and redraws the
        // display.
        void Mark(int w)
        {
            selected = w;
            display.InvalidateVisual();
        }

        // Steps back with wrap-around, so band 0 goes to the last band, MasteringEqLayout.Bands - 1.
        previous.Click += (_, _) => b.Select(Mod(selected - 1, MasteringEqLayout.Bands));
        // Steps forward with wrap-around. From the last band, MasteringEqLayout.Bands - 1, the
        // index becomes Bands, and Mod brings it back to 0.
        next.Click += (_, _) => b.Select(Mod(selected + 1, MasteringEqLayout.Bands));
        // Adding a band is left entirely to the builder. Nothing in this method changes the
        // selection.
        add.Click += (_, _) => b.AddMasteringEqBand();

        Mark(selected);
        // Registers the getter and Mark with the builder, as the other EQs do.
        b.ShareSelection(() => selected, Mark);

        // Navigation row under the display: the step and add buttons, then the analyzer choice,
        // the sidechain-analyzer toggle and the scale choice.
        var navigation = PanelBuilder.H(2, previous, next, add,
            b.Choose("analyzer", "", 74), b.Toggle("sc_analyzer", "SC", 30), b.Choose("scale", "", 52));

        // A modulo that stays in 0 to n - 1 for negative values. Plain % would return -1 for -1 %
        // 8, but (-1 % 8 + 8) % 8 gives 7. n must be non-zero.
        static int Mod(int value, int n) => (value % n + n) % n;
        var phase = b.Choose("phase", "", 84);
        // The resolution choice appears only when the phase parameter reads 0.5 or more, which
        // makes it depend on the phase choice.
        var resolution = b.When(b.Choose("resolution", "", 84), () => b.Value("phase", 0) >= 0.5, "phase");
        var autoGain = b.Toggle("auto_gain", "Auto Gain", 84);
        var output = b.Small("output", "Output", 40);
        var mid = b.Small("mid", "Mid", 40);
        var side = b.Small("side", "Side", 40);

        // Returns the display section with its navigation row, then the band host, then the phase
        // and output controls.
        return PanelBuilder.H(3, b.Section(null, PanelBuilder.V(3, b.Display(display, 262, 108), navigation), true), bandHost,
            b.Section(null, PanelBuilder.H(3, PanelBuilder.V(3, phase, resolution, autoGain), PanelBuilder.V(2, output, PanelBuilder.H(2, mid, side))), false));
    }

    /// <summary>The match EQ: a reference and this track's input are captured, and the filter
    /// follows the difference between them.</summary>
    private static Control MatchEq(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The capture buttons come from ActionButton with a label, a control name, a hover hint
        // and a width.
        var reference = ActionButton("Reference", "MatchCaptureReference", "Capture the reference: route the reference track to the sidechain (Audio From), press, play it, press again.", 62);
        var input = ActionButton("Input", "MatchCaptureInput", "Capture this track's input: press, play the material, press again.", 62);
        var both = ActionButton("Both", "MatchCaptureBoth", "Capture the reference (sidechain) and the input at the same time.", 62);

        var file = new Button { Content = Icons.Make(IconKind.Folder, size: 10), Width = 26, Height = 16, Padding = new Thickness(0), Classes = { "liveTab" }, Name = "MatchReferenceFile" };
        Hint.SetText(file, "Use the spectrum of an audio file as the reference (WAV, AIFF, FLAC, MP3, OGG).");
        var clear = new Button { Content = Icons.Make(IconKind.Trash, size: 10), Width = 26, Height = 16, Padding = new Thickness(0), Classes = { "liveTab" }, Name = "MatchClear" };
        Hint.SetText(clear, "Forget both captures (the filter becomes flat).");
        // Status line kept to 128 wide; longer text is cut with an ellipsis.
        var status = new TextBlock { FontSize = 9, Width = 128, TextTrimming = TextTrimming.CharacterEllipsis, Classes = { "sectionTitle" }, Name = "MatchStatus" };

        var capturing = 0;   // 0 none, 1 reference, 2 input, 3 both
        // Records the capture code and shows "Reference…", "Input…" or "Both…" for 1, 2 or 3. Any
        // other code, including 0, clears the status.
        void ShowCapture(int w) { capturing = w; status.Text = w == 1 ? "Reference…" : w == 2 ? "Input…" : w == 3 ? "Both…" : ""; }
        // The display gets ShowCapture as a callback, so it can update the capture code and the
        // status text.
        var display = new MatchEqDisplay(box, ShowCapture) { Name = "MatchEqDisplay" };

        // Routing comes before arming, so the capture path is set up before capture starts for the
        // chosen target. The three buttons pass 1, 2 and 3, all non-zero, and so show "Keep the
        // audio flowing".
        void Store(int target)
        {
            MatchCapture.Route(box, true); MatchCapture.Arm(box, target);
            status.Text = target != 0 ? "Keep the audio flowing" : "Play the other source";
        }
        reference.Click += (_, _) => Store(1);
        input.Click += (_, _) => Store(2);
        both.Click += (_, _) => Store(3);
        // Clears the captures, turns the routing off, and resets both the local capture code and
        // the status.
        clear.Click += (_, _) => { MatchCapture.Clear(box); MatchCapture.Route(box, false); capturing = 0; status.Text = ""; };
        // Awaits the file picker and uses only the first path returned. The break stops after one
        // file, and an empty result changes nothing.
        file.Click += async (_, _) =>
        {
            foreach (var path in await PickAudioFilesAsync(file)) { MatchCapture.UseFile(box, path); status.Text = ""; break; }
        };

        // Starts with no capture and a blank status.
        ShowCapture(0);
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, b.Display(display, 248, 108),
                PanelBuilder.H(2, b.Choose("channels", "", 56), b.Choose("phase", "", 66), b.When(b.Choose("resolution", "", 60), () => b.Value("phase", 0) >= 0.5, "phase"), b.Toggle("analyzer", "Spectrum", 58))), true),
            b.Section("Capture", PanelBuilder.V(3, PanelBuilder.H(2, reference, input), PanelBuilder.H(2, both, file, clear), status), false),
            b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, b.Small("amount", "Amount", 42), b.Choose("smoothing", "Smooth", 54), b.Small("low", "Low", 42), b.Small("high", "High", 42)),
                PanelBuilder.H(2, b.Small("max_boost", "Boost", 42), b.Small("max_cut", "Cut", 42), b.Small("output", "Output", 42))), false));
    }

    /// <summary>The auto filter: the filter box made a circuit — a modulator turning the cutoff.</summary>
    private static Control AutoFilter(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Large cutoff knob heading the left column, above the mode, slope and circuit choices.
        var frequency = b.Large("cutoff", "Freq", 76);
        var mode = b.Choose("mode", "", 76);
        var slope = b.Segments("slope", 2, 37, ["12", "24"]);
        var circuit = b.Segments("circuit", 2, 37, ["Clean", "Warm"]);
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, frequency, mode, slope, circuit), false),
            b.Section(null, b.Display(new FilterResponseDisplay(box, "cutoff", "resonance",
                hz => LiveResponse.AutoFilter(box, hz), () => LiveResponse.AutoFilter(box, b.Value("cutoff", 1000)),
                ["mode", "slope", "drive", "output"], null, 24, -36), 178, 136), true),
            b.Section(null, PanelBuilder.V(3,
                PanelBuilder.H(1, b.Caption("LFO", 26), b.Small("lfo_amount", "Amount", 42), b.Small("lfo_rate", "Rate", 42), b.Choose("lfo_division", "Rate", 42), b.Small("lfo_phase", "Phase", 42)),
                PanelBuilder.H(3, b.Choose("lfo_shape", "", 92), b.Toggle("lfo_sync", "Sync", 60)),
                PanelBuilder.H(1, b.Caption("Env", 26), b.Small("env_amount", "Amount", 42), b.Small("env_attack", "Attack", 42), b.Small("env_release", "Release", 42))), false),
            b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, b.Small("resonance", "Res", 46), b.Small("drive", "Drive", 46)), PanelBuilder.H(2, b.Small("mix", "Dry/Wet", 46), b.Small("output", "Output", 46))), false));
    }

    /// <summary>The phaser: a swept comb of all-pass stages, feedback closing the band.</summary>
    private static Control Phaser(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Six stage counts, 2 to 12 in steps of two.
        var stages = b.Segments("stages", 6, 30, ["2", "4", "6", "8", "10", "12"]);
        var frequency = b.Knob("frequency", "Freq", 50);
        var amount = b.Knob("amount", "Amount", 50);
        var rate = b.Knob("rate", "Rate", 50);
        // The synced division shares the "Rate" label with the free rate knob. Both are always
        // shown and the sync toggle sits alongside them.
        var division = b.Choose("division", "Rate", 50);
        var feedback = b.Knob("feedback", "Feedback", 50);
        var stereo = b.Knob("stereo", "Stereo", 50);
        var spread = b.Knob("spread", "Spread", 50);
        var sync = b.Toggle("sync", "Sync", 50);
        var mix = b.Knob("mix", "Dry/Wet", 56);
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, b.Display(new PhaserDisplay(box), 186, 104), stages), true),
            b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, frequency, amount, rate, division), PanelBuilder.H(2, feedback, stereo, spread), sync), false),
            b.Section(null, PanelBuilder.V(4, b.Spacer(24), mix), false));
    }

    /// <summary>The tremolo: level swung to a rate, or the image panned by one.</summary>
    private static Control AutoPan(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Two-way choice between Pan and Tremolo, placed under the pan display.
        var mode = b.Segments("mode", 2, 84, ["Pan", "Tremolo"]);
        var shape = b.Choose("shape", "", 170);
        var amount = b.Large("amount", "Amount", 58);
        var rate = b.Knob("rate", "Rate", 54);
        var division = b.Choose("division", "Rate", 54);
        var phase = b.Knob("phase", "Phase", 58);
        var sync = b.Toggle("sync", "Sync", 54);
        var invert = b.Toggle("invert", "Invert", 54);
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, b.Display(new PanDisplay(box), 170, 92), mode, shape), true),
            b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, amount, rate, division), PanelBuilder.H(2, phase, PanelBuilder.V(3, b.Spacer(10), sync, invert))), false));
    }

    /// <summary>The bit crusher: the sample rate and the bit depth held, with what the filters
    /// around the stage are worth.</summary>
    private static Control Bitcrusher(PanelBuilder b, DeviceBoxViewModel box)
    {
        var rate = b.Large("rate", "Rate", 58);
        var bits = b.Large("bits", "Bits", 58);
        var jitter = b.Knob("jitter", "Jitter", 58);
        var shape = b.Knob("shape", "Shape", 58);
        var mix = b.Knob("mix", "Dry/Wet", 56);
        var output = b.Knob("output", "Output", 56);
        // The Pre, Post and DC toggles sit under the crush display. Rate and bits are large knobs
        // in the middle column, and mix and output form the last column.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, b.Display(new CrushDisplay(box), 170, 112), PanelBuilder.H(2, b.Toggle("pre_filter", "Pre", 56), b.Toggle("post_filter", "Post", 56), b.Toggle("dc_shift", "DC", 56))), true),
            b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, rate, bits), PanelBuilder.H(2, jitter, shape)), false),
            b.Section(null, PanelBuilder.V(4, mix, output), false));
    }

    /// <summary>The echo: the delay time typed or synced, the feedback path cut at each
    /// end; after that the line's imperfections — wow, noise, a duck — and what the sum sounds
    /// like.</summary>
    private static Control Echo(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Sync, the typed time, the synced division and the offset are all shown together in the
        // first column.
        var sync = b.Toggle("sync", "Sync", 76);
        var time = b.Large("time", "Time", 76);
        var division = b.Choose("division", "Time", 76);
        var offset = b.Knob("offset", "Offset", 76);
        // The low and high cuts are number boxes placed under the echo display.
        var lowCut = b.Box("low_cut", "Low Cut", 83);
        var highCut = b.Box("high_cut", "High Cut", 83);
        var feedback = b.Knob("feedback", "Feedback", 50);
        var input = b.Knob("input", "Input", 50);
        var wow = b.Knob("wow", "Wow", 50);
        var rate = b.Knob("wow_rate", "Rate", 50);
        var noise = b.Knob("noise", "Noise", 50);
        var ducking = b.Knob("ducking", "Ducking", 50);
        // Ping Pong, mix and output make up the final column.
        var pingPong = b.Toggle("ping_pong", "Ping Pong", 64);
        var mix = b.Knob("mix", "Dry/Wet", 64);
        var output = b.Knob("output", "Output", 64);
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, sync, time, division, offset), false),
            b.Section(null, PanelBuilder.V(3, b.Display(new EchoDisplay(box), 170, 100),
                PanelBuilder.H(4, lowCut, highCut)), true),
            b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, feedback, input, wow), PanelBuilder.H(2, rate, noise, ducking)), false),
            b.Section(null, PanelBuilder.V(4, pingPong, mix, output), false));
    }

    /// <summary>The buffer stutter: the signal chopped into loops, the chop and its time altered on
    /// a clock of their own.</summary>
    private static Control BufferStutter(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The divisor and the buffer length, in both synced and millisecond forms, sit on one row,
        // and each has an LFO depth and rate on the bottom row.
        var divisor = b.Knob("divisor", "Divisor", 52);
        var division = b.Choose("division", "Buffer", 56);
        var bufferMs = b.Knob("buffer_ms", "Buffer", 56);
        var smooth = b.Knob("smooth", "Smooth", 52);
        var sync = b.Toggle("sync", "Sync", 50);
        var interrupt = b.Toggle("interrupt", "Interrupt", 62);
        var freeze = b.Toggle("freeze", "Freeze", 50);
        var divisorLfo = b.Small("divisor_lfo", "Div LFO", 42);
        var divisorRate = b.Small("divisor_rate", "Rate", 42);
        var bufferLfo = b.Small("buffer_lfo", "Buf LFO", 42);
        var bufferRate = b.Small("buffer_rate", "Rate", 42);
        var mix = b.Knob("mix", "Dry/Wet", 56);
        // The XY pad takes the display slot on the left.
        return PanelBuilder.H(3,
            b.Section(null, b.Display(new XyPad(box), 176, 136), true),
            b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, divisor, division, bufferMs, smooth), PanelBuilder.H(2, sync, interrupt, freeze),
                PanelBuilder.H(1, divisorLfo, divisorRate, bufferLfo, bufferRate)), false),
            b.Section(null, PanelBuilder.V(4, b.Spacer(24), mix), false));
    }

    /// <summary>The envelope: attack, decay, sustain, release rendered to a CV, its stages swept
    /// over the register.</summary>
    private static Control EnvelopeModulator(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Attack, decay and release go through EnvelopeTime and switch with sync. Sustain is a
        // plain knob, so it stays visible in either sync state.
        return b.Section(null, PanelBuilder.H(5,
            b.Display(new EnvelopeDisplay(box, ["attack", "decay", "sustain", "release"], null, 10), 110, 104),
            PanelBuilder.V(3,
                PanelBuilder.H(1, EnvelopeTime(b, "attack", "Attack"), EnvelopeTime(b, "decay", "Decay"), b.Small("sustain", "Sustain", 42), EnvelopeTime(b, "release", "Release")),
                PanelBuilder.H(1, b.Small("depth", "Depth", 42), b.Small("velocity", "Velocity", 42), PanelBuilder.V(2, b.Spacer(6), b.Toggle("legato", "Legato", 46), b.Toggle("loop", "Loop", 46))),
                PanelBuilder.H(3, b.Cell("cv_out", ParamVariant.Auto, "CV Out", 70), b.Small("cv_range", "CV V", 42), PanelBuilder.V(1, b.Spacer(6), b.Toggle("sync", "Sync", 42))))), false);
    }

    /// <summary>An envelope time: typed in milliseconds while sync is off, chosen in beats while on.</summary>
    private static Control EnvelopeTime(PanelBuilder b, string id, string label)
    {
        // Two complementary views of one time: the knob for id while sync is below 0.5, otherwise
        // the choice for id + "_sync", so "attack" switches to "attack_sync". The 10-high spacer
        // pads the choice down.
        return PanelBuilder.V(0,
            b.When(b.Small(id, label, 42), () => b.Value("sync", 0) < 0.5, "sync"),
            b.When(PanelBuilder.V(1, b.Spacer(10), b.Choose($"{id}_sync", label, 42)), () => b.Value("sync", 0) >= 0.5, "sync"));
    }

    /// <summary>The shaper: the amount carded through a curve, on a clock.</summary>
    private static Control Shaper(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Free rate and synced division both sit in the first row alongside depth, offset and
        // phase.
        var rate = b.Small("rate", "Rate", 54);
        var division = b.Choose("division", "Rate", 54);
        var amount = b.Small("amount", "Depth", 44);
        var offset = b.Small("offset", "Offset", 44);
        var phase = b.Small("phase", "Phase", 44);
        // Three curve kinds: Lin, Soft and Step.
        var curve = b.Segments("curve", 3, 38, ["Lin", "Soft", "Step"]);
        var sync = b.Toggle("sync", "Sync", 40);
        var bipolar = b.Toggle("bipolar", "Bipolar", 50);
        var cvOut = b.Cell("cv_out", ParamVariant.Auto, "CV Out", 70);
        var cvRange = b.Small("cv_range", "CV V", 44);

        // The shaper display is on the left, with three rows of controls to its right.
        return b.Section(null, PanelBuilder.H(5,
            b.Display(new ShaperDisplay(box), 190, 120),
            PanelBuilder.V(3,
                PanelBuilder.H(1, rate, division, amount, offset, phase),
                PanelBuilder.H(3, curve, sync, bipolar),
                PanelBuilder.H(3, cvOut, cvRange))), false);
    }

    /// <summary>The random modulator: a step or a glide, on a clock or by its own will.</summary>
    private static Control RandomModulator(PanelBuilder b)
    {
        // Three modes: S&H, Smooth and Drift.
        var mode = b.Segments("mode", 3, 44, ["S&H", "Smooth", "Drift"]);
        var rate = b.Small("rate", "Rate", 46);
        var division = b.Choose("division", "Rate", 46);
        var chance = b.Small("chance", "Chance", 46);
        var slew = b.Small("slew", "Slew", 46);
        // The seed is a number box on the bottom row, next to the CV output.
        var seed = b.Box("seed", "Seed", 60);
        var amount = b.Small("amount", "Depth", 46);
        var sync = b.Toggle("sync", "Sync", 40);
        var bipolar = b.Toggle("bipolar", "Bipolar", 50);
        var cvOut = b.Cell("cv_out", ParamVariant.Auto, "CV Out", 70);
        var cvRange = b.Small("cv_range", "CV V", 44);

        return b.Section(null, PanelBuilder.V(3,
            PanelBuilder.H(3, mode, sync, bipolar),
            PanelBuilder.H(1, rate, division, chance, slew, amount),
            PanelBuilder.H(3, seed, cvOut, cvRange)), false);
    }

    /// <summary>The expression map: the source carded through a response, read over its range.</summary>
    private static Control Expression(PanelBuilder b, DeviceBoxViewModel box)
    {
        var source = b.Choose("source", "Source", 96);
        // The CC number box appears only when the source value lies strictly between 3.5 and 4.5.
        // A source of 4 shows it, and 3 or 5 hide it.
        var cc = b.When(b.Box("cc", "CC", 48), () => { double v = b.Value("source", 0); return v > 3.5 && v < 4.5; }, "source");
        var curve = b.Small("curve", "Curve", 44);
        var low = b.Small("min", "Min", 44);
        var high = b.Small("max", "Max", 44);
        var smoothing = b.Small("smoothing", "Smooth", 44);
        var cvOut = b.Cell("cv_out", ParamVariant.Auto, "CV Out", 70);
        var cvRange = b.Small("cv_range", "CV V", 44);

        // The expression display is square at 104 by 104, with the source row, the curve and range
        // row, and the CV row beside it.
        return b.Section(null, PanelBuilder.H(5,
            b.Display(new ExpressionDisplay(box), 104, 104),
            PanelBuilder.V(3,
                PanelBuilder.H(3, source, cc),
                PanelBuilder.H(1, curve, low, high, smoothing),
                PanelBuilder.H(3, cvOut, cvRange))), false);
    }
}
