/*
 * Builds the card panel shown for a device in the rack by dispatching on the device's type string
 * to a per-type layout method. Each layout composes captioned sections, knobs, boxes, toggles,
 * segment selectors and live displays through a single PanelBuilder created for that call, and the
 * builder records which parameter names end up on the panel. Unsupported types and missing devices
 * yield no panel and no builder. After the type's own layout is built, a sidechain section is
 * appended when the device accepts one (psybass excepted), and the builder's Root wraps the
 * combined result last. Some layouts keep local UI state in closures, such as the CV sequencer's
 * selected lane.
 */
namespace AlsaFen.App.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

/// <summary>
/// The card panel for each instrument and effect: how a device is laid out when
/// it sits in the rack. Built around the workspace language: named panel
/// sections, cells under clear captions, knobs, recessed readouts, and
/// selectors as segmented controls.
/// </summary>
public static partial class DevicePanels
{
    /// Whether a device type has a panel this class can build.
    public static bool Supports(string type) => Supported.Contains(type);

    /// The panel for any device in the rack, or null when it has none (FX without their own
    /// panel, and missing slots).
    public static Control? Build(DeviceBoxViewModel box) => Build(box, out PanelBuilder? _);

    /// The panel, plus the names of the device's parameters it shows.
    public static Control? Build(DeviceBoxViewModel box, out IReadOnlySet<string> shown)
    {
        // Delegates to the builder-returning overload and keeps the builder only long enough to
        // read its recorded Shown set.
        var body = Build(box, out PanelBuilder? builder);
        // A null builder means no panel was built, so an empty set is returned instead of null and
        // callers can query it without a null check.
        shown = builder?.Shown ?? new HashSet<string>();
        return body;
    }

#pragma warning disable CA1502 // a per-device-type dispatch table; splitting it helps nothing
    /// <summary>
    /// The core entry point: it gates on support and missing state, creates one builder, picks the
    /// layout by exact type string, appends the sidechain section, and wraps everything with Root.
    /// The builder is handed back so callers can read what it recorded.
    /// </summary>
    public static Control? Build(DeviceBoxViewModel box, out PanelBuilder? builder)
    {
        // The out parameter must be assigned on every path, and null here is what the other
        // overloads treat as no panel.
        builder = null;
        // Both checks run before any builder exists, so a rejected device never yields a partial
        // panel. Supports reads the Supported set, so a type with an arm in the switch below still
        // returns null if that set lacks it.
        if (!Supports(box.Type) || box.IsMissing) return null;
        // Every layout method, and the sidechain section, receives this same builder, so all the
        // parameters they place are gathered into one Shown set.
        var b = new PanelBuilder(box);
        builder = b;
        // String matching here is exact and case-sensitive. Some types share one layout: chorus
        // and flanger both use Chorus, and modular and modularfx both use Modular. A supported
        // type with no arm falls through to an empty Panel, which still gets the sidechain and
        // Root steps.
        Control body = box.Type switch
        {
            "synth" => Synth(b),
            "drumrack" => DrumRack(b, box),
            "cvnote" => CvNote(b),
            "cv_instrument" => CvInstrument(b, box),
            "cvseq" => CvSequencer(b, box),
            "cvpoly" => CvPoly(b, box),
            "chord" => Chord(b, box),
            "scale" => Scale(b, box),
            "notelength" => NoteLength(b),
            "velocity" => Velocity(b, box),
            "random" => Random(b),
            "utility" => Utility(b),
            "delay" => Delay(b, box),
            "reverb" => Reverb(b, box),
            "chorus" or "flanger" => Chorus(b, box),
            "filter" => Filter(b, box),
            "saturation" => Saturation(b, box),
            "bionicfilter" => Bionic(b, box),
            "multifuzz" => Multifuzz(b, box),
            "cvout" => CvOut(b),
            "cvclock" => CvClock(b),
            "cvin" => CvIn(b),
            "cvclockin" => CvClockIn(b, box),
            "cvtriggers" => CvTriggers(b, box),
            "cvcalibrator" => CvCalibrator(b, box),
            "cvquantizer" => CvQuantizer(b, box),
            "cvtomidi" => CvToMidi(b, box),
            "macros" => Macros(b),
            "lfo" => Lfo(b),
            "envfollow" => EnvelopeFollower(b),
            "compressor" => Compressor(b, box),
            "gate" => Gate(b, box),
            "limiter" => Limiter(b, box),
            "eq8" => Equalizer(b, box),
            "dynamiceq" => DynamicEq(b, box),
            "masteringeq" => MasteringEq(b, box),
            "matcheq" => MatchEq(b, box),
            "autofilter" => AutoFilter(b, box),
            "phaser" => Phaser(b, box),
            "autopan" => AutoPan(b, box),
            "bitcrusher" => Bitcrusher(b, box),
            "echo" => Echo(b, box),
            "bufferstutter" => BufferStutter(b, box),
            "envelope" => EnvelopeModulator(b, box),
            "shaper" => Shaper(b, box),
            "randomsh" => RandomModulator(b),
            "expression" => Expression(b, box),
            "stepseq" => StepSequencer(b, box),
            "euclid" => Euclid(b, box),
            "noteecho" => NoteEcho(b, box),
            "turing" => Turing(b, box),
            "polyarp" => PolyArp(b, box),
            "glue" => Glue(b, box),
            "multiband" => Multiband(b, box),
            "transient" => TransientShaper(b, box),
            "stereoimager" => StereoImager(b, box),
            "clipper" => Clipper(b, box),
            "maximizer" => Maximizer(b, box),
            "linmultiband" => LinearMultiband(b, box),
            "spacer" => Spacer(b, box),
            "doubler" => Doubler(b, box),
            "multitap" => MultiTap(b, box),
            "kick" => Kick(b, box),
            "drumsynth" => DrumSynthDevice(b, box),
            "psybass" => PsyBass(b, box),
            "acidline" => AcidLine(b, box),
            "kbcheck" => KickBassCheck(b, box),
            "looper" => Looper(b, box),
            "furnace" => Furnace(b, box),
            "loudnessmeter" => LoudnessMeter(b, box),
            "ott" => Ott(b, box),
            "volumeshaper" => VolumeShaper(b, box),
            "envfilter" => EnvelopeFilter(b, box),
            "drumbuss" => DrumBuss(b, box),
            "amp" => Amp(b, box),
            "graindelay" => GrainDelay(b, box),
            "beatrepeat" => BeatRepeat(b, box),
            "freqshift" => FrequencyShifter(b, box),
            "resonators" => Resonators(b, box),
            "vocoder" => Vocoder(b, box),
            "spectrum" => Spectrum(b, box),
            "tuner" => Tuner(b, box),
            "fmsynth" => FmSynth(b, box),
            "wavetable" => Wavetable(b, box),
            "strata" => Strata(b, box),
            "blackhole" => Blackhole(b, box),
            "inflator" => Inflator(b, box),
            "micropitch" => MicroPitch(b, box),
            "shimmer" => Shimmer(b, box),
            "pitchshifter" => PitchShifter(b, box),
            "granular" => Granular(b, box),
            "transposestretch" => TransposeStretch(b, box),
            "harmonizer" => Harmonizer(b, box),
            "convolution" => Convolution(b, box),
            "hybridreverb" => HybridReverb(b, box),
            "spectraltime" => SpectralTime(b, box),
            "spectralres" => SpectralResonator(b, box),
            "physres" => PhysicalResonator(b, box),
            "external_instrument" => ExternalInstrument(b, box),
            "modular" or "modularfx" => Modular(b, box),
            "external_fx" => ExternalFx(b, box),
            "roomcorrection" => RoomCorrection(b, box),
            "tape" => Tape(b, box),
            "bassharmonics" => BassHarmonics(b, box),
            "exciter" => Exciter(b, box),
            "riser" => Riser(b, box),
            "vintagecomp" => VintageCompressor(b, box),
            "tubeeq" => TubeEq(b, box),
            "aireq" => AirEq(b, box),
            "pitchcorrect" => PitchCorrection(b, box),
            "phasealign" => PhaseAlign(b, box),
            "mixspace" => MixSpace(b),
            "spaceroom" => MixSpaceRoom(b),
            _ => new Panel(),
        };
        // psybass is left out even when it accepts a sidechain. For every other sidechain-capable
        // device, the sidechain section comes from the same builder, so its parameters also land
        // in Shown.
        if (box.AcceptsSidechain && box.Type != "psybass")
            body = PanelBuilder.H(3, body, Sidechain(b, box));
        // Root is applied last, to the whole body including any sidechain section, never to the
        // type layout alone.
        return b.Root(body);
    }
#pragma warning restore CA1502

