/*
 * Builds the editor panels for the audio-effect devices, with one static method per device that
 * takes the panel builder and the device's view model and returns one Control tree. Each parameter
 * is named by a string key such as "mix" or "threshold", passed to the builder's factory methods
 * along with a label and a width, and read back through box.GetText or box.Param. Most panels are
 * single expressions. LinearMultiband and VolumeShaper keep their state (the selected band, the
 * current lane) in captured locals: drawing surfaces read these through getters, and callbacks
 * update them. Controls that should appear only in some modes are wrapped in b.When with a
 * predicate over box.GetText and the key that predicate reads.
 */
using Avalonia.Media;
using Avalonia.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Views;

/// <summary>The audible-effect device panels: each unit's layout lives in one place.</summary>
public static partial class DevicePanels
{
    /// <summary>
    /// Builds the multiband panel from three columns. The left column has the band-count segments
    /// and the Learn tab, the middle is a host whose content is swapped by Refresh, and the right
    /// is the response curve. The selected band index lives in the local selected, and the band
    /// display, the curve and the builder's shared selection all reach it through closures.
    /// </summary>
    static Control LinearMultiband(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The curve reads global when it is built: true makes it receive -1 instead of a band
        // index, and it also forces multi mode inside Refresh.
        int selected = 0; bool global = false;
        var host = new ContentControl();
        // Both displays are declared first so that Refresh can capture them; Refresh must not run
        // before display and curve are both assigned below, or it dereferences null.
        LinearMultibandDisplay display = null!; LinearMultibandCurveDisplay curve = null!; Control displayView = null!;
        // The band display gets a getter for the current selection and a callback that routes any
        // pick through Refresh. Its 236 by 112 wrapped view is kept in displayView so Refresh can
        // put it in the host or take it out.
        display = new LinearMultibandDisplay(box, () => selected, v => Refresh(v)); displayView = b.Display(display, 236, 112);
        // With global false, the curve is handed the selected index; with global true it is handed
        // -1.
        curve = new LinearMultibandCurveDisplay(box, () => global ? -1 : selected);
        // Stores the new selection and then brings the host and the "mode" parameter into line.
        // For example, with global false and mode 1, multi is true, the band display is shown and
        // mode is left alone. With mode 2, multi is false, the host empties and mode is written
        // back as 0.
        void Refresh(int v)
        {
            selected = v;
            bool multi = global || (box.Param("mode") is { } mode && mode.Value == 1);
            host.Content = multi ? displayView : null;
            // The parameter is written only when it differs from the value multi implies, so a
            // mode that is already 0 or 1 and consistent is not set again.
            if (box.Param("mode") is { } m && m.Value != (multi ? 1 : 0)) m.SetValue(multi ? 1 : 0);
            // The curve is redrawn even when only the selection changed, because its getter now
            // returns the new index.
            curve.InvalidateVisual();
        }
        // This first call runs after display, curve and displayView are all assigned. It sets the
        // host content and normalises mode before the panel is returned.
        Refresh(selected);
        // Gives the builder the same getter and the Refresh-based setter, so a selection made
        // elsewhere goes through the same path as a click on the display.
        b.ShareSelection(() => selected, v => Refresh(v));
        // Attaches Refresh to "bands", the same key the 2 to 5 segment control below edits, so the
        // band display and curve are refreshed for the new count.
        b.OnParam("bands", () => Refresh(selected));
        var learn = new Button { Content = "Learn", Height = 18, Padding = new Avalonia.Thickness(6, 0), Classes = { "liveTab" }, Name = "LinearMultibandLearn" };   // tab geometry, not a full button
        ToolTip.SetTip(learn, "Learn thresholds");
        Hint.SetText(learn, "Learn: set every band's Threshold 6 dB under its measured peak. Play the loudest part first.");
        // Learn applies to the whole device, as the multiband panel sends it.
        learn.Click += new LinearMultibandPanel { b = b, box = box }.LearnClicked;
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, PanelBuilder.H(4, b.Segments("bands", 4, 18, new[] { "2", "3", "4", "5" }), learn)), pad: true),
            host,
            b.Section(null, b.Display(curve, 96, 132), pad: true));
    }

    /// <summary>
    /// Builds the shaper panel around one editor. The current lane is a captured local that is
    /// shared by the editor's getter, the lane tabs, the Shapes menu and the lane-specific
    /// controls. Changing tabs updates lane first, then redraws the editor and rebuilds the lane
    /// controls, so every key is built for the new lane.
    /// </summary>
    static Control VolumeShaper(PanelBuilder b, DeviceBoxViewModel box)
    {
        int lane = 0; var editor = new ShaperEditor(box, () => lane);
        var laneControls = new ContentControl();                                  // swaps between Curve and Steps per the lane's mode
        // The cast requires b.Tabs to return a StackPanel at run time, or an InvalidCastException
        // is thrown here. The typed panel is handed to the library below.
        var laneTabs = (Avalonia.Controls.StackPanel)b.Tabs(new[] { "Vol", "Filt", "Pan", "Wid", "Time" }, () => lane,
            v => { lane = v; editor.InvalidateVisual(); UpdateLaneControls(); }, width: 31);
        var shapes = new Button { Classes = { "liveChooser" }, Width = 64, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left, Name = "ShaperShapes" };
        Icons.SetText(shapes, IconKind.ChevronDown, "Shapes");
        Hint.SetText(shapes, "Shape library: load a factory shape into this lane (Kick Duck, Pump, gates…) or, in Steps, a trance-gate pattern.");
        // Regions are numbered one above the lane index, so lane 0 (Vol) is region 1. The scope is
        // built lazily, on each call, from the lane current at click time.
        // The shape library is the volume shaper panel's menu, for the lane current at click time.
        var library = new VolumeModulationPanel { b = b, box = box, shapes = shapes, editor = editor, laneControls = laneControls, laneTabs = laneTabs };
        // The library keeps its own lane field, so it is overwritten from the captured local just
        // before each click is forwarded.
        shapes.Click += (sender, e) => { library.lane = lane; library.OnShapesClick(sender, e); };
        Hint.SetText(editor, "Drag points; click empty space to add, double-click to remove, Cmd/Ctrl+click to type its numbers; drag a segment's square to bend it; Shift snaps. Steps: drag levels, Shift-drag gate length.");
        // Picks the lane controls from the lane's own mode key. For lane 3 it reads "curve3_mode":
        // if that is "Steps", it shows the step controls, whose keys do not depend on the lane;
        // otherwise it shows "curve3_curve" and "curve3_amount".
        void UpdateLaneControls() => laneControls.Content = box.GetText($"curve{lane}_mode") == "Steps"
            ? b.Section(null, PanelBuilder.H(PanelBuilder.Gap, b.Choose("steps", "Grid", 54), b.Segments("steps_quantize", 2, 40, new[] { "Abs", "Beat" }), b.Small("steps_offset", "Off", 34), b.Toggle("steps_edit", "Edit", 45)), pad: true)
            : b.Section(null, PanelBuilder.H(PanelBuilder.Gap, b.Choose($"curve{lane}_curve", "Curve", 52), b.Knob($"curve{lane}_amount", "Amount", 50)), pad: true);
        // Fills laneControls once so the panel is not shown empty before the first tab change or
        // parameter change.
        UpdateLaneControls();
        // The rebuild is also hooked to "vol_mode", the key the Curve/Steps segments under the
        // editor edit.
        b.OnParam("vol_mode", UpdateLaneControls);
        // The Curve/Steps selector stays visible in both modes.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, PanelBuilder.H(3, laneTabs, shapes), b.Display(editor, 222, 100), b.Segments("vol_mode", 2, 56, new[] { "Curve", "Steps" })), pad: true),
            b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, b.Toggle("sync", "Sync", 36), b.When(b.Choose("rate", "Rate", 62), () => box.GetText("sync") == "On", "sync"), b.When(b.Box("hz", "Rate", 62), () => box.GetText("sync") != "On", "sync")), PanelBuilder.H(1, b.Small("phase", "Phase", 50), b.Small("smooth", "Smooth", 50)),
                b.Toggle("lookahead", "Lookahead", 101)), pad: false),
            b.Section(null, PanelBuilder.V(3, b.Segments("trigger", 3, 36, new[] { "Song", "MIDI", "Audio" }),
                MidiFrom(b, box, 107),
                b.When(b.Toggle("oneshot", "One Shot", 107), () => box.GetText("trigger") == "MIDI", "trigger"),
                b.When(PanelBuilder.H(1, b.Small("threshold", "Thresh", 53), b.Small("holdoff", "Holdoff", 53)), () => box.GetText("trigger") == "Audio", "trigger")), pad: false),
            laneControls,
            b.Section(null, PanelBuilder.V(3, b.Knob("mix", "Dry/Wet", 50), b.Knob("output", "Output", 50)), pad: false));
    }
    /// <summary>
    /// The filter range switches on "type": "Vowel" shows the vowel start and end choosers, and any
    /// other type shows the From/To boxes. The LFO rate switches on "lfo_sync" in the same way as
    /// VolumeShaper's sync.
    /// </summary>
    static Control EnvelopeFilter(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(3, b.Display(new EnvelopeFilterDisplay(box), 196, 96), b.Segments("type", 4, 49, new[] { "LP", "BP", "HP", "Vowel" })), pad: true),
        b.Section("Filter", PanelBuilder.V(3, PanelBuilder.H(3, b.Segments("model", 2, 44, new[] { "Clean", "Ladder" }), b.Segments("slope", 2, 26, new[] { "12", "24" })),
            b.When(PanelBuilder.H(2, b.Box("from", "From", 72), b.Box("to", "To", 72)), () => box.GetText("type") != "Vowel", "type"),
            b.When(PanelBuilder.H(2, b.Choose("vowel_start", "From", 72), b.Choose("vowel_end", "To", 72)), () => box.GetText("type") == "Vowel", "type"),
            PanelBuilder.H(1, b.Small("resonance", "Res", 48), b.Small("drive", "Drive", 48))), pad: false),
        b.Section("Envelope", PanelBuilder.V(3, b.Knob("sensitivity", "Sens", 92),
            PanelBuilder.H(1, b.Small("attack", "Attack", 46), b.Small("release", "Release", 46)),
            b.Segments("direction", 2, 46, new[] { "Up", "Down" })), pad: false),
        b.Section("LFO", PanelBuilder.V(3, b.Small("lfo_amount", "Amount", 64), PanelBuilder.H(2, b.Toggle("lfo_sync", "Sync", 36)),
            b.When(b.Choose("lfo_division", "Rate", 64), () => box.GetText("lfo_sync") == "On", "lfo_sync"),
            b.When(b.Box("lfo_rate", "Rate", 64), () => box.GetText("lfo_sync") != "On", "lfo_sync"),
            b.Choose("lfo_shape", "Shape", 64)), pad: false),
        b.Section(null, PanelBuilder.V(3, b.Knob("mix", "Dry/Wet", 50), b.Knob("output", "Output", 50)), pad: false));
    static Control Maximizer(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The Match Target tab does no measuring itself.
        var match = new Button { Content = "Match Target", Height = 18, Padding = new Avalonia.Thickness(6, 0), Classes = { "liveTab" }, Name = "MaximizerMatchTarget" };   // tab geometry, not a full button
        Hint.SetText(match, "Move Threshold so the loudness of the last 10 seconds reaches the Target. Play the loudest part first; press again to refine.");
        // Each press sends "maximizer.matchTarget" through box.Owner, with this device's track and
        // device ids as arguments.
        match.Click += (_, _) => box.Owner.Execute("maximizer.matchTarget", new() { ["trackId"] = box.TrackId, ["deviceId"] = box.DeviceId });
        // Match is placed beneath the Target box in the Loudness section. The mode segments carry
        // four labels and oversampling carries three.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, b.Display(new MaximizerDisplay(box), 256, 104), b.Segments("mode", 4, 63, new[] { "Transparent", "Balanced", "Loud", "Punch" })), pad: true),
            b.Section(null, PanelBuilder.V(4, PanelBuilder.H(2, b.Large("threshold", "Threshold", 62), b.Large("ceiling", "Ceiling", 62)),
                PanelBuilder.H(2, b.Knob("character", "Character", 62), b.Knob("transients", "Transients", 62))), pad: false),
            b.Section("Loudness", PanelBuilder.V(4, b.Box("target", "Target", 76), match), pad: false),
            b.Section("Quality", PanelBuilder.V(3, b.Segments("oversampling", 3, 26, new[] { "1x", "2x", "4x" }), b.Knob("link", "Stereo Link", 76), b.Choose("dither", "Dither", 78)), pad: false));
    }
    /// <summary>
    /// Unlike the Maximizer, oversampling here has four steps up to 8x. The Knee box stays visible
    /// whichever shape is chosen, since it is not wrapped in b.When.
    /// </summary>
    static Control Clipper(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(3, b.Display(new ClipperDisplay(box), 200, 92), PanelBuilder.H(4, b.Segments("shape", 3, 40, new[] { "Hard", "Knee", "Soft" }), b.Box("knee", "Knee", 64))), pad: true),
        b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, b.Large("input", "Input", 58), b.Large("ceiling", "Ceiling", 58)), b.Knob("output", "Output", 58)), pad: false),
        b.Section("Quality", PanelBuilder.V(3, b.Segments("oversampling", 4, 26, new[] { "1x", "2x", "4x", "8x" }), b.Toggle("true_peak", "True Peak", 110), PanelBuilder.H(2, b.Toggle("link", "Link", 54), b.Toggle("delta", "Delta", 54))), pad: false));
    /// <summary>
    /// The 12- and 24-unit spacers push Audition and Dry/Wet down so they line up against the knobs
    /// beside them.
    /// </summary>
    static Control DrumBuss(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, b.Toggle("comp", "Comp", 48), b.Box("trim", "Trim", 58)),
            PanelBuilder.H(2, b.Large("drive", "Drive", 56), b.Knob("crunch", "Crunch", 50)), b.Segments("type", 3, 36, new[] { "Soft", "Med", "Hard" })), pad: false),
        b.Section(null, PanelBuilder.V(3, b.Display(new DrumBussDisplay(box), 160, 100), b.Box("damp", "Damp", 162)), pad: true),
        b.Section(null, PanelBuilder.V(3, b.Large("transients", "Transients", 64), b.Knob("output", "Output", 64)), pad: false),
        b.Section("Boom", PanelBuilder.V(3, PanelBuilder.H(2, b.Large("boom", "Boom", 56), b.Knob("freq", "Freq", 50)),
            PanelBuilder.H(2, b.Knob("decay", "Decay", 56), PanelBuilder.V(1, b.Spacer(12), b.Toggle("audition", "Audition", 56)))), pad: false),
        b.Section(null, PanelBuilder.V(4, b.Spacer(24), b.Knob("mix", "Dry/Wet", 56)), pad: false));
    /// <summary>
    /// The seven model labels run across the top. The cabinet, mic and dual-mono controls are
    /// stacked beside the amp display in the same section.
    /// </summary>
    static Control Amp(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(3, b.Segments("model", 7, 40, new[] { "Clean", "Boost", "Blues", "Rock", "Lead", "Heavy", "Bass" }),
            PanelBuilder.H(4, b.Display(new AmpDisplay(box), 178, 92), PanelBuilder.V(3, b.Choose("cabinet", "Cabinet", 92), b.Choose("mic", "Mic", 92), b.Toggle("dual", "Dual Mono", 92)))), pad: true),
        b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, b.Large("gain", "Gain", 56), b.Knob("bass", "Bass", 48), b.Knob("middle", "Middle", 48), b.Knob("treble", "Treble", 48)),
            PanelBuilder.H(2, b.Knob("presence", "Presence", 56), b.Knob("volume", "Volume", 48), b.Knob("output", "Output", 48), b.Knob("mix", "Dry/Wet", 48))), pad: false));
    /// <summary>
    /// The Delay knob ("time") and the Delay chooser ("division") are both always shown here, with
    /// no b.When switch on "sync".
    /// </summary>
    static Control GrainDelay(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, b.Display(new GrainPad(box), 176, 136), pad: true),
        b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, PanelBuilder.V(2, b.Spacer(10), b.Toggle("sync", "Sync", 48)), b.Knob("time", "Delay", 54), b.Choose("division", "Delay", 54), b.Knob("spray", "Spray", 50)),
            PanelBuilder.H(2, b.Knob("frequency", "Frequency", 54), b.Knob("pitch", "Pitch", 50), b.Knob("random_pitch", "Random", 50))), pad: false),
        b.Section(null, PanelBuilder.V(3, b.Knob("feedback", "Feedback", 56), b.Knob("mix", "Dry/Wet", 56)), pad: false));
    /// <summary>
    /// The display sits over the mix-mode segments and the Repeat toggle. The middle columns carry
    /// timing, chance, pitch and volume, and the filter controls sit in the last column.
    /// </summary>
    static Control BeatRepeat(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(3, b.Display(new BeatRepeatDisplay(box), 236, 78),
            PanelBuilder.H(4, b.Segments("mix_mode", 3, 48, new[] { "Mix", "Insert", "Gate" }), b.Toggle("repeat", "Repeat", 72))), pad: true),
        b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, b.Choose("interval", "Interval", 60), b.Box("offset", "Offset", 50), b.Choose("grid", "Grid", 60), b.Box("gate", "Gate", 50)),
            PanelBuilder.H(2, b.Small("chance", "Chance", 46), b.Small("variation", "Variation", 46), b.Choose("variation_type", "Var Type", 70))), pad: false),
        b.Section(null, PanelBuilder.V(3, PanelBuilder.H(1, b.Small("pitch", "Pitch", 44), b.Small("pitch_decay", "Pitch Dcy", 44)), PanelBuilder.H(1, b.Small("volume", "Volume", 44), b.Small("decay", "Decay", 44))), pad: false),
        b.Section(null, PanelBuilder.V(3, b.Toggle("filter", "Filter", 88), PanelBuilder.H(1, b.Small("filter_freq", "Freq", 44), b.Small("filter_width", "Width", 44))), pad: false));
    /// <summary>
    /// Both LFO rate controls, "lfo_rate" and "lfo_division", are always present here. The shape
    /// chooser has an empty label because the Sync toggle beside it names the row.
    /// </summary>
    static Control FrequencyShifter(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(3, b.Segments("mode", 2, 38, new[] { "Shift", "Ring" }), b.Large("freq", "Frequency", 76),
            PanelBuilder.H(2, b.Small("fine", "Fine", 40), PanelBuilder.V(1, b.Spacer(12), b.Toggle("wide", "Wide", 34)))), pad: false),
        b.Section(null, b.Display(new ShifterDisplay(box), 196, 128), pad: true),
        b.Section("LFO", PanelBuilder.V(3, PanelBuilder.H(1, b.Small("lfo_amount", "Amount", 44), b.Small("lfo_rate", "Rate", 44), b.Choose("lfo_division", "Rate", 44)),
            PanelBuilder.H(2, b.Toggle("lfo_sync", "Sync", 40), b.Choose("lfo_shape", "", 64))), pad: false),
        b.Section(null, PanelBuilder.V(3, PanelBuilder.H(1, b.Small("drive", "Drive", 44), b.Small("feedback", "Feedback", 44)), b.Small("mix", "Dry/Wet", 44)), pad: false));
    static Control Resonators(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Indexed by voice number, so only entries 2 to 5 are read: Voice(3) labels its "r3_on"
        // toggle "III".
        string[] names = { "", "", "II", "III", "IV", "V" };
        Control Voice(int n) => PanelBuilder.V(2, b.Toggle($"r{n}_on", names[n], 40), b.Box($"r{n}_pitch", "Pitch", 40), b.Small($"r{n}_gain", "Gain", 40));
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, b.Display(new ResonatorDisplay(box), 294, 64), PanelBuilder.H(3, b.Toggle("filter_on", "Input Filter", 84), b.Choose("filter_type", "", 84), b.Box("filter_freq", "", 84))), pad: true),
            b.Section(null, PanelBuilder.H(3, PanelBuilder.V(2, b.Caption("I"), b.Box("base_note", "Note", 48), b.Small("fine", "Fine", 48), b.Small("r1_gain", "Gain", 48)),
                Voice(2), Voice(3), Voice(4), Voice(5)), pad: false),
            b.Section(null, PanelBuilder.V(3, PanelBuilder.H(1, b.Small("decay", "Decay", 44), b.Small("color", "Color", 44)), PanelBuilder.H(1, b.Small("width", "Width", 44), PanelBuilder.V(1, b.Spacer(12), b.Toggle("const", "Const", 44))), PanelBuilder.H(1, b.Small("gain", "Gain", 44), b.Small("mix", "Dry/Wet", 44))), pad: false));
    }
    /// <summary>
    /// The carrier chooser and its note and band-count boxes sit under the display. The band
    /// limits, envelope times and level controls fill the other two columns.
    /// </summary>
    static Control Vocoder(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(3, b.Display(new VocoderDisplay(box), 230, 92), PanelBuilder.H(3, b.Choose("carrier", "Carrier", 100), b.Box("carrier_note", "Note", 60), b.Box("bands", "Bands", 60))), pad: true),
        b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, b.Box("low", "Low", 62), b.Box("high", "High", 62), PanelBuilder.V(1, b.Spacer(12), b.Toggle("enhance", "Enhance", 60))),
            PanelBuilder.H(1, b.Small("bandwidth", "BW", 44), b.Small("formant", "Formant", 44), b.Small("attack", "Attack", 44), b.Small("release", "Release", 44))), pad: false),
        b.Section(null, PanelBuilder.V(3, PanelBuilder.H(1, b.Small("depth", "Depth", 44), b.Small("gate", "Gate", 44)), PanelBuilder.H(1, b.Small("unvoiced", "Unvoiced", 44), b.Small("output", "Output", 44)), b.Small("mix", "Dry/Wet", 44)), pad: false));
    /// <summary>
    /// The display takes the 380-wide column. The style segments take extra arguments (null, 15)
    /// and sit under a 14-unit spacer so they align with the small knobs.
    /// </summary>
    static Control Spectrum(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, b.Display(new SpectrumDisplay(box), 380, 132), pad: true),
        b.Section(null, PanelBuilder.V(3, PanelBuilder.H(2, b.Choose("block", "Block", 64), b.Choose("channel", "Channel", 64)),
            PanelBuilder.H(2, b.Box("floor", "Floor", 64), b.Box("ceiling", "Ceiling", 64)), PanelBuilder.H(1, b.Small("average", "Average", 44), b.Small("tilt", "Tilt", 44), PanelBuilder.V(1, b.Spacer(14), b.Segments("style", 1, 40, new[] { "Line", "Bars" }, null, 15)))), pad: false));
    /// <summary>
    /// MidiFrom is given the display's 236 width so it spans the same column. The Freeze, Blur and
    /// Delay groups each get their own titled section.
    /// </summary>
    static Control SpectralTime(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(3, b.Display(new SpectrogramDisplay(box), 236, 112), MidiFrom(b, box, 236)), pad: true),
        b.Section("Freeze", PanelBuilder.V(3, b.Toggle("freeze", "Freeze", 148), PanelBuilder.V(2, b.Caption("Retrigger"), b.Segments("freeze_mode", 4, 37, new[] { "Man", "Onset", "Sync", "MIDI" }, null, 15)), PanelBuilder.H(1, b.Choose("freeze_division", "Rate", 56), b.Small("sensitivity", "Sens", 44), b.Small("fade", "Fade", 44))), pad: false),
        b.Section("Blur", PanelBuilder.V(3, PanelBuilder.H(1, b.Small("blur", "Blur", 44), b.Small("smear", "Smear", 44)), b.Choose("resolution", "Resolution", 89), b.Small("mix", "Dry/Wet", 89)), pad: false),
        b.Section("Delay", PanelBuilder.V(3, PanelBuilder.H(2, b.Toggle("delay_on", "Delay", 50), b.Toggle("time_sync", "Sync", 40), b.Choose("division", "", 56)), PanelBuilder.H(1, b.Small("time", "Time", 44), b.Small("feedback", "Feedback", 44), b.Small("tilt", "Tilt", 44)), PanelBuilder.H(1, b.Small("spray", "Spray", 44), b.Small("shift", "Shift", 44), b.Small("stereo", "Stereo", 44))), pad: false));
    /// <summary>
    /// Here MidiFrom matches the 280-wide resonator display. The Freq/MIDI segments and the Freq
    /// box are both shown, with no b.When switch between them.
    /// </summary>
    static Control SpectralResonator(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(3, b.Display(new ResonatorSpectrumDisplay(box), 280, 96), PanelBuilder.H(3, b.Segments("mode", 2, 38, new[] { "Freq", "MIDI" }, null, 15), b.Box("freq", "Freq", 70), b.Choose("resolution", "Resolution", 72)), MidiFrom(b, box, 280)), pad: true),
        b.Section("Partials", PanelBuilder.V(3, PanelBuilder.H(1, b.Small("harmonics", "Harm", 44), b.Small("stretch", "Stretch", 44), b.Small("shift", "Shift", 44)), PanelBuilder.H(1, b.Large("decay", "Decay", 60), b.Small("damping", "Damping", 44))), pad: false),
        b.Section("Voices", PanelBuilder.V(3, PanelBuilder.H(2, b.Box("polyphony", "Poly", 40), b.Box("unison", "Unison", 40), b.Box("bend_range", "PB", 40)), PanelBuilder.H(1, b.Small("detune", "Detune", 44), b.Small("chorus", "Chorus", 44))), pad: false),
        b.Section(null, PanelBuilder.V(3, b.Spacer(4), b.Knob("input", "Input", 54), b.Knob("mix", "Dry/Wet", 54)), pad: false));
}
