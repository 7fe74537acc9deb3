/*
 * Builds Avalonia editor panels for several device types from a shared PanelBuilder: bass
 * harmonics, room correction, a hardware-latency ping, and drum voices for both the standalone
 * drum synth and the drum rack. Each panel method takes the builder and the device's view model
 * and returns a control tree of sections, knobs, boxes and toggles, each bound by parameter name.
 * Both drum panels use DrumSynthControls, which takes a parameter-name prefix, a model-index
 * offset and an optional pad. Each wraps the result in a ContentControl that is rebuilt only when
 * the watched pad or model index changes. The room-correction panel hands its controls to a
 * RoomCorrectionPanel whose session updates follow the graph's visual-tree lifetime, while the
 * ping panel runs one command per click and shows its result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// Editor panels for the devices whose parameters need something better than a
/// row of labelled knobs (bass harmonics, room correction, drum voices, …).
/// </summary>
public static partial class DevicePanels
{
    /// <summary>The device types this build has an editor for.</summary>
    private static readonly HashSet<string> Supported = new(StringComparer.Ordinal)
    {
        "synth", "drumrack", "cvnote", "cv_instrument", "cvseq", "cvpoly", "chord", "scale", "notelength", "velocity", "random", "utility",
        "delay", "reverb", "chorus", "flanger", "filter", "saturation", "bionicfilter", "multifuzz", "cvout",
        "cvclock", "cvin", "cvclockin", "cvtriggers", "cvcalibrator", "cvquantizer", "cvtomidi", "macros",
        "lfo", "envfollow", "compressor", "gate", "limiter", "eq8", "dynamiceq", "autofilter", "phaser",
        "autopan", "bitcrusher", "echo", "bufferstutter", "envelope", "shaper", "randomsh", "expression",
        "stepseq", "euclid", "noteecho", "turing", "polyarp", "glue", "multiband", "drumbuss", "amp",
        "graindelay", "beatrepeat", "freqshift", "resonators", "vocoder", "spectrum", "tuner", "fmsynth",
        "wavetable", "strata", "blackhole", "inflator", "micropitch", "shimmer", "convolution", "hybridreverb",
        "spectraltime", "spectralres", "physres", "pitchshifter", "harmonizer", "granular", "transposestretch",
        "external_instrument", "external_fx", "drumsynth", "modular", "modularfx", "transient",
        "clipper", "maximizer", "linmultiband", "stereoimager", "roomcorrection", "volumeshaper",
        "envfilter", "tape", "bassharmonics", "exciter", "riser", "vintagecomp", "tubeeq", "aireq",
        "pitchcorrect", "phasealign", "mixspace", "spaceroom", "masteringeq", "matcheq", "spacer",
        "doubler", "multitap",
        "kick", "psybass", "acidline", "kbcheck", "looper", "furnace", "loudnessmeter", "ott",
    };

    private static readonly Dictionary<(ulong, ulong), int> ModularBanks = new();

    /// <summary>
    /// Four side-by-side sections: an untitled, bare one holding the harmonics display above the
    /// Punch/Clean mode switch, then Bass, Harmonics and Output, each stacking its controls
    /// vertically and bound to the named parameters.
    /// </summary>
    private static Control BassHarmonics(PanelBuilder b, DeviceBoxViewModel box) =>
        PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3,
                b.Display(new BassHarmonicsDisplay(box), 220, 104),
                b.Segments("mode", 2, 54, new[] { "Punch", "Clean" })), bare: true),
            b.Section("Bass", PanelBuilder.V(3,
                b.Large("intensity", "Intensity", 92),
                b.Small("frequency", "Frequency", 92))),
            b.Section("Harmonics", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Small("second", "2nd", 44), b.Small("third", "3rd", 44), b.Small("upper", "4th+", 44)),
                b.Knob("evenodd", "Odd · Even", 136))),
            b.Section("Output", PanelBuilder.V(3,
                PanelBuilder.H(2, b.Small("original", "Original", 54), b.Small("output", "Output", 54)),
                PanelBuilder.H(2, b.Toggle("listen", "Harm. Only", 60), b.Small("mix", "Dry/Wet", 48)))));

    /// <summary>The room-correction panel: the measurement inputs (microphone, sweep level and length, speakers)
    /// with the Measure button and its status, a compact graph of the stored correction with its summary, the
    /// editor button and the A/B switch, and whether the correction applies on export.</summary>
    private static Control RoomCorrection(PanelBuilder b, DeviceBoxViewModel box)
    {
        var graph = new RoomCorrectionGraph
        {
            Compact = true, RangeDb = 15, ShowTarget = false, ShowPositions = false,
            Name = "RoomMiniGraph",
        };
        // The fixed width with character ellipsis keeps a long summary from widening the
        // Correction section.
        var summary = new TextBlock { FontSize = 9, Width = 150, TextTrimming = TextTrimming.CharacterEllipsis, Classes = { "sectionTitle" }, Name = "RoomMiniSummary" };
        var measure = new Button
        {
            Content = "Measure", Width = 76, Height = 16, FontSize = 10,
            Padding = new Thickness(0), Classes = { "liveTab", "blue" }, Name = "RoomMeasureButton",
        };
        Hint.SetText(measure, "Play a sweep on the chosen speakers and record the measurement microphone (Mic). Repeat at several listening positions: they are averaged.");
        var status = new TextBlock { Text = "", FontSize = 9, Width = 76, TextTrimming = TextTrimming.CharacterEllipsis, Classes = { "sectionTitle" }, Name = "RoomMeasureStatus" };

        var editButton = new Button
        {
            Content = "Edit…", Width = 60, Height = 16, FontSize = 10,
            Padding = new Thickness(0), Classes = { "liveTab" }, Name = "RoomEditButton",
        };
        Hint.SetText(editButton, "Open the Room Correction editor: curves, target, range, limits, filters and bands.");
        // The editor opens only when this button's top level is a Window; under any other top
        // level the click does nothing.
        editButton.Click += (_, _) =>
        {
            if (TopLevel.GetTopLevel(editButton) is Window window)
            {
                RoomCorrectionWindow.ShowFor(window, box.Owner, box.TrackId, box.DeviceId);
            }
        };

        // The graph, summary and Measure button are driven by the panel's own state: it reads the
        // stored correction from the session, refreshes on every session change while the graph
        // is on screen, and runs the measurement command.
        var panel = new RoomCorrectionPanel { box = box, graph = graph, summary = summary, measure = measure, status = status };
        // The handler is assigned before Refresh and the tree subscriptions, so it is in place
        // before the graph can reach the screen.
        panel.changed = panel.OnChanged;
        // Fills the graph and summary once at build time, so they show the stored correction
        // before any session change arrives.
        panel.Refresh();
        // The session subscription is tied to the graph's presence on screen, so a panel that is
        // removed from view stops refreshing until it is attached again.
        graph.AttachedToVisualTree += panel.Attach;
        graph.DetachedFromVisualTree += panel.Detach;
        measure.Click += panel.Measure;
        return PanelBuilder.H(3,
            b.Section("Measure", PanelBuilder.V(3,
                b.Choose("mic_input", "Mic", 96),
                PanelBuilder.H(2, b.Box("sweep_level", "Level", 52), b.Box("sweep_length", "Length", 42)),
                b.Segments("speakers", 3, 31, new[] { "L", "R", "L+R" }),
                PanelBuilder.H(2, measure),
                status)),
            b.Section("Correction", PanelBuilder.V(3,
                b.Display(graph, 150, 66),
                summary,
                PanelBuilder.H(4, editButton, b.Segments("compare", 2, 26, new[] { "A", "B" })))),
            b.Section("Export", PanelBuilder.V(3, b.Spacer(4), b.Toggle("apply_on_export", "On Export", 60))));

        static string FormatDb(double value) => $"{value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} dB";
    }

    /// <summary>The hardware-latency ping: measures the round trip through the interface and the external
    /// hardware and shows it in milliseconds, with the sample counts in its tooltip.</summary>
    private static Control Ping(DeviceBoxViewModel box)
    {
        var ping = new Button
        {
            Content = "Ping", Width = 72, Height = 16, FontSize = 10,
            Padding = new Thickness(0), Classes = { "liveTab", "blue" }, Name = "PingLatency",
        };
        Hint.SetText(ping, "Ping: measure the round trip through the interface and the external hardware, then store it as Hardware Latency. Audio must be running and the hardware audible on the selected input.");
        var result = new TextBlock { Text = "— ms", FontSize = 10, Width = 72, TextTrimming = TextTrimming.CharacterEllipsis, Classes = { "sectionTitle" }, Name = "PingResult" };
        // The button stays disabled while the command is awaited, so a second click cannot start
        // an overlapping measurement.
        ping.Click += async (_, _) =>
        {
            ping.IsEnabled = false;
            result.Text = "Measuring…";
            try
            {
                // The command carries only the track and device ids; the result comes back as a
                // JSON object.
                var response = await box.Owner.ExecuteAsync("device.pingLatency", new System.Text.Json.Nodes.JsonObject
                {
                    ["trackId"] = box.TrackId,
                    ["deviceId"] = box.DeviceId,
                });
                // Both hardwareMs and loopSamples must be present; a missing or non-object
                // response falls through to "Failed".
                if (response is System.Text.Json.Nodes.JsonObject outcome
                    && outcome["hardwareMs"] is { } milliseconds && outcome["loopSamples"] is { } samples)
                {
                    // The invariant culture keeps the decimal point fixed whatever the user's
                    // locale, so for example 12.345 is shown as "12.3 ms".
                    result.Text = $"{milliseconds.GetValue<double>().ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ms";
                    // When driverSamples is absent the tooltip reports 0 interface samples instead
                    // of failing.
                    ToolTip.SetTip(result, $"Measured round trip: {samples.GetValue<int>()} samples "
                        + $"(interface {outcome["driverSamples"]?.GetValue<int>() ?? 0} of them).");
                }
                else
                {
                    result.Text = "Failed";
                }
            }
            catch (Exception failure) when (failure is Core.Commands.CommandException or InvalidOperationException or ArgumentException)
            {
                // Refusals only: any other failure propagates.
                result.Text = "Failed";
                ToolTip.SetTip(result, failure.Message);
            }
            finally
            {
                // Runs on every path, including an exception that escapes the filter, so the
                // button is never left disabled.
                ping.IsEnabled = true;
            }
        };
        return PanelBuilder.V(2, ping, result);
    }

    /// <summary>
    /// Any kind not listed in the switch, including kinds added later, gets the bell icon.
    /// </summary>
    private static IconKind DrumIcon(Core.Model.DrumKind kind) => kind switch
    {
        Core.Model.DrumKind.Kick => IconKind.DrumKick,
        Core.Model.DrumKind.Snare => IconKind.DrumSnare,
        Core.Model.DrumKind.Rim => IconKind.DrumRim,
        Core.Model.DrumKind.Hat => IconKind.DrumHat,
        Core.Model.DrumKind.Clap => IconKind.DrumClap,
        Core.Model.DrumKind.Tom => IconKind.DrumTom,
        Core.Model.DrumKind.Perc => IconKind.DrumPerc,
        Core.Model.DrumKind.Cymbal => IconKind.DrumCymbal,
        _ => IconKind.DrumBell,
    };

    /// <summary>A fixed-size button carrying one drum's icon, lit when it stands for the current type.</summary>
    private static Button DrumKindButton(Core.Model.DrumKind kind, bool on, Action choose,
        double width = 28, double height = 20)
    {
        var button = new Button
        {
            Width = width, Height = height, Padding = new Thickness(0),
            Classes = { "liveTab" }, Name = $"DrumKind{kind}",
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = Icons.Make(DrumIcon(kind), 14),
        };
        // Adds the "on" class when the kind is current and removes it otherwise, which is what
        // lights the chip.
        button.Classes.Set("on", on);
        ToolTip.SetTip(button, Core.Model.DrumSynthLayout.KindName(kind));
        Hint.SetText(button, Core.Model.DrumSynthLayout.KindName(kind) + ": choose this type of drum.");
        button.Click += (_, _) => choose();
        return button;
    }

    /// <summary>One drum voice's controls: the kind chips, the wave display and the synthesis model with its one
    /// control, then the voice knobs and the velocity modulation. The models offered follow the kind.</summary>
    private static Control[] DrumSynthControls(PanelBuilder b, DeviceBoxViewModel box, string prefix, int offset, int? pad)
    {
        // The stored parameter is rounded to an integer and shifted by the offset to give the
        // layout's model index; for example, a stored value of 7.4 with an offset of 2 gives model
        // 5. The standalone device uses an offset of 0.
        var model = Core.Model.DrumSynthLayout.Model((int)System.Math.Round(b.Value(prefix + "model")) - offset);

        // One chip per type; the combo after them picks the model, which follows the type.
        var kinds = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        foreach (var kind in Core.Model.DrumSynthLayout.Kinds)
        {
            // The chip for the current model's kind is lit. Clicking an unlit chip switches to the
            // first model of that kind, and clicking the lit one does nothing.
            kinds.Children.Add(DrumKindButton(kind, kind == model.Kind, () =>
            {
                if (model.Kind != kind)
                {
                    box.SetDrumModel(Core.Model.DrumSynthLayout.First(kind).Name, pad);
                }
            }));
        }
        // The list fixes the order used for the combo's items, its selected index and the index
        // lookup in the handler, so all three line up.
        var models = Core.Model.DrumSynthLayout.Of(model.Kind).ToList();
        var combo = new ComboBox
        {
            ItemsSource = models.Select(m => m.Name).ToList(), SelectedIndex = models.IndexOf(model),
            Name = "DrumSynthModel", Width = 128, Height = 20, MinHeight = 20, Padding = new Thickness(5, 0),
            FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
        };
        Hint.SetText(combo, "Drum model: a different way of making this type of drum. Its own control and Color start from the model's values.");
        // The handler is attached after SelectedIndex is set in the initializer, and it ignores
        // both no selection (-1) and the model already in use. As a result, only a real user
        // choice calls SetDrumModel.
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedIndex >= 0 && combo.SelectedIndex != models.IndexOf(model))
            {
                box.SetDrumModel(models[combo.SelectedIndex].Name, pad);
            }
        };

        // The box is bound to the prefixed amount parameter and labelled with the name of the
        // current model's own control, so the label changes with the model.
        var amount = b.Box(prefix + "amount", model.Control, 62);
        var sound = b.Section(null, PanelBuilder.V(3,
            kinds,
            b.Display(new DrumSynthDisplay(box, prefix, offset) { Name = "DrumSynthWave" }, 276, 58),
            PanelBuilder.H(6, new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { combo } }, amount)), bare: true);

        var modulation = PanelBuilder.V(2,
            new TextBlock { Text = "Modulation", Classes = { "sectionTitle" } },
            PanelBuilder.H(3, b.Toggle(prefix + "velvol_on", "Vel", 30),
                new TextBlock { Text = "> Volume", FontSize = 10, Width = 54, VerticalAlignment = VerticalAlignment.Center }, b.Box(prefix + "velvol", "", 50)),
            PanelBuilder.H(3, b.Toggle(prefix + "veltim_on", "Vel", 30),
                new TextBlock { Text = "> Timbre", FontSize = 10, Width = 54, VerticalAlignment = VerticalAlignment.Center }, b.Box(prefix + "veltim", "", 50)));
        // Returns two controls, the sound section and the knob-and-modulation section, for the
        // caller to lay out side by side. Every parameter name carries the prefix, so a pad's
        // voice reads and writes that pad's parameters.
        return [sound, b.Section(null, PanelBuilder.V(4,
            PanelBuilder.H(2, b.Knob(prefix + "transpose", "Transpose", 52), b.Knob(prefix + "decay", "Decay", 44), b.Knob(prefix + "color", "Color", 44), b.Knob(prefix + "volume", "Volume", 44)),
            modulation))];
    }

    /// <summary>A drum synthesizer as its own device — an instrument box, so its own panel. Rebuilt in place when
    /// the model changes.</summary>
    private static Control DrumSynthDevice(PanelBuilder b, DeviceBoxViewModel box)
    {
        var content = new ContentControl();
        // -1 matches no clamped index, so the first Build always creates the controls.
        var shown = -1;
        void Build()
        {
            // Rounding followed by clamping keeps the index inside the model list, so an
            // out-of-range value shows the first or last model. For example, 2.5 rounds to 2 under
            // .NET's default to-even rounding.
            var index = (int)System.Math.Clamp(System.Math.Round(b.Value("model")), 0, Core.Model.DrumSynthLayout.Models.Count - 1);
            // The content is rebuilt only when the rounded index changes, so a model value that
            // moves without changing the index leaves the existing controls in place.
            if (index != shown)
            {
                shown = index;
                // The closures inside DrumSynthControls capture the model current at build time,
                // which is why a model change must rebuild the whole content rather than update
                // it.
                content.Content = PanelBuilder.H(4, [.. DrumSynthControls(b, box, "", 0, null)]);
            }
        }
        Build();
        b.OnParam("model", Build);
        return content;
    }

    /// <summary>The drum rack's editor: the selected pad's drum voice, rebuilt when the pad or its model changes.</summary>
    private static Control DrumRack(PanelBuilder b, DeviceBoxViewModel box)
    {
        var content = new ContentControl();
        // The (-1, -1) sentinel matches no real pad and model pair, so the first Build always
        // populates the content.
        var shown = (pad: -1, model: -1);
        void Build()
        {
            // The selected pad is clamped to the 16 pads (0–15) before its model parameter name is
            // formed.
            var pad = (int)System.Math.Clamp(System.Math.Round(b.Value("SelectedPad")), 0, 15);
            var model = (int)System.Math.Round(b.Value(Core.Model.DrumSynthLayout.PadModelParam(pad)));
            // Rebuilds when either the selected pad or that pad's model changes; a change on any
            // other pad leaves the pair unchanged and skips the rebuild.
            if ((pad, model) != shown)
            {
                shown = (pad, model);
                content.Content = PanelBuilder.H(4, DrumSynthControls(b, box, Core.Model.DrumSynthLayout.PadPrefix(pad), Core.Model.DrumSynthLayout.PadModelOffset, pad));
            }
        }
        Build();
        b.OnBox("SelectedPad", Build);
        // One subscription per pad, because Build must react whenever the selected pad's model
        // changes and any pad may be the selected one; changes on other pads are filtered out by
        // the pair comparison.
        for (var pad = 0; pad < 16; pad++)
        {
            b.OnParam(Core.Model.DrumSynthLayout.PadModelParam(pad), () => Build());
        }
        return content;
    }

    /// <summary>A small blue tab-styled button carrying a hint.</summary>
    internal static Button ActionButton(string text, string name, string hint, double width = 62)
    {
        var button = new Button
        {
            Content = text, Width = width, Height = 16, FontSize = 10,
            Padding = new Thickness(0), Classes = { "liveTab", "blue" }, Name = name,
        };
        Hint.SetText(button, hint);
        return button;
    }

    /// <summary>Marks the tab at <paramref name="index"/> in a row of tab buttons as on, the others as off.</summary>
    internal static void SelectTab(Control tabs, int index)
    {
        // Anything other than a StackPanel is left untouched. An index outside the row, such as
        // -1, turns every tab off.
        if (tabs is StackPanel row)
        {
            for (var i = 0; i < row.Children.Count; i++)
            {
                row.Children[i].Classes.Set("on", i == index);
            }
        }
    }
}