    /// <summary>
    /// Four sections in a fixed left-to-right order: oscillators, filter, envelopes, global. Only
    /// the oscillators section passes true as its last flag; the others pass false.
    /// </summary>
    static Control Synth(PanelBuilder b)
    {
        // Each oscillator row puts the waveform selector under its caption and follows it with
        // three small knobs. Pulse width and noise sit on row 1, and the semitone and detune
        // controls sit on row 2.
        var oscillators = b.Section("Oscillators", PanelBuilder.V(4,
            PanelBuilder.H(3,
                PanelBuilder.V(2, b.Caption("Osc 1", double.NaN), WaveSelector(b, "osc1_wave")),
                b.Small("osc1_level", "Level", 40), b.Small("pulse_width", "PW", 40), b.Small("noise_level", "Noise", 40)),
            PanelBuilder.H(3,
                PanelBuilder.V(2, b.Caption("Osc 2", double.NaN), WaveSelector(b, "osc2_wave")),
                b.Small("osc2_level", "Level", 40), b.Small("osc2_semi", "Semi", 40), b.Small("osc2_detune", "Detune", 40))),
            true);
        // Both lambdas read device values when they are evaluated, not at build time, so the curve
        // follows later edits. The second evaluates the synth's response at the current cutoff,
        // with 2400 passed as the fallback value.
        var response = b.Display(new FilterResponseDisplay(b.Device, "cutoff", "resonance",
            hz => LiveResponse.Synth(b.Device, hz), () => LiveResponse.Synth(b.Device, b.Value("cutoff", 2400)),
            new[] { "filter_type" }, null, 24, -36), 120, 52);
        // The response display, the LP/HP/BP selector and the modulation-amount knobs share one
        // column. Cutoff and resonance sit in a second column beside it.
        var filter = b.Section("Filter", PanelBuilder.H(6,
            PanelBuilder.V(3,
                response,
                b.Segments("filter_type", 3, 39, new[] { "LP", "HP", "BP" }, null, 16),
                PanelBuilder.H(2, b.Small("filter_env", "Env", 44), b.Small("key_track", "Key", 44), b.Small("vel_filter", "Vel", 44))),
            PanelBuilder.V(4, b.Large("cutoff", "Freq", 52), b.Knob("resonance", "Res", 52))),
            false);
        // The two name arrays follow the same attack, decay, sustain, release order as the knob
        // rows below. The first array is the amp envelope and the second is the filter envelope.
        var envelope = b.Display(new EnvelopeDisplay(b.Device,
            new[] { "amp_attack", "amp_decay", "amp_sustain", "amp_release" },
            new[] { "filter_attack", "filter_decay", "filter_sustain", "filter_release" }, 10), 96, 96);
        // Row "1" holds the amp envelope knobs and row "2" the filter envelope knobs, matching the
        // order the envelope display was given.
        var envelopes = b.Section("Envelopes", PanelBuilder.H(6,
            envelope,
            PanelBuilder.V(2,
                PanelBuilder.H(1, b.Caption("1", 9),
                    b.Small("amp_attack", "Attack", 41), b.Small("amp_decay", "Decay", 41),
                    b.Small("amp_sustain", "Sustain", 41), b.Small("amp_release", "Release", 41)),
                PanelBuilder.H(1, b.Caption("2", 9),
                    b.Small("filter_attack", "Attack", 41), b.Small("filter_decay", "Decay", 41),
                    b.Small("filter_sustain", "Sustain", 41), b.Small("filter_release", "Release", 41)))),
            false);
        // Level and velocity sensitivity are knobs, while voices, glide and bend range are boxes.
        var global = b.Section("Global", PanelBuilder.H(4,
            PanelBuilder.V(3, b.Knob("volume", "Volume", 52), b.Box("voices", "Voices", 52), b.Box("glide", "Glide", 52)),
            PanelBuilder.V(3, b.Knob("vel_sens", "Vel > Vol", 52), b.Box("bend_range", "PB Range", 52))),
            false);
        // The section order here fixes the synth card's left-to-right order.
        return PanelBuilder.H(3, oscillators, filter, envelopes, global);
    }

