/*
 * Builds the Avalonia control trees for a group of device panels: kick, psy bass, acid line,
 * kick/bass check, furnace, hybrid reverb, looper, multi-tap, doubler, loudness meter and Ott.
 * Each method takes the shared PanelBuilder and the device's view model and returns one control.
 * It nests horizontal and vertical stacks of sections holding displays, knobs, choosers and
 * toggles, each bound to a device parameter by its name string. Conditional controls go through
 * b.When, which pairs a predicate over b.Value with the name of the parameter it reads. Furnace
 * and Looper keep local state in closures: Furnace tracks its selected band, and Looper pushes
 * display frames back into its buttons.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>
/// The native device panels.
/// </summary>
public static partial class DevicePanels
{
    /// <summary>
    /// Lays out the kick as one row: the display with tune, follow and A/B in the first section,
    /// then the pitch, amp and click sections, then drive, clip, velocity and level. The row also
    /// accepts a dropped audio file.
    /// </summary>
    static Control Kick(PanelBuilder b, DeviceBoxViewModel box)
    {
        // A/B against the reference sample. (Dropping a kick sample is handled on
        // the panel, below.)
        var reference = b.Toggle("reference", "A/B", 40);
        // The hint covers both A/B and the drop, because the drop has no visible control of its
        // own.
        Hint.SetText(reference, "A/B: play the reference sample (Kick Deconstruct) in place of the model. " +
                                "Drop a kick sample on the device to deconstruct it.");
        // The row is kept in a variable rather than returned directly so the drag-and-drop
        // handlers can be attached to it before it is returned.
        var row = PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new KickDisplay(box), 236, 112),
                PanelBuilder.H(3, b.Choose("tune", "Tune", 54), b.Toggle("follow", "Follow Note", 82), reference)), middle: true),
            b.Section("Pitch", PanelBuilder.V(3,
                PanelBuilder.H(3, b.Knob("pitch", "Pitch"), b.Knob("pitch_decay", "Decay")),
                PanelBuilder.H(1, b.Small("pitch_curve", "Curve", 44), b.Small("shape", "Shape", 44)))),
            b.Section("Amp", PanelBuilder.V(3,
                PanelBuilder.H(3, b.Knob("hold", "Hold", 44), b.Knob("decay", "Decay")),
                PanelBuilder.H(1, b.Small("attack", "Attack", 42), b.Small("decay_curve", "Curve", 42)))),
            b.Section("Click", PanelBuilder.V(3,
                PanelBuilder.H(3, b.Knob("click", "Level", 44), b.Knob("click_tone", "Tone")),
                PanelBuilder.H(1, b.Small("click_decay", "Decay", 42), b.Choose("click_type", "Type", 56)))),
            b.Section(null, PanelBuilder.V(3,
                b.Knob("drive", "Drive"),
                b.Toggle("clip", "Clip", 48),
                PanelBuilder.H(1, b.Small("velocity", "Vel", 40), b.Small("level", "Level", 40)))));
        // Dropping an audio file onto the Kick panel deconstructs it.
        DragDrop.SetAllowDrop(row, true);
        // Registering for both Direct and Bubble lets the row handle drags raised on itself and
        // drags raised on any child control that bubble up to it.
        row.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // The effect is Copy only when the drag carries at least one audio path; otherwise it
            // is None, which refuses the drop.
            e.DragEffects = Infrastructure.DragFormats.AudioPaths(e.DataTransfer).Count > 0
                ? DragDropEffects.Copy : DragDropEffects.None;
            // The event is marked handled only when audio is present, so non-audio drags stay
            // unhandled for other handlers higher up.
            e.Handled = Infrastructure.DragFormats.AudioPaths(e.DataTransfer).Count > 0;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The drop handler reads the paths again from the dropped data rather than reusing the
        // result from the drag-over handler.
        row.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var paths = Infrastructure.DragFormats.AudioPaths(e.DataTransfer);
            // With a null or empty list the handler returns without setting Handled, so the drop
            // goes on bubbling.
            if (paths is null || paths.Count == 0) return;
            // Only the first path is used, so dropping three files deconstructs only the first
            // one. The returned task is discarded, which lets the handler return at once while the
            // deconstruction runs.
            _ = box.DeconstructKickAsync(paths[0]);
            // Handled is set after the deconstruction has started, which stops the drop from
            // bubbling further.
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The returned row carries both drag handlers, so any panel that hosts it inherits the
        // drop behaviour.
        return row;
    }

    /// <summary>
    /// The psy bass panel puts the display and pattern controls first, then the oscillator and
    /// filter sections, then a Kick-Lock section fed by the sidechain source controls.
    /// </summary>
    static Control PsyBass(PanelBuilder b, DeviceBoxViewModel box)
    {
        // SidechainParts returns three controls; the third is discarded here, and the first two go
        // into the Kick-Lock section as the source track and its row.
        var (fromTrack, fromRow, _) = SidechainParts(b, box, width: 94, pointWidth: 40);
        // The Kick-Lock section stacks the source picker and its row above the lock, gap and phase
        // toggles and the threshold, max delay and offset values.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new PsyBassDisplay(box), 200, 96),
                PanelBuilder.H(3, b.Choose("pattern", "Pattern", 110), b.Small("gate", "Gate", 40), b.Small("accent", "Accent", 44))), middle: true),
            b.Section("Osc", PanelBuilder.V(3,
                PanelBuilder.H(3, b.Choose("wave", "Wave", 76), b.Box("octave", "Oct", 40)),
                PanelBuilder.H(1, b.Small("sub", "Sub", 40), b.Small("glide", "Glide", 40), b.Small("drive", "Drive", 40)))),
            b.Section("Filter", PanelBuilder.V(3,
                PanelBuilder.H(3, b.Knob("cutoff", "Cutoff"), b.Knob("resonance", "Res", 44)),
                PanelBuilder.H(1, b.Small("env_amount", "Env", 40), b.Small("decay", "Decay", 44), b.Small("level", "Level", 40)))),
            b.Section("Kick-Lock", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Caption("From", 26), fromTrack),
                fromRow,
                PanelBuilder.H(2, b.Toggle("lock", "Lock", 40), b.Toggle("lock_gap", "Gap", 40), b.Toggle("lock_phase", "Phase", 40)),
                PanelBuilder.H(2, b.Small("lock_threshold", "Thresh", 40), b.Small("lock_max_delay", "Max", 40), b.Small("lock_offset", "Offset", 40)))));
    }

    /// <summary>
    /// The acid line panel places a wide display beside a two-way Seq/Notes segment, the step
    /// count, swing and gate. It then adds the oscillator and filter sections and closes with
    /// accent and level.
    /// </summary>
    static Control AcidLine(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.H(4,
            b.Display(new AcidLineDisplay(box), 400, 132),
            PanelBuilder.V(3,
                b.Segments("mode", 2, 40, new[] { "Seq", "Notes" }),
                b.Box("steps", "Steps", 81),
                PanelBuilder.H(1, b.Small("swing", "Swing", 40), b.Small("gate", "Gate", 40)))), middle: true),
        b.Section("Osc", PanelBuilder.V(3,
            PanelBuilder.H(3, b.Choose("wave", "Wave", 64), b.Box("tune", "Tune", 44)),
            PanelBuilder.H(1, b.Small("slide_time", "Slide", 44), b.Small("drive", "Drive", 40)))),
        b.Section("Filter", PanelBuilder.V(3,
            PanelBuilder.H(3, b.Knob("cutoff", "Cutoff"), b.Knob("resonance", "Res", 44)),
            PanelBuilder.H(1, b.Small("env_mod", "Env Mod", 44), b.Small("decay", "Decay", 44)))),
        b.Section(null, PanelBuilder.V(3, b.Knob("accent", "Accent"), b.Knob("level", "Level"))));

    /// The kick/bass check display (<see cref="KickBassCheckDisplay"/>) beside its
    /// split, duck, release and range controls.
    static Control KickBassCheck(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, b.Display(new KickBassCheckDisplay(box), 320, 128), middle: true),
        b.Section(null, PanelBuilder.V(3,
            PanelBuilder.H(3, b.Knob("split", "Split", 50), b.Knob("duck", "Duck", 50)),
            PanelBuilder.H(3, b.Small("release", "Release", 46), b.Choose("range", "Range", 62)))));

    /// Furnace: the display over the routing and quality choosers and the band
    /// tabs on the left; the selected band's controls beside it; then drive with
    /// the split points, the feedback section and the output trims.
    static Control Furnace(PanelBuilder b, DeviceBoxViewModel box)
    {
        // stage is the selected band as a zero-based index: tab "1" is 0 and tab "3" is 2. The
        // display reads it, the tabs read and write it, and ShowBand reads it, all through the
        // same captured variable.
        var stage = 0;
        // host sits in the layout between the left section and the drive section, and its content
        // is replaced each time ShowBand runs.
        var host = new ContentControl();
        // The display is given a getter rather than the current value, so it reads stage as it is
        // whenever it asks.
        var display = new FurnaceDisplay(box, () => stage) { Name = "FurnaceDisplay" };
        // ShowBand runs once before the tabs are built, so the host already holds band 0's
        // controls at first layout. host and display must be assigned above this call because
        // ShowBand uses both.
        ShowBand();
        // The tabs read stage for the current selection. On a change they store the new index and
        // rebuild the band controls.
        var bandRow = b.Tabs(
            new[] { "1", "2", "3" },
            () => stage,
            index =>
            {
                // stage is set before ShowBand, so SelectStage receives the new index. Clicking
                // tab "2" stores 1 and then shows band 1.
                stage = index;
                ShowBand();
            }, width: 30);
        // The split points appear only while routing reads below 0.5. Time and division test
        // fb_sync against the same 0.5 from opposite sides, so exactly one of them is visible for
        // any value.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(display, 210, 96),
                PanelBuilder.H(2,
                    b.Choose("routing", "", 84),
                    b.Choose("quality", "", 46),
                    bandRow)), middle: true),
            host,
            b.Section(null, PanelBuilder.V(3,
                b.Knob("drive", "Drive", 54),
                b.When(PanelBuilder.H(1,
                    b.Small("low_split", "Low", 40),
                    b.Small("high_split", "High", 40)), () => b.Value("routing") < 0.5, "routing"))),
            b.Section("Feedback", PanelBuilder.V(3,
                PanelBuilder.H(1, b.Small("fb_amount", "Amount", 44), b.Small("fb_freq", "Freq", 44)),
                PanelBuilder.H(2, b.Toggle("fb_sync", "Sync", 34),
                    b.When(b.Small("fb_time", "Time", 44), () => b.Value("fb_sync") < 0.5, "fb_sync"),
                    b.When(b.Choose("fb_division", "", 52), () => b.Value("fb_sync") >= 0.5, "fb_sync")))),
            b.Section(null, PanelBuilder.V(3,
                b.Small("compress", "Compress", 54),
                PanelBuilder.H(1, b.Small("output", "Output", 44), b.Small("mix", "Dry/Wet", 44)))));

        // Each call creates a new FurnaceStagePanel, gives it the builder, host and display, and
        // selects the current stage on it.
        void ShowBand() => new FurnaceStagePanel { b = b, host = host, display = display }.SelectStage(stage);
    }

    /// Hybrid reverb: the impulse section, the convolution and algorithm settings,
    /// routing with blend and dry/wet, and the wet signal's filters and width.
    static Control HybridReverb(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The "ir_" prefix matches the names of the convolution controls below: ir_size, ir_decay
        // and ir_start.
        var impulse = ImpulseSection(b, box, "ir_", 200, 78);
        // The convolution section holds size and decay on one row, with start below them.
        var convolution = b.Section("Convolution", PanelBuilder.V(3,
            PanelBuilder.H(1, b.Small("ir_size", "Size", 44), b.Small("ir_decay", "Decay", 44)),
            b.Small("ir_start", "Start", 44)));
        // Modulation, shimmer with pitch, and gravity are each shown only when
        // ReverbAlgorithmShows accepts that name for the chosen algorithm. All three are keyed to
        // "algorithm", so they are checked again when that parameter changes.
        var algorithm = b.Section("Algorithm", PanelBuilder.V(3,
            b.Choose("algorithm", "", 92),
            PanelBuilder.H(1, b.Small("decay", "Decay", 44), b.Small("size", "Size", 44)),
            PanelBuilder.H(1, b.Small("damping", "Damping", 44),
                b.When(b.Small("modulation", "Mod", 44), () => ReverbAlgorithmShows(b, "modulation"), "algorithm")),
            b.When(PanelBuilder.H(1, b.Small("shimmer", "Shimmer", 44), b.Small("pitch", "Pitch", 44)),
                () => ReverbAlgorithmShows(b, "shimmer"), "algorithm"),
            b.When(b.Small("gravity", "Gravity", 44), () => ReverbAlgorithmShows(b, "gravity"), "algorithm")));
        // The routing section stacks the routing chooser, blend and predelay, and the dry/wet
        // knob.
        var routing = b.Section(null, PanelBuilder.V(3,
            b.Choose("routing", "Routing", 92),
            PanelBuilder.H(1, b.Small("blend", "Blend", 44), b.Small("pre_delay", "Predelay", 44)),
            b.Knob("mix", "Dry/Wet", 54)));
        // The wet section holds the two cut filters, stereo width, gain and the bass mono toggle.
        var wet = b.Section("Wet", PanelBuilder.V(3,
            PanelBuilder.H(1, b.Small("low_cut", "Lo Cut", 44), b.Small("high_cut", "Hi Cut", 44)),
            PanelBuilder.H(1, b.Small("width", "Stereo", 44), b.Small("gain", "Gain", 44)),
            b.Toggle("bass_mono", "Bass Mono", 92)));
        // The sections are placed left to right in the order they were built.
        return PanelBuilder.H(3, impulse, convolution, algorithm, routing, wet);
    }

    /// Looper: the display over the transport row and the multi-purpose button
    /// on the left; speed, reverse and feedback next; then monitoring, quantize
    /// and record length; then tempo/song control, length ×2/÷2 and To Clip.
    static Control Looper(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Each transport button is bound to the looper parameter named in its first argument, and
        // carries its own hint text.
        var record = LooperButton(b, box, "record", Icons.Make(IconKind.Record, 10), 30,
            "Record: a new loop (replaces the one there). Waits for the Quantize grid while the song plays.", 16);
        // The "record" class is added both here and on the multi-purpose button, so the two share
        // the record styling.
        record.Classes.Add("record");
        // The overdub button gets its own "overdub" class.
        var overdub = LooperButton(b, box, "overdub", Icons.Make(IconKind.Plus, 10), 30,
            "Overdub: add to the loop as it plays (Feedback sets how much of the loop stays each pass).", 16);
        overdub.Classes.Add("overdub");
        // Play and stop take no extra style class.
        var play = LooperButton(b, box, "play", Icons.Make(IconKind.Play, 10), 30,
            "Play the loop (stops recording or overdubbing).", 16);
        var stop = LooperButton(b, box, "stop", Icons.Make(IconKind.Stop, 10), 30,
            "Stop the loop (it starts from the top next time).", 16);
        // Clear and undo show text labels and are 40 wide, where the icon buttons are 30.
        var clear = LooperButton(b, box, "clear", "Clear", 40,
            "Clear the loop. While overdubbing it keeps the length and goes on recording into silence.", 16);
        var undo = LooperButton(b, box, "undo", "Undo", 40,
            "Undo everything overdubbed since Overdub was last turned on; press again to Redo.", 16);
        // The multi-purpose button is bound to "press" and starts out showing the Record icon and
        // label. It is one of the controls passed to ShowLooperFrame on every frame.
        var multi = LooperButton(b, box, "press", Icons.WithText(IconKind.Record, "Record", false, 10), 236,
            "The multi-purpose button: empty → record; recording, overdubbing or stopped → play; playing → overdub. " +
            "Press twice quickly to stop. Map it to a pedal in MIDI Map mode.", 24);
        // The multi-purpose button shares the record styling through the "record" class.
        multi.Classes.Add("record");
        // ×2 and ÷2 are bound to the "double" and "half" parameters.
        var twice = LooperButton(b, box, "double", "×2", 30,
            "×2: double the loop's length (the loop repeats) — for longer overdubs over a short loop.", 16);
        var half = LooperButton(b, box, "half", "÷2", 30,
            "÷2: halve the loop's length (keeps its first half).", 16);
        // To Clip is built as a plain Button rather than through LooperButton because its click
        // runs LooperToClip instead of setting a parameter.
        var toClip = new Button
        {
            Content = Icons.WithText(IconKind.Sample, "To Clip", false, 10),
            Width = 66,
            Height = 16,
            FontSize = 10,
            Padding = new Thickness(0),
            Name = "Looper_toClip",
        };
        // The "liveTab" class is shared with the loudness meter's Reset, load and remove buttons.
        toClip.Classes.Add("liveTab");
        Hint.SetText(toClip, "Put the loop on a new audio track as a clip at the playhead's bar, warped to the loop's tempo.");
        // The click passes only the view model to LooperToClip.
        toClip.Click += (_, _) => LooperToClip(box);

        // The display is given Show as its callback. Show is a local function declared below, and
        // it can be used here because every button it captures has already been assigned.
        var display = new LooperDisplay(box, Show) { Name = "LooperDisplay" };
        // Show is called once with a starting frame, so the buttons are set up before the display
        // produces its first frame.
        Show(new LooperDisplay.Frame(default, null, 0, false));

        // An 18-wide Border separates the transport buttons from clear and undo. The octave
        // buttons pass +12 and −12, and their hints tie these to double and half speed.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(display, 236, 78),
                PanelBuilder.H(2, record, overdub, play, stop, new Border { Width = 18 }, clear, undo),
                multi), middle: true),
            b.Section(null, PanelBuilder.V(3,
                PanelBuilder.H(2, b.Knob("speed", "Speed", 50), PanelBuilder.V(2,
                    b.Spacer(10),
                    LooperOctave(b, box, IconKind.ChevronUp, 12, "An octave up (double speed)."),
                    LooperOctave(b, box, IconKind.ChevronDown, -12, "An octave down (half speed)."))),
                b.Toggle("reverse", "Reverse", 72),
                b.Knob("feedback", "Feedback", 72))),
            b.Section(null, PanelBuilder.V(3,
                b.Choose("monitor", "Input → Output", 96),
                b.Choose("quantize", "Quantize", 96),
                b.Choose("rec_length", "Record Length", 96))),
            b.Section(null, PanelBuilder.V(3,
                b.Choose("tempo_control", "Tempo Control", 96),
                b.Choose("song_control", "Song Control", 96),
                PanelBuilder.H(2, twice, half, new Border { Width = 32 }),
                toClip)));

        // Show forwards each frame, together with the buttons, to ShowLooperFrame. Clear is the
        // only button built here that is not passed.
        void Show(LooperDisplay.Frame frame) =>
            ShowLooperFrame(frame, record, overdub, play, stop, undo, multi, twice, half, toClip);
    }

    /// <summary>
    /// On the left, the sync toggle switches between two length controls. length_note shows when
    /// sync reads 0.5 or more and length_ms below that, so exactly one is visible.
    /// </summary>
    static Control MultiTap(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        // Left: the tap display over the timing controls.
        b.Section(null, PanelBuilder.V(3,
            b.Display(new MultiTapDisplay(box), 236, 112),
            PanelBuilder.H(3, b.Toggle("sync", "Sync", 44),
                b.When(b.Choose("length_note", "Length", 66), () => b.Value("sync") >= 0.5, "sync"),
                b.When(b.Box("length_ms", "Length", 66), () => b.Value("sync") < 0.5, "sync"),
                b.Box("taps", "Taps", 50))), middle: true),
        b.Section(null, PanelBuilder.V(3,
            PanelBuilder.H(3, b.Knob("spread", "Spread", 52), b.Knob("taper", "Taper", 52), b.Knob("width", "Width", 52)),
            PanelBuilder.H(1, b.Small("predelay", "Predelay", 46), b.Small("tone", "Tone", 46), b.Small("slurm", "Slurm", 46)))),
        b.Section(null, PanelBuilder.V(3,
            PanelBuilder.H(3, b.Knob("chop", "Chop", 50), b.Knob("feedback", "Feedback", 56)),
            PanelBuilder.H(1, b.Choose("chop_rate", "Rate", 48), b.Choose("chop_shape", "Shape", 60)),
            PanelBuilder.H(1, b.Small("mod", "Mod", 40), b.Small("mod_rate", "Rate", 40)))),
        b.Section(null, PanelBuilder.V(3, b.Knob("mix", "Dry/Wet", 54), b.Small("output", "Output", 50))));

    /// <summary>
    /// The voices segment has four choices, labelled 1 to 4, each 44 wide.
    /// </summary>
    static Control Doubler(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        // Left: the display over the number of voices, 1 to 4.
        b.Section(null, PanelBuilder.V(3,
            b.Display(new DoublerDisplay(box), 236, 112),
            b.Segments("voices", 4, 44, new[] { "1", "2", "3", "4" })), middle: true),
        // Middle: detune, delay and humanize over width and the cut filters.
        b.Section(null, PanelBuilder.V(3,
            PanelBuilder.H(3, b.Knob("detune", "Detune", 54), b.Knob("delay", "Delay", 54), b.Knob("humanize", "Humanize", 58)),
            PanelBuilder.H(1, b.Small("width", "Width", 46), b.Small("low_cut", "Low Cut", 46), b.Small("high_cut", "High Cut", 46)))),
        // Right: level, dry/wet and the doubles-only toggle.
        b.Section(null, PanelBuilder.V(3,
            b.Knob("level", "Level", 54),
            b.Small("mix", "Dry/Wet", 50),
            b.Toggle("doubles_only", "Doubles Only", 76))));

    /// Loudness meter: the loudness display with its target and reset, a
    /// vectorscope, and a reference track with A/B, match, sync and trim.
    static Control LoudnessMeter(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Reset is a plain button rather than a parameter control; its click runs ResetLoudness on
        // the view model.
        var reset = new Button
        {
            Content = "Reset",
            Width = 44,
            Height = 16,
            Padding = new Thickness(0),
            Name = "LoudnessReset",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // The button shares the "liveTab" styling with the looper's To Clip button.
        reset.Classes.Add("liveTab");
        Hint.SetText(reset, "Reset: clear the integrated loudness, range and maxima (input and reference).");
        reset.Click += (_, _) => ResetLoudness(box);

        // The reference display is created before the load and remove buttons because both click
        // handlers take it.
        var reference = new LoudnessReferenceDisplay(box);
        // The load button shows only a folder icon; the hint carries its description.
        var load = new Button
        {
            Width = 24,
            Height = 16,
            Padding = new Thickness(0),
            Name = "LoudnessLoadReference",
            Content = Icons.Make(IconKind.Folder, 9),
        };
        load.Classes.Add("liveTab");
        Hint.SetText(load, "Load a reference track (WAV, AIFF, FLAC, MP3 or OGG). You can also drop an audio file on the reference display.");
        // The load button passes itself to LoadLoudnessReference along with the view model and the
        // reference display.
        load.Click += (_, _) => LoadLoudnessReference(box, reference, load);

        var remove = new Button
        {
            Width = 20,
            Height = 16,
            Padding = new Thickness(0),
            Name = "LoudnessRemoveReference",
            Content = Icons.Make(IconKind.Close, 8),
        };
        // The remove button also takes the "liveTab" styling.
        remove.Classes.Add("liveTab");
        Hint.SetText(remove, "Remove the reference track.");
        // Remove passes the same reference display, so the view the load button filled is the one
        // it clears.
        remove.Click += (_, _) => RemoveLoudnessReference(box, reference);

        // The Reference section puts the display above the A/B segment, match and sync, trim, and
        // the load and remove buttons stacked in one column.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new LoudnessMeterDisplay(box), 330, 108),
                PanelBuilder.H(3,
                    b.Choose("target", "Target", 110),
                    PanelBuilder.V(1, b.Spacer(12), reset),
                    PanelBuilder.V(1, b.Spacer(12), b.Toggle("auto_reset", "Auto Reset", 66)))), middle: true),
            b.Section(null, b.Display(new ImagerVectorscope(box, 33, 256, 32, 7, 9), 112, 142), middle: true),
            b.Section("Reference", PanelBuilder.V(3,
                b.Display(reference, 196, 62),
                PanelBuilder.H(3,
                    b.Segments("reference", 2, 30, new[] { "A", "B" }, null, 20),
                    PanelBuilder.V(1, b.Toggle("match", "Match", 46), b.Toggle("sync", "Sync", 46)),
                    b.Small("trim", "Trim", 44),
                    PanelBuilder.V(1, load, remove)))));
    }

    /// Ott: the three-band display; depth with the upward/downward amounts, time
    /// and the gain trims; per-band gains and the crossover frequencies.
    static Control Ott(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        // Left: the three-band display.
        b.Section(null, b.Display(new OttDisplay(box), 236, 112), middle: true),
        b.Section(null, PanelBuilder.H(3,
            b.Large("depth", "Depth", 64),
            PanelBuilder.V(3,
                PanelBuilder.H(1, b.Small("upward", "Upward", 48), b.Small("downward", "Downward", 54)),
                PanelBuilder.H(1, b.Small("time", "Time", 48), b.Small("in_gain", "In Gain", 48), b.Small("out_gain", "Out Gain", 52))))),
        // Right: per-band gains over the crossover frequencies.
        b.Section("Bands", PanelBuilder.V(3,
            PanelBuilder.H(1, b.Small("high_gain", "High", 42), b.Small("mid_gain", "Mid", 42), b.Small("low_gain", "Low", 42)),
            PanelBuilder.H(2, b.Box("low_freq", "Low/Mid", 62), b.Box("high_freq", "Mid/High", 62)))));
}
