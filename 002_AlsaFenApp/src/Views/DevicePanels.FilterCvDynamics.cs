/*
 * Builds the control panels for several devices: chorus and flanger, filter, saturation, Bionic,
 * multifuzz, the CV utilities, macros, LFO, envelope follower, compressor, gate and limiter. Each
 * method combines controls that the PanelBuilder creates from parameter ids, so a knob or toggle
 * is tied to its device parameter by the id string alone. Methods that take the DeviceBoxViewModel
 * pass it to display controls, and several of these also get delegates into LiveResponse so they
 * can plot curves from the current parameter values. Conditional controls go through b.When with a
 * predicate over b.Value, so visibility follows the value of another parameter. CvCalibrator is
 * the only method that keeps its own state: a local running flag shared by its Calibrate button
 * handler, which sends commands to box.Owner.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public static partial class DevicePanels
{
    /// <summary>
    /// Chorus and flanger share this layout. box.Type picks the section title and the extra
    /// control: type "flanger" gives a "Flanger" section with an Invert Wet toggle, and any other
    /// type gives "Chorus" with a three-option voices segment.
    /// </summary>
    private static Control Chorus(PanelBuilder b, DeviceBoxViewModel box)
    {
        // String == is an ordinal, case-sensitive comparison, so only the exact lowercase type
        // string selects the flanger variant.
        var flanger = box.Type == "flanger";
        var modulation = b.Section(flanger ? "Flanger" : "Chorus",
            PanelBuilder.V(3,
                b.Display(new ModulationDisplay(box), 150, 70),
                flanger
                    ? b.Toggle("invert", "Invert Wet", 150)
                    : b.Segments("voices", 3, 49, ["1 Voice", "2", "3"])), grow: true);
        // The free rate knob and the division chooser are both labelled Rate and both are always
        // added. This method sets no visibility condition between them.
        var motion = b.Section(null, PanelBuilder.V(4,
            PanelBuilder.H(2, b.Knob("rate", "Rate", 54), b.Choose("division", "Rate", 54),
                b.Knob("depth", "Amount", 54), b.Knob("delay", "Delay", 54)),
            PanelBuilder.H(2, b.Knob("feedback", "Feedback", 54), b.Knob("stereo_phase", "Phase", 54),
                PanelBuilder.V(1, b.Spacer(13), b.Toggle("sync", "Sync", 54)))), grow: false);
        // The 30-unit spacer is placed above the Dry/Wet knob in this column.
        var mix = b.Section(null, PanelBuilder.V(4, b.Spacer(30), b.Knob("mix", "Dry/Wet", 58)), grow: false);
        return PanelBuilder.H(3, modulation, motion, mix);
    }

    /// <summary>
    /// The filter panel puts its controls, a live response plot and the gain, output and mix column
    /// side by side. Only the display section grows.
    /// </summary>
    private static Control Filter(PanelBuilder b, DeviceBoxViewModel box)
    {
        var ctl = b.Section(null, PanelBuilder.V(3,
            b.Large("cutoff", "Freq", 74), b.Choose("mode", "", 74),
            b.Segments("slope", 2, 36, ["12", "24"]), b.Small("resonance", "Res", 74)), grow: false);
        // The display gets the cutoff and resonance parameter ids, a per-frequency response
        // function, and a second function that evaluates the response at the current cutoff, with
        // 1000 used when b.Value has no cutoff. It also gets the list of other parameter ids whose
        // values the plot depends on. The remaining arguments (null, 24, -36) are passed through
        // as they stand.
        var display = b.Section(null, b.Display(new FilterResponseDisplay(box, "cutoff", "resonance",
            hz => LiveResponse.Filter(box, hz),
            () => LiveResponse.Filter(box, b.Value("cutoff", 1000)),
            ["mode", "slope", "gain", "output"], null, 24, -36), 210, 138), grow: true);
        // The parameter named gain is labelled Input in this column.
        var io = b.Section(null, PanelBuilder.V(3, b.Small("gain", "Input", 60), b.Small("output", "Output", 60),
            b.Small("mix", "Dry/Wet", 60)), grow: false);
        return PanelBuilder.H(3, ctl, display, io);
    }

    /// <summary>
    /// The saturation panel pairs a transfer-curve display with the drive, bias, output and mix
    /// knobs.
    /// </summary>
    private static Control Saturation(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The last delegate returns the reciprocal of the drive value converted from decibels to
        // linear gain, 1/10^(drive/20). With the fallback drive of 6 this is about 1/1.995 ≈
        // 0.501, drive 20 gives 0.1, and drive 0 gives 1.
        var main = b.Section(null, PanelBuilder.V(3, b.Choose("curve", "", 110),
            b.Display(new TransferDisplay(box, x => LiveResponse.Saturate(box, x),
                ["drive", "curve", "bias", "mix"],
                () => 1 / Math.Pow(10, b.Value("drive", 6) / 20)), 200, 92),
            PanelBuilder.H(4, b.Toggle("auto_gain", "Auto Gain", 70), b.Toggle("dc_block", "DC", 34))), grow: true);
        var drive = b.Section(null, PanelBuilder.V(4,
            PanelBuilder.H(2, b.Large("drive", "Drive", 56), b.Knob("bias", "Bias", 54)),
            PanelBuilder.H(2, b.Knob("output", "Output", 56), b.Knob("mix", "Dry/Wet", 54))), grow: false);
        return PanelBuilder.H(3, main, drive);
    }

    /// <summary>
    /// Bionic switches its controls on the two-way model segment. Character, Clock B and ratio are
    /// shown while model ≤ 0.5, and Nord type and Dist are shown while model ≥ 0.5. At exactly 0.5
    /// both predicates hold and both sets show. When model has no value, b.Value falls back to 0,
    /// which shows the Lester set. Each When also receives "model" beside its predicate.
    /// </summary>
    private static Control Bionic(PanelBuilder b, DeviceBoxViewModel box)
    {
        var model = b.Section(null, PanelBuilder.V(3,
            b.Segments("model", 2, 46, ["Lester", "Nord"]),
            b.When(b.Choose("character", "Character", 94), () => b.Value("model", 0) <= 0.5, "model"),
            b.When(b.Choose("clock_b", "Clock B", 94), () => b.Value("model", 0) <= 0.5, "model"),
            b.When(b.Segments("ratio", 2, 46, ["100:1", "50:1"]), () => b.Value("model", 0) <= 0.5, "model"),
            b.When(b.Choose("nord_type", "Type", 94), () => b.Value("model", 0) >= 0.5, "model"),
            b.When(b.Toggle("nord_dist", "Dist", 94), () => b.Value("model", 0) >= 0.5, "model"),
            b.Segments("routing", 2, 46, ["Stereo", "Mono"])), grow: false);
        // The ladder response plot lists model, spread, output, variable and nord_type as the
        // parameters it depends on. Below it, the output/variable row shows under the same model ≤
        // 0.5 rule, and the caption shows under model ≥ 0.5. The caption is given double.NaN as
        // its width argument.
        var filter = b.Section(null, PanelBuilder.V(3,
            b.Display(new FilterResponseDisplay(box, "cutoff", "resonance",
                hz => LiveResponse.Ladder(box, hz),
                () => LiveResponse.Ladder(box, b.Value("cutoff", 1000)),
                ["model", "spread", "output", "variable", "nord_type"], null, 24, -36), 210, 112),
            b.When(PanelBuilder.H(4, b.Segments("output", 3, 34, ["LP", "BP", "VAR"]),
                b.Choose("variable", "", 100)), () => b.Value("model", 0) <= 0.5, "model"),
            b.When(b.Caption("Nord Lead filter · 96 kHz", double.NaN), () => b.Value("model", 0) >= 0.5, "model")),
            grow: true);
        // This layout uses the parameter named gain as the Output knob, not as an input gain.
        var io = b.Section(null, PanelBuilder.H(2,
            PanelBuilder.V(7, b.Large("cutoff", "Freq", 60), b.Knob("resonance", "Res", 60)),
            PanelBuilder.V(4, b.Knob("spread", "Spread", 52), b.Knob("drive", "Drive", 52)),
            PanelBuilder.V(4, b.Knob("gain", "Output", 52), b.Knob("mix", "Dry/Wet", 52))), grow: false);
        return PanelBuilder.H(3, model, filter, io);
    }

    /// <summary>
    /// Enumerable.Range(1, 4) builds the ids level1…level4, labelled "1"…"4". The spread [.. ]
    /// collection expression hands the generated controls to PanelBuilder.H as one array.
    /// </summary>
    private static Control Multifuzz(PanelBuilder b, DeviceBoxViewModel box)
    {
        var level = b.Section("Level", PanelBuilder.V(4,
            PanelBuilder.H(1, [.. Enumerable.Range(1, 4).Select(i => b.Small($"level{i}", $"{i}", 40))]),
            PanelBuilder.H(4, b.Knob("input", "In", 66), b.Knob("output", "Out", 66))), grow: false);
        // Each of the four band columns builds drive{i}, solo{i} and mute{i} with the same index,
        // so band 3 maps to drive3, solo3 and mute3.
        var bands = b.Section(null, PanelBuilder.V(3,
            b.Display(new MultibandDisplay(box), 272, 92),
            PanelBuilder.H(8, [.. Enumerable.Range(1, 4).Select(i => PanelBuilder.V(2,
                b.Box($"drive{i}", $"Drive {i}", 62),
                PanelBuilder.H(2, b.Toggle($"solo{i}", "S", 30), b.Toggle($"mute{i}", "M", 30))))])), grow: true);
        // Five mini-curve shapes - the control IS the shape display.
        var curves = Enumerable.Range(0, 5)
            .Select(s => (System.Func<double, double>)(t => LiveResponse.FuzzCurve(s, 1.1 * (2 * t - 1))))
            .ToArray();
        // The five curve delegates line up by index with the five shape labels. Each maps t to
        // FuzzCurve(s, 1.1·(2t−1)), so t = 0 samples −1.1, t = 0.5 samples 0 and t = 1 samples
        // 1.1. Because s is the Select lambda parameter, each delegate keeps its own shape index.
        var shape = b.Section("Shape", PanelBuilder.V(4,
            b.Segments("shape", 1, 76, ["Soft", "Warm", "Hot", "Stepped", "Hard"], curves),
            b.Knob("mix", "Dry/Wet", 76)), grow: false);
        return PanelBuilder.H(3, level, bands, shape);
    }

    /// <summary>
    /// CvOut takes no view model and has no display, only the output cell, the mode and bipolar
    /// controls, and the value, range, offset and smooth knobs.
    /// </summary>
    private static Control CvOut(PanelBuilder b) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(4, b.Cell("out", ParamVariant.Auto, "Output", 80), b.Segments("mode", 2, 39, ["Value", "Audio"]),
            b.Toggle("bipolar", "Bipolar", 80)), grow: false),
        b.Section(null, PanelBuilder.V(4,
            PanelBuilder.H(2, b.Large("value", "Value", 60), b.Knob("range", "Range", 54)),
            PanelBuilder.H(2, b.Knob("offset", "Offset", 60), b.Knob("smooth", "Smooth", 54))), grow: false));

    /// <summary>
    /// The division segment lists eight labels in one control. The clock, reset and run outputs are
    /// separate cells, each created with ParamVariant.Auto.
    /// </summary>
    private static Control CvClock(PanelBuilder b) => PanelBuilder.H(3,
        b.Section("Outputs", PanelBuilder.V(3, b.Cell("clock_out", ParamVariant.Auto, "Clock", 74),
            b.Cell("reset_out", ParamVariant.Auto, "Reset", 74), b.Cell("run_out", ParamVariant.Auto, "Run", 74)), grow: false),
        b.Section(null, PanelBuilder.V(4,
            b.Segments("division", 4, 38, ["Bar", "1/2", "1/4", "1/8", "1/16", "1/32", "24", "48"]),
            PanelBuilder.H(2, b.Knob("swing", "Swing", 52), b.Knob("width", "Width", 52), b.Knob("volts", "Level", 52))), grow: false));

    /// <summary>
    /// The input cells, the CvClockInDisplay and the rate/transport/threshold controls sit in three
    /// sections, and only the display section grows.
    /// </summary>
    private static Control CvClockIn(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section("Inputs", PanelBuilder.V(3, b.Cell("clock_in", ParamVariant.Auto, "Clock", 74),
            b.Cell("run_in", ParamVariant.Auto, "Run", 74), b.Cell("reset_in", ParamVariant.Auto, "Reset", 74)), grow: false),
        b.Section(null, b.Display(new CvClockInDisplay(box), 150, 108), grow: true),
        b.Section(null, PanelBuilder.V(4,
            PanelBuilder.H(3, b.Choose("rate", "Clock Rate", 100), b.Choose("transport", "Transport", 100)),
            PanelBuilder.H(2, b.Knob("smooth", "Smooth", 50), b.Knob("threshold", "Thresh", 50),
                b.Knob("full_scale", "Full Scale", 54), PanelBuilder.V(1, b.Spacer(13), b.Toggle("lock", "Lock", 46)))), grow: false));

    /// <summary>
    /// The lane loop makes eight columns, lane1 to lane8, each a note box over an output cell. The
    /// (Control) cast makes ToArray produce a Control[] for PanelBuilder.H. The display's
    /// "lane{0}_out" pattern matches the output ids built here.
    /// </summary>
    private static Control CvTriggers(PanelBuilder b, DeviceBoxViewModel box)
    {
        var lanes = Enumerable.Range(1, 8).Select(k => (Control)PanelBuilder.V(2,
            b.Box($"lane{k}_note", "Note", 50), b.Cell($"lane{k}_out", ParamVariant.Auto, "Out", 50))).ToArray();
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new CvLanesDisplay(box, 52, "lane{0}_out"), 416, 22),
                PanelBuilder.H(2, lanes)), grow: false),
            b.Section(null, PanelBuilder.V(4, b.Segments("mode", 2, 46, ["Gate", "Trigger"]),
                PanelBuilder.H(2, b.Knob("length", "Length", 46), b.Knob("level", "Level", 46)),
                b.Toggle("velocity", "Velocity", 94)), grow: false));
    }

    /// <summary>
    /// Unlike the other panels, this one builds two Buttons directly and wires their Click handlers
    /// to box.Owner commands.
    /// </summary>
    private static Control CvCalibrator(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The display is kept in a local so both handlers can reset its Errors and set its tooltip
        // and hint text.
        var display = new CvCalibratorDisplay(box);
        var calibrate = new Button { Content = "Calibrate", Width = 72, Height = 16, FontSize = 10, Padding = new Avalonia.Thickness(0) };
        calibrate.Classes.Add("liveTab"); calibrate.Classes.Add("blue");
        calibrate.Name = "CvCalibrate";
        var clear = new Button { Content = "Clear", Width = 72, Height = 16, FontSize = 10, Padding = new Avalonia.Thickness(0) };
        clear.Classes.Add("liveTab");
        clear.Name = "CvCalibrationClear";
        Hint.SetText(calibrate, "Calibrate: patch Pitch Out into the oscillator's 1 V/oct input and its audio into Audio In, then measure. The table is saved for this output and corrects CV Note, CV Poly and Modular Pitch Out.");
        Hint.SetText(clear, "Clear: remove the calibration of this Pitch Out.");
        // running is captured only by the Calibrate handler. While the awaited calibrate command
        // is pending, it is true, so a second click on the same button sends a cancel instead of
        // starting another pass.
        var running = false;
        calibrate.Click += async (_, _) =>
        {
            // The target names this device by track and device id. It is rebuilt on every click
            // and used for both the calibrate and cancel commands.
            var target = new System.Text.Json.Nodes.JsonObject
            {
                ["trackId"] = box.TrackId,
                ["deviceId"] = box.DeviceId
            };
            if (running)
            {
                // A cancel failure of the listed types is ignored. The handler returns without
                // touching running or the button text, because the pending pass's finally block
                // resets both.
                try { box.Owner.Execute("cv.cancelCalibration", target); }
                catch (Exception ex) when (ex is AlsaFen.Core.Commands.CommandException or ArgumentException or InvalidOperationException) { }
                return;
            }
            running = true;
            calibrate.Content = "Cancel";
            // Errors from a previous pass are cleared before the new one starts, so a failed pass
            // leaves the display empty.
            display.Errors = [];
            try
            {
                // The plot is filled only when the result holds an errorCents JSON array. Each
                // element is read as a double. If the result is null or the key is absent, Errors
                // stays empty.
                var errors = await box.Owner.ExecuteAsync("cv.calibrate", target);
                if ((errors?["errorCents"] as System.Text.Json.Nodes.JsonArray) is { } a)
                    display.Errors = [.. a.Select(e => e!.GetValue<double>())];
                // A successful pass leaves no failure message behind.
                ToolTip.SetTip(display, null);
            }
            catch (Exception ex) when (ex is AlsaFen.Core.Commands.CommandException or InvalidOperationException
                                            or ArgumentException or TimeoutException or OperationCanceledException)
            {
                // A failure message goes into both the tooltip and the hint of the display.
                ToolTip.SetTip(display, ex.Message);
                Hint.SetText(display, ex.Message);
            }
            finally
            {
                // The finally block restores the idle state after success, failure or
                // cancellation, so the next click starts a new pass.
                running = false;
                calibrate.Content = "Calibrate";
            }
        };
        // Clear reads the pitch_out parameter and rounds it to an int with Math.Round. It does
        // nothing when the result is below 1, so 0.4 gives 0 and returns. Rounding is to even, so
        // 1.5 gives 2 and 0.5 gives 0.
        clear.Click += (_, _) =>
        {
            var output = (int)Math.Round(b.Value("pitch_out", 0));
            if (output < 1) return;
            try
            {
                // Unlike calibrate, this command names only the output number and not the track or
                // device.
                box.Owner.Execute("cv.clearCalibration", new System.Text.Json.Nodes.JsonObject { ["output"] = output });
                display.Errors = [];
            }
            catch (Exception ex) when (ex is AlsaFen.Core.Commands.CommandException or ArgumentException)
            {
                // On a failed clear, only the hint is set. The tooltip keeps whatever it held
                // before.
                Hint.SetText(display, ex.Message);
            }
        };
        // The two buttons sit under the routing cells after a 6-unit spacer. The calibrator
        // display is the only growing section.
        return PanelBuilder.H(3,
            b.Section("Routing", PanelBuilder.V(3, b.Cell("pitch_out", ParamVariant.Auto, "Pitch Out", 74),
                b.Cell("audio_in", ParamVariant.Auto, "Audio In", 74),
                PanelBuilder.V(1, b.Spacer(6), calibrate, clear)), grow: false),
            b.Section(null, b.Display(display, 170, 108), grow: true),
            b.Section("Steps", PanelBuilder.V(4, PanelBuilder.H(2, b.Knob("low", "Lowest", 46), b.Knob("high", "Highest", 46)),
                b.Segments("resolution", 2, 46, ["1 V", "0.5 V"]),
                PanelBuilder.H(2, b.Small("settle", "Settle", 46), b.Small("measure", "Measure", 46))), grow: false),
            b.Section("Tune", PanelBuilder.V(4, b.Toggle("hold", "Hold", 94),
                PanelBuilder.H(2, b.Knob("hold_volts", "Tune At", 46), b.Knob("reference", "A4", 46))), grow: false));
    }

    /// <summary>
    /// The root chooser shows only while the scale value is at least 0.5. The false argument to
    /// CvNoteDisplay is what sets this panel's display apart from the one in CvToMidi.
    /// </summary>
    private static Control CvQuantizer(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section("Routing", PanelBuilder.V(3, b.Cell("input", ParamVariant.Auto, "Input", 74), b.Cell("output", ParamVariant.Auto, "Pitch Out", 74),
            b.Cell("trig_out", ParamVariant.Auto, "Trigger Out", 74)), grow: false),
        b.Section(null, b.Display(new CvNoteDisplay(box, false), 96, 74), grow: true),
        b.Section("Scale", PanelBuilder.V(4, PanelBuilder.H(2, b.Choose("scale", "Scale", 104),
            b.When(b.Choose("root", "Root", 46), () => b.Value("scale", 0) >= 0.5, "scale")),
            PanelBuilder.H(2, b.Knob("transpose", "Transp", 46), b.Knob("hysteresis", "Hyst", 46),
                b.Knob("zero_note", "0 V Note", 46))), grow: false),
        b.Section("Input", PanelBuilder.V(4, b.Small("full_scale", "Full Scale", 50),
            PanelBuilder.H(2, b.Small("trig_length", "Trig", 46), b.Small("trig_volts", "Level", 46))), grow: false));

    /// <summary>
    /// CvToMidi reuses CvNoteDisplay with true and puts channel, zero-note and velocity settings
    /// next to the pitch, gate and velocity input cells.
    /// </summary>
    private static Control CvToMidi(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section("Inputs", PanelBuilder.V(3, b.Cell("pitch_in", ParamVariant.Auto, "Pitch", 74), b.Cell("gate_in", ParamVariant.Auto, "Gate", 74),
            b.Cell("vel_in", ParamVariant.Auto, "Velocity", 74)), grow: false),
        b.Section(null, b.Display(new CvNoteDisplay(box, true), 96, 74), grow: true),
        b.Section("Notes", PanelBuilder.V(4, PanelBuilder.H(2, b.Box("channel", "Channel", 50),
            b.Knob("zero_note", "0 V Note", 46), b.Knob("velocity", "Velocity", 46)),
            PanelBuilder.H(3, b.Toggle("follow", "Follow", 50), b.Toggle("bend", "Bend", 50))), grow: false),
        b.Section("Input", PanelBuilder.V(4, PanelBuilder.H(2, b.Small("threshold", "Thresh", 46), b.Small("vel_range", "Vel V", 46)),
            b.Small("full_scale", "Full Scale", 50)), grow: false));

    /// <summary>
    /// CvIn returns a single section with no display: the input cell and bipolar toggle, then five
    /// small knobs.
    /// </summary>
    private static Control CvIn(PanelBuilder b) =>
        b.Section(null, PanelBuilder.V(4, PanelBuilder.H(4, b.Cell("input", ParamVariant.Auto, "Input", 74), PanelBuilder.V(1, b.Spacer(13), b.Toggle("bipolar", "Bipolar", 60))),
            PanelBuilder.H(2, b.Small("full_scale", "Full Scale", 46), b.Small("range", "Range", 46),
                b.Small("offset", "Offset", 46), b.Small("smooth", "Smooth", 46), b.Small("amount", "Amount", 46))), grow: false);

    /// <summary>
    /// The two Range calls produce macro1–4 and macro5–8 in two rows. Each knob gets a null label.
    /// </summary>
    private static Control Macros(PanelBuilder b) =>
        b.Section(null, PanelBuilder.V(4,
            PanelBuilder.H(4, [.. Enumerable.Range(1, 4).Select(i => (Control)b.Knob($"macro{i}", null, 58))]),
            PanelBuilder.H(4, [.. Enumerable.Range(5, 4).Select(i => (Control)b.Knob($"macro{i}", null, 58))])), grow: false);

    /// <summary>
    /// Like Chorus, the LFO always places both the free rate control and the sync_rate chooser,
    /// both labelled Rate, with no condition between them.
    /// </summary>
    private static Control Lfo(PanelBuilder b) => b.Section(null, PanelBuilder.V(3,
        PanelBuilder.H(4, b.Choose("shape", "", 104), b.Toggle("sync", "Sync", 44), b.Toggle("bipolar", "Bipolar", 54)),
        PanelBuilder.H(2, b.Small("rate", "Rate", 46), b.Choose("sync_rate", "Rate", 46), b.Small("amount", "Depth", 46),
            b.Small("offset", "Offset", 46), b.Small("phase", "Phase", 46), b.Small("cv_range", "CV V", 46)),
        PanelBuilder.H(2, b.Small("skew", "Shape", 46), b.Small("steps", "Steps", 46), b.Small("jitter", "Jitter", 46),
            b.Small("smooth", "Smooth", 46), b.Cell("cv_out", ParamVariant.Auto, "CV Out", 70))), grow: false);

    /// <summary>
    /// The attack and release parameters are labelled Rise and Fall in this panel.
    /// </summary>
    private static Control EnvelopeFollower(PanelBuilder b) => b.Section(null, PanelBuilder.V(4,
        PanelBuilder.H(2, b.Knob("gain", "Gain", 52), b.Knob("attack", "Rise", 52), b.Knob("release", "Fall", 52), b.Knob("amount", "Amount", 52)),
        PanelBuilder.H(4, b.Cell("cv_out", ParamVariant.Auto, "CV Out", 74), b.Small("cv_range", "CV Range", 52))), grow: false);

    /// <summary>
    /// The compressor passes false to DynamicsDisplay and the gate passes true. The detector
    /// segment sits under a 13-unit spacer next to the sidechain high-pass box.
    /// </summary>
    private static Control Compressor(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(3, b.Display(new DynamicsDisplay(box, false), 150, 108),
            PanelBuilder.H(4, PanelBuilder.V(1, b.Spacer(13), b.Segments("detector", 2, 36, ["Peak", "RMS"])),
                b.Box("sc_hpf", "SC HPF", 72))), grow: true),
        b.Section(null, PanelBuilder.V(3,
            PanelBuilder.H(2, b.Large("threshold", "Thresh", 54), b.Knob("ratio", "Ratio", 50), b.Knob("attack", "Attack", 50)),
            PanelBuilder.H(2, b.Knob("release", "Release", 54), b.Knob("knee", "Knee", 50), b.Knob("makeup", "Makeup", 50)),
            PanelBuilder.H(3, b.Toggle("auto_release", "Auto Rel", 76), b.Toggle("auto_makeup", "Auto Gain", 76))), grow: false),
        b.Section(null, PanelBuilder.V(4, b.Knob("mix", "Dry/Wet", 54), b.Knob("output", "Output", 54)), grow: false));

    /// <summary>
    /// The gate's parameter named return is shown with the label Return beside threshold and
    /// attack.
    /// </summary>
    private static Control Gate(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(3, b.Display(new DynamicsDisplay(box, true), 150, 108),
            b.Box("sc_hpf", "SC HPF", 150)), grow: true),
        b.Section(null, PanelBuilder.V(3,
            PanelBuilder.H(2, b.Large("threshold", "Thresh", 54), b.Knob("return", "Return", 50), b.Knob("attack", "Attack", 50)),
            PanelBuilder.H(2, b.Knob("hold", "Hold", 54), b.Knob("release", "Release", 50), b.Knob("floor", "Floor", 50)),
            b.Toggle("flip", "Flip", 158)), grow: false));

    /// <summary>
    /// The limiter puts its display, the gain/ceiling/release controls and a Quality section with
    /// true peak and 1x/2x/4x oversampling side by side. Only the display section grows.
    /// </summary>
    private static Control Limiter(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, b.Display(new LimiterDisplay(box), 200, 136), grow: true),
        b.Section(null, PanelBuilder.V(4,
            PanelBuilder.H(2, b.Large("gain", "Gain", 60), b.Large("ceiling", "Ceiling", 60)),
            PanelBuilder.H(2, b.Knob("release", "Release", 60), PanelBuilder.V(1, b.Spacer(13), b.Toggle("auto_release", "Auto", 60)))), grow: false),
        b.Section("Quality", PanelBuilder.V(3, b.Toggle("true_peak", "True Peak", 96),
            b.Segments("oversampling", 3, 30, ["1x", "2x", "4x"])), grow: false));
}