    /// <summary>
    /// The same three output cells, pitch knobs, retrigger toggle and level knobs reappear word for
    /// word as the first three sections of CvInstrument. A change to one layout has to be copied
    /// into the other by hand.
    /// </summary>
    static Control CvNote(PanelBuilder b) => PanelBuilder.H(3,
        b.Section("Outputs", PanelBuilder.V(3,
            b.Cell("pitch_out", ParamVariant.Auto, "Pitch", 74),
            b.Cell("gate_out", ParamVariant.Auto, "Gate", 74),
            b.Cell("vel_out", ParamVariant.Auto, "Velocity", 74)), false),
        b.Section("Pitch", PanelBuilder.V(4,
            PanelBuilder.H(2, b.Knob("transpose", "Transpose", 54), b.Knob("tune", "Tune", 54), b.Knob("voct", "V/Oct", 54)),
            PanelBuilder.H(2, b.Knob("zero_note", "0 V Note", 54), b.Knob("glide", "Glide", 54),
                PanelBuilder.V(1, b.Spacer(13), b.Toggle("retrigger", "Retrig", 52)))), false),
        b.Section("Levels", PanelBuilder.V(4, b.Knob("gate_volts", "Gate", 54), b.Knob("vel_volts", "Velocity", 54)), false));

    /// <summary>
    /// Starts with the CvNote sections, then adds the audio input choice and gain, a round-trip
    /// latency box with a Ping control, and the auto-sampler button.
    /// </summary>
    static Control CvInstrument(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section("CV Out", PanelBuilder.V(3,
            b.Cell("pitch_out", ParamVariant.Auto, "Pitch", 74),
            b.Cell("gate_out", ParamVariant.Auto, "Gate", 74),
            b.Cell("vel_out", ParamVariant.Auto, "Velocity", 74)), false),
        b.Section("Pitch", PanelBuilder.V(4,
            PanelBuilder.H(2, b.Knob("transpose", "Transpose", 54), b.Knob("tune", "Tune", 54), b.Knob("voct", "V/Oct", 54)),
            PanelBuilder.H(2, b.Knob("zero_note", "0 V Note", 54), b.Knob("glide", "Glide", 54),
                PanelBuilder.V(1, b.Spacer(13), b.Toggle("retrigger", "Retrig", 52)))), false),
        b.Section("Levels", PanelBuilder.V(4, b.Knob("gate_volts", "Gate", 54), b.Knob("vel_volts", "Velocity", 54)), false),
        b.Section("Audio From", PanelBuilder.V(3, b.Choose("audio_from", "Input", 96), b.Knob("gain", "Gain", 54)), false),
        b.Section("Round Trip", PanelBuilder.V(3, b.Box("latency", "Latency", 72), Ping(box)), false),
        b.Section("Sampler", AutoSample(box), false));

    /// <summary>
    /// The button is bound to no parameter, so it adds nothing to the builder's Shown set.
    /// </summary>
    static Control AutoSample(DeviceBoxViewModel box)
    {
        var button = new Button
        {
            Content = "Sample…",
            Width = 64,
            Height = 16,
            FontSize = 10,
            Padding = new Thickness(0),
        };
        // The liveTab class lets the button share the styling of other tab-style buttons.
        button.Classes.Add("liveTab");
        button.Name = "AutoSampleOpen";
        // The hint text is attached to the button itself, so it belongs to the sampler button and
        // not to the enclosing section.
        Hint.SetText(button, "Auto Sampler: play a range of notes on the modular, record what comes back and build an Instrument Rack of Samplers on a new track.");
        button.Click += (_, _) =>
        {
            // The window is looked up at click time because the button only gets a top level once
            // it is attached. If it is not hosted in a Window, the click does nothing.
            if (TopLevel.GetTopLevel(button) is Window window)
                AutoSamplerWindow.ShowFor(window, box.Owner, box.TrackId, box.DeviceId);
        };
        return button;
    }

    /// <summary>
    /// Builds a lane editor whose content swaps with the selected tab, next to step, timing, pitch
    /// and CV-output settings.
    /// </summary>
    static Control CvSequencer(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Index of the visible lane. Both closures below capture this local, so the tab getter and
        // the setter always agree, and it starts on the first lane.
        var lane = 0;
        // names and ids must stay parallel and equal in length: tab i shows lane ids[i], so for
        // example tab 3, "Ratchet", edits "ratchet".
        string[] names = { "Pitch", "Pulses", "Gate", "Ratchet", "Slide", "Prob", "Mod" };
        string[] ids = { "pitch", "pulses", "gate", "ratchet", "slide", "prob", "mod" };
        var row = new ContentControl();
        // Fills the row once before the tabs exist, so the first view is not empty.
        ShowSequencerLane(b, row, ids, lane);
        // The setter stores the new index before rebuilding the row, so the getter reports the new
        // lane from then on.
        var tabs = b.Tabs(names, () => lane, i =>
        {
            lane = i;
            ShowSequencerLane(b, row, ids, lane);
        }, 46);
        // Only the first section, the display plus tabs and lane row, passes true as its last
        // flag.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, b.Display(new CvSequencerDisplay(box), 300, 58), tabs, row), true),
            b.Section(null, PanelBuilder.H(3,
                PanelBuilder.V(3, b.Box("steps", "Steps", 60), b.Choose("division", "Pulse", 60), b.Choose("direction", "Direction", 60)),
                PanelBuilder.V(3, b.Small("gate_length", "Gate", 44), b.Small("swing", "Swing", 44), b.Small("slide_time", "Slide", 44)),
                PanelBuilder.V(3, b.Box("root", "Root", 50), b.Box("octave", "Octave", 50), b.Toggle("quantize", "Scale", 50))), false),
            b.Section("CV Out", PanelBuilder.V(3,
                PanelBuilder.H(2,
                    b.Cell("pitch_out", ParamVariant.Auto, "Pitch", 54),
                    b.Cell("gate_out", ParamVariant.Auto, "Gate", 54),
                    b.Cell("mod_out", ParamVariant.Auto, "Mod", 54)),
                PanelBuilder.H(2, b.Small("zero_note", "0 V", 54), b.Small("gate_volts", "Gate V", 54), b.Small("mod_range", "Mod V", 54))), false));
    }

    static Control CvPoly(PanelBuilder b, DeviceBoxViewModel box)
    {
        // Makes eight voice columns with k from 1 to 8, giving parameter names v1_pitch through
        // v8_vel, 24 cells in all.
        Control[] voices = Enumerable.Range(1, 8).Select(k => PanelBuilder.V(2,
            b.Cell($"v{k}_pitch", ParamVariant.Auto, "Pitch", 50),
            b.Cell($"v{k}_gate", ParamVariant.Auto, "Gate", 50),
            b.Cell($"v{k}_vel", ParamVariant.Auto, "Vel", 50))).ToArray();
        // The lanes display gets the pattern v{0}_gate, which matches the gate cell names made
        // above for each voice.
        return PanelBuilder.H(3,
            b.Section(null, PanelBuilder.V(3, b.Display(new CvLanesDisplay(box, 52, "v{0}_gate"), 416, 22), PanelBuilder.H(2, voices)), false),
            b.Section("Voicing", PanelBuilder.V(4,
                PanelBuilder.H(2, b.Box("voices", "Voices", 50), b.Choose("allocation", "Allocation", 90)),
                PanelBuilder.H(2, b.Knob("detune", "Detune", 46), b.Knob("glide", "Glide", 46),
                    PanelBuilder.V(1, b.Spacer(13), b.Toggle("retrigger", "Retrig", 46)))), false),
            b.Section("Pitch", PanelBuilder.V(4,
                PanelBuilder.H(2, b.Knob("transpose", "Transp", 46), b.Knob("tune", "Tune", 46), b.Knob("voct", "V/Oct", 46)),
                PanelBuilder.H(2, b.Knob("zero_note", "0 V Note", 46), b.Knob("bend_range", "PB Range", 46))), false),
            b.Section("Controllers", PanelBuilder.V(3,
                b.Cell("at_out", ParamVariant.Auto, "Aftertouch", 74),
                b.Cell("mod_out", ParamVariant.Auto, "Mod Wheel", 74),
                b.Cell("bend_out", ParamVariant.Auto, "Pitch Bend", 74)), false),
            b.Section("Levels", PanelBuilder.V(4,
                PanelBuilder.H(2, b.Knob("gate_volts", "Gate", 46), b.Knob("vel_volts", "Velocity", 46)),
                PanelBuilder.H(2, b.Knob("mod_volts", "Mod", 46), b.Knob("bend_volts", "Bend", 46))), false));
    }

    /// <summary>
    /// Six shift knobs named shift1 to shift6, captioned Shift 1 to Shift 6, sit under the chord
    /// display, with the original-note toggle below them.
    /// </summary>
    static Control Chord(PanelBuilder b, DeviceBoxViewModel box) => b.Section(null, PanelBuilder.V(4,
        b.Display(new ChordDisplay(box), 260, 34),
        PanelBuilder.H(2, Enumerable.Range(1, 6).Select(i => b.Small($"shift{i}", $"Shift {i}", 41)).ToArray()),
        b.Toggle("original", "Original", 72)), false);

    /// <summary>
    /// The scale display fills one section. Base, scale, mode and transpose are stacked at the same
    /// width of 96 in the other.
    /// </summary>
    static Control Scale(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, b.Display(new ScaleDisplay(box), 132, 118), true),
        b.Section(null, PanelBuilder.V(3,
            b.Choose("root", "Base", 96), b.Choose("scale", "Scale", 96),
            b.Choose("mode", "Mode", 96), b.Knob("transpose", "Transpose", 96)), false));

    /// <summary>
    /// The Fixed/Max/Min selector sits above the sync and division column, the large length knob
    /// and the gate knob.
    /// </summary>
    static Control NoteLength(PanelBuilder b) => b.Section(null, PanelBuilder.V(4,
        b.Segments("mode", 3, 44, new[] { "Fixed", "Max", "Min" }, null, 16),
        PanelBuilder.H(4,
            PanelBuilder.V(4, b.Toggle("sync", "Sync", 54), b.Choose("division", "Division", 66)),
            b.Large("length", "Length", 66),
            b.Knob("gate", "Gate", 52))), false);

    /// <summary>
    /// The three-way mode selector sits above the drive, curve and offset knobs, with the output
    /// range, random and seed boxes on the bottom row.
    /// </summary>
    static Control Velocity(PanelBuilder b, DeviceBoxViewModel box) => PanelBuilder.H(3,
        b.Section(null, b.Display(new VelocityDisplay(box), 118, 118), true),
        b.Section(null, PanelBuilder.V(4,
            b.Segments("mode", 3, 46, new[] { "Clamp", "Scale", "Fixed" }, null, 16),
            PanelBuilder.H(2, b.Small("drive", "Drive", 46), b.Small("curve", "Curve", 46), b.Small("offset", "Offset", 46)),
            PanelBuilder.H(3, b.Box("low", "Out Lo", 44), b.Box("high", "Out Hi", 44), b.Box("random", "Random", 44), b.Box("seed", "Seed", 44))), false));

    /// <summary>
    /// The chance and range knobs sit above the Bi/Add/Sub sign selector, with the seed box last.
    /// </summary>
    static Control Random(PanelBuilder b) => b.Section(null, PanelBuilder.V(4,
        PanelBuilder.H(4, b.Large("chance", "Chance", 60), b.Knob("range", "Range", 54)),
        b.Segments("sign", 3, 38, new[] { "Bi", "Add", "Sub" }, null, 16),
        b.Box("seed", "Seed", 118)), false);

    /// <summary>
    /// Phase flip per channel, mono and mute share the first section. Width and balance share the
    /// second, and gain stands alone in the third.
    /// </summary>
    static Control Utility(PanelBuilder b) => PanelBuilder.H(3,
        b.Section(null, PanelBuilder.V(4,
            b.Caption("Phase", double.NaN),
            PanelBuilder.H(3, b.Toggle("phase_left", "Ø L", 34), b.Toggle("phase_right", "Ø R", 34)),
            b.Toggle("mono", "Mono", 71),
            b.Toggle("mute", "Mute", 71)), false),
        b.Section(null, PanelBuilder.V(4, b.Knob("width", "Width", 56), b.Knob("pan", "Balance", 56)), false),
        b.Section(null, PanelBuilder.V(4, b.Large("gain", "Gain", 62)), false));

    /// <summary>
    /// Three sections: timing (sync, division, time, feedback), a cut-band display with its two
    /// boxes, and output (ping-pong and dry/wet).
    /// </summary>
    static Control Delay(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The division selector lists 11 labels. The Sync toggle above it sits next to the free
        // time knob.
        var time = b.Section(null, PanelBuilder.V(4,
            b.Toggle("sync", "Sync", 96),
            b.Segments("division", 3, 31, new[] { "1/16", "8T", "1/8", "8D", "4T", "1/4", "4D", "1/2", "2D", "1", "2" }, null, 15),
            b.Large("time", "Time", 96),
            b.Knob("feedback", "Feedback", 96)), false);
        // The empty array passes the band display no names beyond low_cut and high_cut.
        var band = b.Section(null, PanelBuilder.V(3,
            b.Display(new CutBandDisplay(box, "low_cut", "high_cut", Array.Empty<string>()), 196, 92),
            PanelBuilder.H(4, b.Box("low_cut", "Low Cut", 96), b.Box("high_cut", "High Cut", 96))), true);
        // The fixed-height spacers place the ping-pong toggle and the dry/wet knob inside the
        // section.
        var output = b.Section(null, PanelBuilder.V(8,
            b.Spacer(4),
            b.Toggle("ping_pong", "Ping Pong", 66),
            b.Spacer(10),
            b.Knob("mix", "Dry/Wet", 66)), false);
        return PanelBuilder.H(3, time, band, output);
    }

    /// <summary>
    /// Two filter-response displays, for input low cut and diffusion damping, then a space section
    /// and a separate dry/wet section.
    /// </summary>
    static Control Reverb(PanelBuilder b, DeviceBoxViewModel box)
    {
        // The curve is a two-pole high-pass at the current low_cut with Q 0.7071, converted to dB,
        // with 80 as the fallback. That Q puts the response 3 dB down at the cutoff, which matches
        // the constant -3 the second lambda returns.
        var input = b.Section("Input Filter", PanelBuilder.V(3,
            b.Display(new FilterResponseDisplay(box, "low_cut", null,
                hz => LiveResponse.Db(LiveResponse.Two(LiveDisplay.Response.HighPass, hz, b.Value("low_cut", 80), 0.7071)),
                () => -3, Array.Empty<string>(), null, 24, -36), 104, 50),
            b.Box("low_cut", "Lo Cut", 104)), true);
        // Damping is drawn as a one-pole low-pass corner at the damping value, with 6000 as the
        // fallback. A one-pole is also 3 dB down at its corner, hence the same constant -3.
        var diffusion = b.Section("Diffusion Network", PanelBuilder.V(3,
            b.Display(new FilterResponseDisplay(box, "damping", null,
                hz => LiveResponse.OnePole(hz, b.Value("damping", 6000)),
                () => -3, Array.Empty<string>(), null, 24, -36), 120, 50),
            b.Box("damping", "Damping", 120)), true);
        // Predelay and size sit on the top row, and the large decay knob and stereo width on the
        // second.
        var space = b.Section(null, PanelBuilder.V(4,
            PanelBuilder.H(2, b.Knob("pre_delay", "Predelay", 56), b.Knob("size", "Size", 56)),
            PanelBuilder.H(2, b.Large("decay", "Decay", 56), b.Knob("width", "Stereo", 56))), false);
        // The dry/wet knob gets its own section, with a spacer above it.
        return PanelBuilder.H(3, input, diffusion, space,
            b.Section(null, PanelBuilder.V(4, b.Spacer(24), b.Knob("mix", "Dry/Wet", 58)), false));
    }
}
