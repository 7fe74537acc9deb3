/*
 * Converts device and instrument nodes of an imported set into our DeviceModel and InstrumentModel
 * values. Each parameter's Manual value is read, passed through a per-parameter conversion, and
 * stored under our own key. Map handles audio effects and, when midi is set, first tries the MIDI
 * effects in MapMidiEffect; MapInstrument handles four synth kinds. Both create one Params per
 * node, which collects the values. When a Targets dictionary is passed, Params also records, for
 * each mapped parameter's automation target Id, our key and the conversion, so automation curves
 * can later be converted the same way. Where the source has features we lack, the nearest setting
 * is chosen and a line naming the track is appended to warnings, and unknown node names return
 * null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Interchange;

/// <summary>
/// Maps Ableton Live's stock devices onto ours: the value axes convert, and where a
/// device genuinely differs (Echo, Reverb, Saturator, ...) the nearest of ours is chosen and a warning
/// says what is missing.
/// </summary>
public static class LiveDevices
{
    /// <summary>Decibels as Live stores gain, as ours.</summary>
    private static double Db(double gain) => gain <= 0.000001 ? -120 : 20 * Math.Log10(gain);

    /// <summary>
    /// Clamps into 0..1; it is passed to Params.Map for mix and amount knobs and is then also
    /// stored in Targets as the automation curve.
    /// </summary>
    private static double Unit(double v) => Math.Clamp(v, 0, 1);
    /// <summary>
    /// Thresholds at 0.5, so 0.49 gives 0 and 0.5 gives 1; a missing value read as 0 becomes off.
    /// </summary>
    private static double Bool01(double v) => v >= 0.5 ? 1 : 0;

    /// <summary>
    /// The automation bridge: a Live automation target (by its Id) → the device and
    /// parameter it moves in OUR document, with the value curve of the automation (percent / 100, dB as
    /// Live stores it, semitones — whatever the mapping owns).
    /// </summary>
    public sealed class Targets : Dictionary<string, (string Device, Func<double, double> Convert)>
    {
        /// <summary>
        /// Keys are automation target Id strings compared ordinally; when two mapped parameters
        /// share an Id, the later Map call overwrites the earlier entry.
        /// </summary>
        public Targets() : base(StringComparer.Ordinal)
        {
        }
    }

    /// <summary>Maps a Live device node; null when it is not one we know.</summary>
    public static DeviceModel? Map(XElement d, ulong id, List<string> warnings, string trackName, int liveMajor,
        bool midi = false, Targets? targets = null)
    {
        // One Params gathers every value for this node; it keeps the optional targets so each Map
        // call below also registers automation.
        var p = new Params(d, targets);

        // MIDI effects are tried only when the caller flags a MIDI chain; if the name is not a
        // MIDI effect, nothing has been written to p yet and the audio switch below still runs.
        if (midi)
        {
            var m = MapMidiEffect(d, p, warnings, trackName);
            if (m is { } mm)
                return p.Device(id, mm.type, mm.liveName);
        }

        // The element's local name selects the mapping; each case writes its keys into p and
        // returns the finished DeviceModel.
        switch (d.Name.LocalName)
        {
            case "Eq8":
                // Eight bands are read from the Bands.N/ParameterA sub-nodes; a parameter whose
                // node lacks a Manual child leaves its key absent rather than defaulted.
                for (var band = 0; band < 8; band++)
                {
                    var b = $"Bands.{band}/ParameterA/";
                    var n = band + 1; // our bands are 1..8, left to right
                    p.Map(b + "IsOn", $"b{n}_on", Bool01);
                    // Filter mode is rounded to an integer index and kept within 0..7, so a stored
                    // 2.6 becomes 3.
                    p.Map(b + "Mode", $"b{n}_type", v => Math.Clamp(Math.Round(v), 0, 7));
                    p.Map(b + "Freq", $"b{n}_freq", v => Math.Clamp(v, 20, 20_000));
                    p.Map(b + "Gain", $"b{n}_gain", v => Math.Clamp(v, -15, 15));
                    p.Map(b + "Q", $"b{n}_q", v => Math.Clamp(v, 0.1, 18));
                }
                // Global gain and the Adaptive Q scale are only clamped, with no unit conversion.
                p.Map("GlobalGain", "output", v => Math.Clamp(v, -12, 12));
                p.Map("Scale", "scale", v => Math.Clamp(v, 0, 2)); // Adaptive Q
                return p.Device(id, "eq8", "EQ Eight");

            case "Compressor2":
                // Threshold is stored as linear gain and turned into dB: 0.5 gives about -6.02 dB,
                // 1 gives 0, and anything at or below 0.000001 becomes -120 before the clamp lifts
                // it to -60.
                p.Map("Threshold", "threshold", v => Math.Clamp(Db(v), -60, 0));
                p.Map("Ratio", "ratio", v => Math.Clamp(v, 1, 20));
                p.Map("Attack", "attack", v => Math.Clamp(v, 0.05, 100));
                p.Map("Release", "release", v => Math.Clamp(v, 5, 3000));
                p.Map("AutoReleaseControlOnOff", "auto_release", Bool01);
                p.Map("Knee", "knee", v => Math.Clamp(v, 0, 24));
                // The single Gain value is split in two: positive gain goes to makeup and negative
                // gain to output, so 6 gives makeup 6 and output 0, while -3 gives makeup 0 and
                // output -3. A missing Gain reads as 0 and sets both keys to 0.
                var gain = Params.Value(d, "Gain", 0);
                p.Set("makeup", Math.Clamp(gain, 0, 24));
                p.Set("output", Math.Clamp(Math.Min(gain, 0), -24, 24));
                p.Map("GainCompensation", "auto_makeup", Bool01);
                // Any Model of 0.5 or above yields detector 1, so Model values 1 and 2 both land
                // on 1; the value 2 is additionally reported by the warning below.
                p.Map("Model", "detector", v => v >= 0.5 ? 1 : 0); // Peak / RMS; Expand mode → downward
                p.Map("DryWet", "mix", Unit);
                // Params.Value reads without touching p, so this check stores no key and records
                // no automation target.
                if (Params.Value(d, "Model", 0) >= 1.5)
                    warnings.Add(trackName + ": Compressor in Expand mode → Compressor (downward).");
                return p.Device(id, "compressor", "Compressor");

            case "GlueCompressor":
                p.Map("Threshold", "threshold", v => Math.Clamp(v, -40, 0));
                // Ratio, attack and release are discrete steps, carried over as rounded indices
                // rather than as ratio or time values.
                p.Map("Ratio", "ratio", v => Math.Clamp(Math.Round(v), 0, 2)); // 2, 4, 10
                p.Map("Attack", "attack", v => Math.Clamp(Math.Round(v), 0, 6)); // 0.01 … 30 ms
                p.Map("Release", "release", v => Math.Clamp(Math.Round(v), 0, 6)); // 0.1 … 1.2 s
                p.Map("Makeup", "makeup", v => Math.Clamp(v, 0, 20));
                p.Map("Range", "range", v => Math.Clamp(v, 0, 60));
                p.Map("DryWet", "mix", Unit);
                p.Map("PeakClipIn", "soft_clip", Bool01);
                return p.Device(id, "glue", "Glue Compressor");

            case "Limiter":
                // Limiter gain is only clamped; unlike Utility and Drum Buss it does not go
                // through Db.
                p.Map("Gain", "gain", v => Math.Clamp(v, 0, 24));
                p.Map("Ceiling", "ceiling", v => Math.Clamp(v, -24, 0));
                p.Map("Release", "release", v => Math.Clamp(v, 1, 1000));
                p.Map("AutoRelease", "auto_release", Bool01);
                return p.Device(id, "limiter", "Limiter");

            case "StereoGain":
                // For major version 12 and later the stored Gain is linear and goes through Db, so
                // 2.0 becomes about 6.02 dB; older versions are used as dB directly. The same
                // branch is captured in the conversion kept in Targets, so automation follows the
                // same rule.
                p.Map("Gain", "gain", v => Math.Clamp(liveMajor >= 12 ? Db(v) : v, -70, 35));
                p.Map("StereoWidth", "width", v => Math.Clamp(v, 0, 2));
                p.Map("Balance", "pan", v => Math.Clamp(v, -1, 1));
                p.Map("Mono", "mono", Bool01);
                p.Map("PhaseInvertL", "phase_left", Bool01);
                p.Map("PhaseInvertR", "phase_right", Bool01);
                p.Map("Mute", "mute", Bool01);
                // Flag reads a missing node as 0, so Bass Mono is only reported when its value is
                // present and at least 0.5.
                if (Params.Flag(d, "BassMono"))
                    warnings.Add(trackName + ": Utility Bass Mono is not carried over.");
                return p.Device(id, "utility", "Utility");

            case "DrumBuss":
                // Input trim is linear and goes through Db; its range tops out at 0 dB, so it can
                // only lower the level.
                p.Map("InputTrim", "trim", v => Math.Clamp(Db(v), -24, 0));
                p.Map("EnableCompression", "comp", Bool01);
                p.Map("DriveAmount", "drive", Unit);
                // Drive type is rounded to one of three indices, 0..2.
                p.Map("DriveType", "type", v => Math.Clamp(Math.Round(v), 0, 2));
                p.Map("CrunchAmount", "crunch", Unit);
                p.Map("DampingFrequency", "damp", v => Math.Clamp(v, 1_000, 20_000));
                p.Map("TransientShaping", "transients", v => Math.Clamp(v, -1, 1));
                p.Map("BoomAmount", "boom", Unit);
                p.Map("BoomFrequency", "freq", v => Math.Clamp(v, 30, 90));
                p.Map("BoomDecay", "decay", Unit);
                p.Map("DryWet", "mix", Unit);
                p.Map("OutputGain", "output", v => Math.Clamp(Db(v), -24, 12));
                return p.Device(id, "drumbuss", "Drum Buss");

            case "Redux2":
                p.Map("SampleRate", "rate", v => Math.Clamp(v, 100, 48_000));
                // Bit depth is rounded to a whole number of bits within 1..16, while sample rate
                // is only clamped.
                p.Map("BitDepth", "bits", v => Math.Clamp(Math.Round(v), 1, 16));
                p.Map("Jitter", "jitter", Unit);
                p.Map("QuantizerShape", "shape", Unit);
                p.Map("QuantizerDcShift", "dc_shift", Bool01);
                p.Map("EnablePreFilter", "pre_filter", Bool01);
                p.Map("EnablePostFilter", "post_filter", Bool01);
                p.Map("DryWet", "mix", Unit);
                return p.Device(id, "bitcrusher", "Redux");

            case "Reverb":
                p.Map("PreDelay", "pre_delay", v => Math.Clamp(v, 0, 200));
                // Decay is divided by 1000 and clamped to 0.1..20, so 2500 becomes 2.5 and 50
                // becomes 0.1.
                p.Map("DecayTime", "decay", v => Math.Clamp(v / 1000, 0.1, 20)); // ms → s
                // Room size goes onto a logarithmic 0..1 scale: values at or below 0.22 give 0,
                // the result reaches 1 where v/0.22 equals the constant in the denominator, and
                // larger values are clamped to 1.
                p.Map("RoomSize", "size", v => Math.Clamp(Math.Log(Math.Max(v, 0.22) / 0.22) / Math.Log(2_272.7272727272725), 0, 1));
                // StereoSeparation is divided by 100, so 100 becomes width 1 and 200 the maximum
                // 2.
                p.Map("StereoSeparation", "width", v => Math.Clamp(v / 100, 0, 2));
                // Damping is mapped, and registered for automation, only when the high shelf is
                // on; otherwise the key is left out.
                if (Params.Flag(d, "ShelfHighOn"))
                    p.Map("ShelfHiFreq", "damping", v => Math.Clamp(v, 200, 20_000));
                // A low cut is derived only when both band edges are on: the band centre divided
                // by 2^(width/2). With the defaults 830 and 6, q is 8 and low_cut is 103.75.
                if (Params.Flag(d, "BandLowOn") && Params.Flag(d, "BandHighOn"))
                {
                    var f = Params.Value(d, "BandFreq", 830);
                    var q = Math.Pow(2, Params.Value(d, "BandWidth", 6) / 2);
                    p.Set("low_cut", Math.Clamp(f / q, 20, 1_000));
                }
                p.Map("MixDirect", "mix", Unit);
                // This warning is added for every Reverb, whatever its settings.
                warnings.Add(trackName + ": Reverb → Reverb (decay, size, pre-delay, damping and mix; the algorithm differs).");
                return p.Device(id, "reverb", "Reverb");

            case "Delay":
                // Sync and division are both written from the left line whether or not sync is on,
                // so a free-running delay still carries a division.
                var sync = Params.Flag(d, "DelayLine_SyncL");
                p.Set("sync", sync ? 1 : 0);
                // Left time is multiplied by 1000 before the 1..4000 clamp, so 0.25 becomes 250.
                p.Map("DelayLine_TimeL", "time", v => Math.Clamp(v * 1000, 1, 4_000));
                // The synced length in sixteenths picks the nearest of our divisions; the default
                // of 4 sixteenths is one beat, index 5.
                p.Set("division", Division(Params.Value(d, "DelayLine_SyncedSixteenthL", 4)));
                p.Map("Feedback", "feedback", v => Math.Clamp(v, 0, 0.95));
                p.Map("DelayLine_PingPong", "ping_pong", Bool01);
                // FilterBand turns the filter's centre and width into a low and a high cut, or
                // opens both fully when the filter is off.
                FilterBand(p, d, "Filter_On", "Filter_Frequency", "Filter_Bandwidth", "low_cut", "high_cut", 1_000, 20_000);
                p.Map("DryWet", "mix", Unit);
                // Only the left time is kept; the warning fires when left and right differ by more
                // than 0.0001 and the link flag is off, so linked lines are not reported.
                if (Math.Abs(Params.Value(d, "DelayLine_TimeL") - Params.Value(d, "DelayLine_TimeR")) > 0.0001 && !Params.Flag(d, "DelayLine_Link"))
                    warnings.Add(trackName + ": Delay with different left/right times → one time (left).");
                return p.Device(id, "delay", "Delay");

            case "PingPongDelay":
                // Ping-pong is forced on, and DelayTime is clamped as it stands, without the ×1000
                // applied to the Delay and Echo times.
                p.Set("ping_pong", 1);
                p.Set("sync", Params.Flag(d, "DelaySync") ? 1 : 0);
                p.Map("DelayTime", "time", v => Math.Clamp(v, 1, 4_000));
                p.Map("Feedback", "feedback", v => Math.Clamp(v, 0, 0.95));
                p.Map("DryWet", "mix", Unit);
                warnings.Add(trackName + ": Ping Pong Delay → Delay (ping-pong; filter not carried over).");
                return p.Device(id, "delay", "Ping Pong Delay");

            case "Echo":
                p.Set("sync", Params.Flag(d, "Delay_SyncL") ? 1 : 0);
                p.Map("Delay_TimeL", "time", v => Math.Clamp(v * 1000, 1, 4_000));
                p.Set("division", Division(Params.Value(d, "Delay_SyncedSixteenthL", 4)));
                // Echo's feedback is clamped to 0..1, while Delay and Ping Pong cap it at 0.95.
                p.Map("Feedback", "feedback", Unit);
                p.Map("InputGain", "input", v => Math.Clamp(v, -12, 24));
                // Filter, wobble and noise keys are written only when their switches are on; an
                // off section leaves its keys absent.
                if (Params.Flag(d, "Filter_On"))
                {
                    p.Map("Filter_HighPassFrequency", "low_cut", v => Math.Clamp(v, 20, 2_000));
                    p.Map("Filter_LowPassFrequency", "high_cut", v => Math.Clamp(v, 1_000, 20_000));
                }
                if (Params.Flag(d, "Wobble_On"))
                    p.Map("Wobble_Amount", "wow", Unit);
                if (Params.Flag(d, "Noise_On"))
                    p.Map("Noise_Amount", "noise", Unit);
                // A ChannelMode of 0.5 or more turns ping-pong on; a missing value reads as 0 and
                // leaves it off.
                p.Set("ping_pong", Params.Value(d, "ChannelMode", 0) >= 0.5 ? 1 : 0);
                p.Map("DryWet", "mix", Unit);
                p.Map("OutputGain", "output", v => Math.Clamp(Db(v), -24, 24));
                warnings.Add(trackName + ": Echo → Echo (time, feedback, filter, wobble, noise; reverb and modulation not carried over).");
                return p.Device(id, "echo", "Echo");

            case "Saturator":
                // Drive and output are clamped as dB values, with no conversion.
                p.Map("PreDrive", "drive", v => Math.Clamp(v, 0, 36));
                p.Map("PostDrive", "output", v => Math.Clamp(v, -36, 12));
                // The type index is rounded and sorted into three curve families: 3 and 6 give 1,
                // 5 gives 2, and all others, including negatives, give 0.
                p.Map("Type", "curve", v => (int)Math.Round(v) switch { 3 or 6 => 1, 5 => 2, _ => 0 });
                // Auto gain is always written as 0, whatever the source holds.
                p.Set("auto_gain", 0);
                p.Map("DryWet", "mix", Unit);
                warnings.Add(trackName + ": Saturator → Saturation (drive, output, curve family and mix).");
                return p.Device(id, "saturation", "Saturator");

            case "AutoFilter2":
                p.Map("Filter_Frequency", "cutoff", v => Math.Clamp(v, 20, 20_000));
                p.Map("Filter_Resonance", "resonance", Unit);
                p.Map("Filter_Type", "mode", v => Math.Clamp(Math.Round(v), 0, 3)); // LP HP BP NO
                // Slope is 1 only from 1 upward, so 0.9 counts as the lower slope; this differs
                // from Bool01's 0.5 threshold.
                p.Map("Filter_Slope", "slope", v => v >= 1 ? 1 : 0);
                p.Map("Filter_Drive", "drive", v => Math.Clamp(v, 0, 24));
                p.Map("Lfo_Amount", "lfo_amount", Unit);
                p.Map("Lfo_Frequency", "lfo_rate", v => Math.Clamp(v, 0.01, 40));
                p.Map("Envelope_Amount", "env_amount", v => Math.Clamp(v, -1, 1));
                p.Map("DryWet", "mix", Unit);
                warnings.Add(trackName + ": Auto Filter → Auto Filter (filter, LFO amount/rate, envelope amount).");
                return p.Device(id, "autofilter", "Auto Filter");

            case "AutoFilter":
                // Cutoff is stored as a MIDI note number: 440·2^((v−69)/12) gives 440 Hz for 69
                // and 880 Hz for 81, and the result is then clamped to 20..20000.
                p.Map("Cutoff", "cutoff", v => Math.Clamp(440 * Math.Pow(2, (v - 69) / 12), 20, 20_000));
                // Resonance is divided by 1.25, so 1.25 and above reach 1.
                p.Map("Resonance", "resonance", v => Math.Clamp(v / 1.25, 0, 1));
                p.Map("FilterType", "mode", v => Math.Clamp(Math.Round(v), 0, 3));
                p.Map("Slope", "slope", Bool01);
                p.Map("LfoAmount", "lfo_amount", Unit);
                warnings.Add(trackName + ": Auto Filter → Auto Filter (filter type, cutoff, resonance).");
                return p.Device(id, "autofilter", "Auto Filter");

            // Unknown node names yield null, and no warning is added for them.
            default:
                return null;
        }
    }

    /// <summary>The scales we have; Live's list holds more.</summary>
    private static int OurScale(int live) => live switch
    {
        1 => 1, // Major
        2 => 2, // Minor — the harmonic form
        3 => 3, // Dorian
        13 => 4, // Phrygian
        12 => 5, // Locrian
        _ => -1,
    };

    /// <summary>
    /// The MIDI toys — the forms that have an equal of their own, named for Live and
    /// honestly reported when the shape or the extras do not carry across. Null when the node is no MIDI
    /// toy of ours.
    /// </summary>
    private static (string type, string liveName)? MapMidiEffect(XElement d, Params p, List<string> warnings, string trackName)
    {
        // Each case writes into the caller's p and returns our type and display name, and the
        // caller builds the device; unknown names return null with nothing written.
        switch (d.Name.LocalName)
        {
            case "MidiArpeggiator":
                // Mode is fixed at 0, and the source's Mode goes to direction instead.
                p.Set("mode", 0); // Up — Live's is a cursor, not ordered notes
                // Rounded style index to direction: 0 and 1 keep their value, 2 through 5 and any
                // unlisted value become 2, 13 becomes 3, 14 becomes 5, and 15 to 17 become 4.
                p.Map("Mode", "direction", v => (int)Math.Round(v) switch
                {
                    0 => 0, 1 => 1, 2 or 3 or 4 or 5 => 2, 13 => 3, 14 => 5, 15 or 16 or 17 => 4, _ => 2,
                });
                // Synced rate index to ours: 4 or below gives 4, 5 gives 6, 6 gives 3, 7 gives 5,
                // 8 gives 2, 9 and 10 give 1, and 11 or more give 0.
                p.Map("SyncedRate", "rate", v => (int)Math.Round(v) switch
                {
                    <= 4 => 4, 5 => 6, 6 => 3, 7 => 5, 8 => 2, 9 or 10 => 1, _ => 0,
                });
                // Gate is a percentage divided by 100 and kept within 0.01..1, so 50 becomes 0.5
                // and 0 becomes 0.01.
                p.Map("Gate", "gate", v => Math.Clamp(v / 100, 0.01, 1));
                p.Map("Hold", "latch", Bool01);
                // Mode is truncated, not rounded, before the 6..12 test. The warning is also added
                // when sync is off, including a missing SyncState, or when TransposeMode is 0.5 or
                // more.
                if ((int)Params.Value(d, "Mode") is >= 6 and <= 12 ||
                    !Params.Flag(d, "SyncState") || Params.Value(d, "TransposeMode") >= 0.5)
                    warnings.Add(trackName + ": Arpeggiator → Arp / Step (closest style and synced rate; transposition steps not carried over).");
                return ("arpstep", "Arpeggiator");

            case "MidiChord":
                p.Set("original", 1); // own the keys you play
                // Six shift slots map to shift1..shift6, rounded to whole steps within ±36.
                for (var i = 1; i <= 6; i++)
                    p.Map($"Shift{i}", $"shift{i}", v => Math.Clamp(Math.Round(v), -36, 36));
                // Missing Velocity and Chance values default to 1, so they count as unchanged; any
                // strum above 0 or any slot below 0.999 triggers the warning.
                if (Params.Value(d, "Strum") > 0 || Enumerable.Range(1, 6).Any(i =>
                        Params.Value(d, $"Velocity{i}", 1) < 0.999 || Params.Value(d, $"Chance{i}", 1) < 0.999))
                    warnings.Add(trackName + ": Chord → Chord (intervals; strum, per-note velocity and chance not carried over).");
                return ("chord", "Chord");

            case "MidiScale":
                // The double modulo wraps the root into 0..11 even for negatives: -1 gives 11 and
                // 14 gives 2.
                p.Map("Base", "root", v => ((int)Math.Round(v) % 12 + 12) % 12);
                // InternalScale is truncated and defaults to 1. OurScale returns -1 for any index
                // it does not list, which is stored as 1 and reported below.
                var scale = OurScale((int)Params.Value(d, "InternalScale", 1));
                p.Set("scale", scale < 0 ? 1 : scale);
                p.Set("mode", 0); // up — Live's Duplicate changes the spacing, honestly mapped to nothing
                p.Map("Transpose", "transpose", v => Math.Clamp(Math.Round(v), -36, 36));
                if (scale < 0)
                    warnings.Add(trackName + ": Scale — this scale is not among ours; Major is used.");
                return ("scale", "Scale");

            case "MidiPitcher":
                // Only the scale key is fixed here; transpose carries the shift.
                p.Set("scale", 0); // Major — Live's Pitch has no scale of its own
                p.Map("Pitch", "transpose", v => Math.Clamp(Math.Round(v), -36, 36));
                return ("scale", "Pitch");

            case "MidiRandom":
                p.Map("Chance", "chance", v => Math.Clamp(v, 0, 1));
                // Choices and Scale are multiplied into one range: with both missing the range is
                // 1, and 4 choices at scale 3 give 12.
                var choices = Params.Value(d, "Choices", 1) * Params.Value(d, "Scale", 1);
                p.Set("range", Math.Clamp(Math.Round(choices), 0, 36));
                // Sign 0 becomes 1 and 1 becomes 2; any other rounded value becomes 0.
                p.Map("Sign", "sign", v => (int)Math.Round(v) switch { 0 => 1, 1 => 2, _ => 0 });
                warnings.Add(trackName + ": Random → Random (chance, range and direction; Choices × Scale becomes one range).");
                return ("random", "Random");

            case "MidiVelocity":
                // Only a rounded mode of 2 survives; every other mode becomes 0.
                p.Map("Mode", "mode", v => (int)Math.Round(v) == 2 ? 2 : 0);
                // Drive is offset by 1, so 0 gives 1 and -1 gives 0, within 0..2.
                p.Map("Drive", "drive", v => Math.Clamp(1 + v, 0, 2));
                // Compand becomes an exponent: 4^-v gives 1 at 0, 0.25 at 1 and 4 at -1, clamped
                // to 0.25..4.
                p.Map("Compand", "curve", v => Math.Clamp(Math.Pow(4, -v), 0.25, 4));
                p.Map("Random", "random", v => Math.Clamp(v, 0, 64));
                p.Map("MinOut", "low", v => Math.Clamp(v, 1, 127));
                p.Map("MaxOut", "high", v => Math.Clamp(v, 1, 127));
                warnings.Add(trackName + ": Velocity → Velocity (drive, curve, random and output range).");
                return ("velocity", "Velocity");

            case "MidiNoteLength":
                // mode is always 0; a note-off trigger is only reported by the warning below.
                p.Set("mode", 0); // from note-on — off-triggered clips will plan as note-on
                p.Map("SyncState", "sync", Bool01);
                p.Map("TimeLength", "length", v => Math.Clamp(v, 1, 10_000));
                // Synced length index to our division index: 5 or below gives 0, 6 gives 2, 7
                // gives 5, 8 gives 7, 9 gives 9, and anything higher gives 10.
                p.Map("SyncedLength", "division", v => (int)Math.Round(v) switch
                {
                    <= 5 => 0, 6 => 2, 7 => 5, 8 => 7, 9 => 9, _ => 10,
                });
                // Gate is a percentage over 100, allowed here up to 4, so 400 is the largest value
                // kept.
                p.Map("Gate", "gate", v => Math.Clamp(v / 100, 0.01, 4));
                if (Params.Flag(d, "Mode"))
                    warnings.Add(trackName + ": Note Length triggered by note-off → plays at note-on.");
                return ("notelength", "Note Length");

            default:
                return null;
        }
    }

    /// <summary>Maps a Live instrument node (Operator, Wavetable, Drift, Analog) onto ours; null when not one.</summary>
    public static InstrumentModel? MapInstrument(XElement d, List<string> warnings, string trackName, Targets? targets = null)
    {
        // Same gathering as in Map; type and liveName are assigned in every case that breaks, and
        // the default returns before they are read.
        var p = new Params(d, targets);
        string type, liveName;

        switch (d.Name.LocalName)
        {
            case "Operator":
            {
                type = "fmsynth";
                liveName = "Operator";
                // Algorithm is rounded to an index within 0..10.
                p.Map("Globals/Algorithm", "algorithm", v => Math.Clamp(Math.Round(v), 0, 10));
                p.Map("Globals/Transpose", "transpose", v => Math.Clamp(Math.Round(v), -24, 24));
                p.Map("Globals/PitchBendRange", "bend_range", v => Math.Clamp(Math.Round(v), 0, 24));
                // Volume is scaled so that 0.1259 maps to 0.5 and 0.2518 or more reaches 1.
                p.Map("Globals/Volume", "volume", v => Math.Clamp(0.5 * v / 0.1259, 0, 1));
                p.Map("Globals/Tone", "tone", v => Math.Clamp(v, 0, 1));
                // Glide is written only when portamento is on; PortamentoTime is divided by 1000
                // and kept within 0..2.
                if (Params.Flag(d, "Globals/PortamentoOn"))
                    p.Map("Globals/PortamentoTime", "glide", v => Math.Clamp(v / 1_000, 0, 2));
                // Operators 0..3 become keys prefixed a, b, c and d.
                var ops = "abcd";
                for (var i = 0; i < 4; i++)
                {
                    var p0 = $"Operator.{i}/";
                    var o = ops[i].ToString();
                    p.Map(p0 + "IsOn", o + "_on", Bool01);
                    p.Map(p0 + "Tune/Coarse", o + "_coarse", v => Math.Clamp(Math.Round(v), 0, 32));
                    p.Map(p0 + "Tune/Fine", o + "_fine", v => Math.Clamp(v, 0, 1_000));
                    p.Map(p0 + "Volume", o + "_level", v => Math.Clamp(v, 0, 1));
                    // Every operator's wave is forced to 0; a non-zero source waveform is reported
                    // per operator below.
                    p.Set(o + "_wave", 0); // ours is a sine stack
                    // Envelope times are divided by 1000 and clamped to 0..20, so 1500 becomes
                    // 1.5.
                    p.Map(p0 + "Envelope/AttackTime", o + "_attack", v => Math.Clamp(v / 1_000, 0, 20));
                    p.Map(p0 + "Envelope/DecayTime", o + "_decay", v => Math.Clamp(v / 1_000, 0, 20));
                    p.Map(p0 + "Envelope/SustainLevel", o + "_sustain", v => Math.Clamp(v, 0, 1));
                    p.Map(p0 + "Envelope/ReleaseTime", o + "_release", v => Math.Clamp(v / 1_000, 0, 20));
                    p.Map(p0 + "VelScale", o + "_vel", v => Math.Clamp(v / 100, 0, 1));
                    // A WaveForm of 0.5 or more adds one warning per operator, naming it by its
                    // upper-case letter, such as Operator B.
                    if (Params.Value(d, p0 + "WaveForm") >= 0.5)
                        warnings.Add(trackName + ": Operator " + o.ToUpperInvariant() + " — Live's waveform is replaced by a sine.");
                }
                // One feedback value serves the whole synth: the largest of the four operators'
                // Feedback values, divided by 100. Feedbacks of 10, 40, 0 and 25 give 0.4, and
                // missing values read as 0.
                p.Set("feedback", Math.Clamp(Enumerable.Range(0, 4).Max(i => Params.Value(d, $"Operator.{i}/Feedback")) / 100, 0, 1));
                // filter_on is always written, as 1 or 0, so the key is present even when the
                // filter section is off.
                if (Params.Flag(d, "Filter/OnOff"))
                {
                    p.Set("filter_on", 1);
                    var ft = (int)Params.Value(d, "Filter/Type");
                    // The truncated filter Type 1 gives 2 and Type 2 gives 3; any other type,
                    // including 0, gives 1 or 0 from the Slope flag.
                    p.Set("filter_type", ft == 1 ? 2 : ft == 2 ? 3 : Params.Flag(d, "Filter/Slope") ? 1 : 0);
                    p.Map("Filter/Frequency", "cutoff", v => Math.Clamp(v, 20, 20_000));
                    p.Map("Filter/Resonance", "resonance", v => Math.Clamp(v / 1.25, 0, 1));
                    // Envelope amount is kept within ±48, with no scaling.
                    p.Map("Filter/EnvelopeAmount", "filter_env", v => Math.Clamp(v, -48, 48));
                    p.Map("Filter/Envelope/AttackTime", "f_attack", v => Math.Clamp(v / 1_000, 0, 10));
                    p.Map("Filter/Envelope/DecayTime", "f_decay", v => Math.Clamp(v / 1_000, 0, 10));
                    p.Map("Filter/Envelope/SustainLevel", "f_sustain", v => Math.Clamp(v, 0, 1));
                    p.Map("Filter/Envelope/ReleaseTime", "f_release", v => Math.Clamp(v / 1_000, 0, 10));
                }
                else
                    p.Set("filter_on", 0);
                // This summary warning is added for every Operator.
                warnings.Add(trackName + ": Operator → FM Synth (algorithm, operators, envelopes, filter; LFO, pitch envelope and waveforms approximate).");
                break;
            }

            case "InstrumentVector":
            {
                type = "wavetable";
                liveName = "Wavetable";
                for (var o = 1; o <= 2; o++)
                {
                    var pre = $"Voice_Oscillator{o}_";
                    var key = $"osc{o}_";
                    // An oscillator that is off gets level 0; one that is on gets its Gain
                    // (default 1) clamped to 0..1 and scaled by 0.8, so full gain gives 0.8.
                    p.Set(key + "level", Params.Flag(d, pre + "On") ? Math.Clamp(Params.Value(d, pre + "Gain", 1), 0, 1) * 0.8 : 0);
                    p.Map(pre + "Wavetables_WavePosition", key + "pos", v => Math.Clamp(v, 0, 1));
                    // Transpose is split into units of 12 and a remainder with Math.Round, which
                    // rounds halves to even: 14 gives oct 1 and semi 2, -7 gives oct -1 and semi
                    // 5, 6 gives oct 0 and semi 6, and 18 gives oct 2 and semi -6.
                    var xp = Params.Value(d, pre + "Pitch_Transpose");
                    p.Set(key + "oct", Math.Clamp(Math.Round(xp / 12), -3, 3));
                    p.Set(key + "semi", Math.Clamp(Math.Round(xp - 12 * Math.Round(xp / 12)), -12, 12));
                    // Detune is multiplied by 100 and kept within ±100.
                    p.Map(pre + "Pitch_Detune", key + "detune", v => Math.Clamp(v * 100, -100, 100));
                }
                // Sub level is 0 when the sub oscillator is off; otherwise it is the sub's Gain
                // (default 0.5), clamped to 0..1.
                p.Set("sub_level", Params.Flag(d, "Voice_SubOscillator_On") ? Math.Clamp(Params.Value(d, "Voice_SubOscillator_Gain", 0.5), 0, 1) : 0);
                var ft = (int)Params.Value(d, "Voice_Filter1_Type");
                // Truncated filter types 1, 2 and 3 become 2, 3 and 4; any other type becomes 1 or
                // 0 depending on whether Slope is at least 0.5.
                p.Set("filter_type", ft == 1 ? 2 : ft == 2 ? 3 : ft == 3 ? 4 : Params.Value(d, "Voice_Filter1_Slope") >= 0.5 ? 1 : 0);
                p.Map("Voice_Filter1_Frequency", "cutoff", v => Math.Clamp(v, 20, 20_000));
                p.Map("Voice_Filter1_Resonance", "resonance", v => Math.Clamp(v / 1.25, 0, 1));
                p.Map("Voice_Filter1_Drive", "drive", v => Math.Clamp(v, 0, 24));
                // The amp envelope and the second envelope share one loop; only the sustain path
                // differs, Sustain for the amp envelope and Values_Sustain for the other.
                foreach (var mod in new[] { ("AmpEnvelope", "amp"), ("Envelope2", "env2") })
                {
                    var pre = $"Voice_Modulators_{mod.Item1}_";
                    p.Map(pre + "Times_Attack", mod.Item2 + "_attack", v => Math.Clamp(v, 0, 10));
                    p.Map(pre + "Times_Decay", mod.Item2 + "_decay", v => Math.Clamp(v, 0, 10));
                    p.Map(pre + (mod.Item1 == "AmpEnvelope" ? "Sustain" : "Values_Sustain"), mod.Item2 + "_sustain", v => Math.Clamp(v, 0, 1));
                    p.Map(pre + "Times_Release", mod.Item2 + "_release", v => Math.Clamp(v, 0, 10));
                }
                warnings.Add(trackName + ": Wavetable → Wavetable (positions, tuning, filter, envelopes; Live's wavetables become ours, modulation matrix not carried over).");
                break;
            }

            case "Drift":
            {
                type = "synth";
                liveName = "Drift";
                // DriftWave maps rounded shape 0 to 3, 1 to 2, 5 and 6 to 1, and everything else
                // to 0.
                p.Map("Oscillator1_Type", "osc1_wave", v => DriftWave(v));
                p.Map("Oscillator2_Type", "osc2_wave", v => DriftWave(v));
                // Mixer gains default to 0.5 and 0.4, are multiplied by 1.6 and clamped, so 0.5
                // gives 0.8 and 0.625 or more gives 1; a switched-off oscillator gets 0.
                p.Set("osc1_level", Params.Flag(d, "Mixer_OscillatorOn1") ? Math.Clamp(Params.Value(d, "Mixer_OscillatorGain1", 0.5) * 1.6, 0, 1) : 0);
                p.Set("osc2_level", Params.Flag(d, "Mixer_OscillatorOn2") ? Math.Clamp(Params.Value(d, "Mixer_OscillatorGain2", 0.4) * 1.6, 0, 1) : 0);
                // Osc 2 is tuned relative to osc 1 as twelve times the difference of their
                // Transpose values, so values of 1 and 0 give 12, kept within ±24.
                p.Set("osc2_semi", Math.Clamp(12 * (Params.Value(d, "Oscillator2_Transpose") - Params.Value(d, "Oscillator1_Transpose")), -24, 24));
                p.Map("Oscillator2_Detune", "osc2_detune", v => Math.Clamp(v * 100, -100, 100));
                // Noise level is 0 when noise is off, and also when its level is missing.
                p.Set("noise_level", Params.Flag(d, "Mixer_NoiseOn") ? Math.Clamp(Params.Value(d, "Mixer_NoiseLevel"), 0, 1) : 0);
                p.Set("filter_type", 0); // LP — Live's switches at high resonance are not honestly countable
                p.Map("Filter_Frequency", "cutoff", v => Math.Clamp(v, 20, 20_000));
                p.Map("Filter_Resonance", "resonance", v => Math.Clamp(v, 0, 1));
                p.Map("Filter_Tracking", "key_track", v => Math.Clamp(v, 0, 1));
                p.Map("Envelope1_Attack", "amp_attack", v => Math.Clamp(v, 0, 10));
                p.Map("Envelope1_Decay", "amp_decay", v => Math.Clamp(v, 0, 10));
                p.Map("Envelope1_Sustain", "amp_sustain", v => Math.Clamp(v, 0, 1));
                p.Map("Envelope1_Release", "amp_release", v => Math.Clamp(v, 0, 10));
                p.Map("Envelope2_Attack", "filter_attack", v => Math.Clamp(v, 0, 10));
                p.Map("Envelope2_Decay", "filter_decay", v => Math.Clamp(v, 0, 10));
                p.Map("Envelope2_Sustain", "filter_sustain", v => Math.Clamp(v, 0, 1));
                p.Map("Envelope2_Release", "filter_release", v => Math.Clamp(v, 0, 10));
                p.Map("Global_Volume", "volume", v => Math.Clamp(v, 0, 1));
                p.Map("Global_Glide", "glide", v => Math.Clamp(v, 0, 2));
                // Only a global transpose beyond ±0.5 is reported; it is not written to any key.
                if (Math.Abs(Params.Value(d, "Global_Transpose")) > 0.5)
                    warnings.Add(trackName + ": Drift global transpose is not carried over.");
                warnings.Add(trackName + ": Drift → Synth (oscillator shapes, mix, filter, envelopes; drift, LFO and cycling envelope not carried over).");
                break;
            }

            case "UltraAnalog":
            {
                type = "synth";
                liveName = "Analog";
                // AnalogWave maps rounded shape 0 to 3, 2 to 1, and everything else to 0.
                p.Map("SignalChain1/OscillatorWaveShape", "osc1_wave", v => AnalogWave(v));
                p.Map("SignalChain2/OscillatorWaveShape", "osc2_wave", v => AnalogWave(v));
                p.Set("osc1_level", Params.Flag(d, "SignalChain1/OscillatorToggle") ? Math.Clamp(Params.Value(d, "SignalChain1/OscillatorLevel", 0.8), 0, 1) : 0);
                p.Set("osc2_level", Params.Flag(d, "SignalChain2/OscillatorToggle") ? Math.Clamp(Params.Value(d, "SignalChain2/OscillatorLevel", 0.8), 0, 1) : 0);
                // The second oscillator's offset is its octave times 12 plus its semitones, so 1
                // and -5 give 7, kept within ±24.
                p.Set("osc2_semi", Math.Clamp(12 * Params.Value(d, "SignalChain2/OscillatorOct") + Params.Value(d, "SignalChain2/OscillatorSemi"), -24, 24));
                // Cutoff is normalised to 0..1 and spread exponentially as 30·600^v: 0 gives 30,
                // 0.5 about 735, and 1 gives 18000.
                p.Map("SignalChain1/FilterCutoffFrequency", "cutoff", v => Math.Clamp(30 * Math.Pow(600, Math.Clamp(v, 0, 1)), 20, 20_000));
                p.Map("SignalChain1/FilterQFactor", "resonance", v => Math.Clamp(v, 0, 1));
                p.Map("Volume", "volume", v => Math.Clamp(v, 0, 1));
                // Envelope.1 feeds the amp keys and Envelope.0 the filter keys; only signal chain
                // 1 is read.
                p.Map("SignalChain1/Envelope.1/AttackTime", "amp_attack", v => Math.Clamp(v, 0, 10));
                p.Map("SignalChain1/Envelope.1/DecayTime", "amp_decay", v => Math.Clamp(v, 0, 10));
                p.Map("SignalChain1/Envelope.1/SustainLevel", "amp_sustain", v => Math.Clamp(v, 0, 1));
                p.Map("SignalChain1/Envelope.1/ReleaseTime", "amp_release", v => Math.Clamp(v, 0, 10));
                p.Map("SignalChain1/Envelope.0/AttackTime", "filter_attack", v => Math.Clamp(v, 0, 10));
                p.Map("SignalChain1/Envelope.0/DecayTime", "filter_decay", v => Math.Clamp(v, 0, 10));
                p.Map("SignalChain1/Envelope.0/SustainLevel", "filter_sustain", v => Math.Clamp(v, 0, 1));
                p.Map("SignalChain1/Envelope.0/ReleaseTime", "filter_release", v => Math.Clamp(v, 0, 10));
                if (Params.Flag(d, "PortamentoToggle"))
                    p.Map("PortamentoTime", "glide", v => Math.Clamp(v, 0, 2));
                warnings.Add(trackName + ": Analog → Synth (oscillators, filter, envelopes; second filter chain, LFOs and unison not carried over).");
                break;
            }

            default:
                return null;
        }

        // p.Values takes an immutable snapshot of everything written so far.
        var instrument = new InstrumentModel(type, p.Values);
        // A non-empty UserName attribute overrides the default display name; a missing or empty
        // one falls back to liveName.
        var named = d.Element("UserName")?.Attribute("Value")?.Value;
        instrument = instrument with { Name = named is { Length: > 0 } ? named : liveName };
        return instrument;
    }

    /// <summary>Drift's oscillator shape as ours.</summary>
    private static int DriftWave(double v) => (int)Math.Round(v) switch { 0 => 3, 1 => 2, 5 or 6 => 1, _ => 0 };

    /// <summary>Analog's oscillator shape as ours.</summary>
    private static int AnalogWave(double v) => (int)Math.Round(v) switch { 0 => 3, 2 => 1, _ => 0 };

    /// <summary>A filter with a center frequency and a width (in octaves), as either ours.</summary>
    private static void FilterBand(Params p, XElement d, string on, string freq, string width, string low, string high, double lowMax, double highMax)
    {
        // With the filter off, the cuts open to 20 and highMax; lowMax only bounds a derived low
        // cut.
        if (!Params.Flag(d, on))
        {
            p.Set(low, 20);
            p.Set(high, highMax);
            return;
        }
        // Width is in octaves, so q = 2^(width/2) puts the cuts half the width either side of the
        // centre. The defaults 1000 and 8 give q 16, a low cut of 62.5 and a high cut of 16000.
        var f = Params.Value(d, freq, 1_000);
        var q = Math.Pow(2, Params.Value(d, width, 8) / 2);
        p.Set(low, Math.Clamp(f / q, 20, lowMax));
        // The high cut never drops below 200, whatever the centre.
        p.Set(high, Math.Clamp(f * q, 200, highMax));
    }

    /// <summary>
    /// The shared gathering for the device mappers: parameters are read from Live's nodes; each is
    /// converted and written under OUR key whatever the Live parameter is called.
    /// </summary>
    private sealed class Params
    {
        /// <summary>
        /// The root that every Map path is resolved against; the static helpers take their node as
        /// an argument instead.
        /// </summary>
        private readonly XElement _device;
        /// <summary>
        /// May be null, in which case Map stores values only.
        /// </summary>
        private readonly Targets? _targets;
        /// <summary>
        /// A later Set or Map for the same key overwrites the earlier value.
        /// </summary>
        private readonly ImmutableDictionary<string, double>.Builder _values;

        public Params(XElement device, Targets? targets = null)
        {
            _device = device;
            _targets = targets;
            _values = ImmutableDictionary.CreateBuilder<string, double>(StringComparer.Ordinal);
        }

        /// <summary>A parameter node by its Live path ("Freq" or "Operator.0/Tune/Coarse").</summary>
        public static XElement? Find(XElement e, string path)
        {
            // Each '/'-separated step takes the first child of that name; once a step is missing,
            // the rest stay null and null is returned.
            foreach (var node in path.Split('/'))
                e = e?.Element(node)!;
            return e;
        }

        /// <summary>The Manual value of a parameter, by path; fallback when missing.</summary>
        public static double Value(XElement e, string path, double fallback = 0)
        {
            // Only the Manual child's Value attribute is read.
            var v = Find(e, path)?.Element("Manual")?.Attribute("Value")?.Value;
            // Booleans stored as the strings true and false read as 1 and 0. Other text is parsed
            // with the invariant culture, and unparsable, infinite or NaN text gives the fallback,
            // as does a missing node.
            return v switch
            {
                null => fallback,
                "true" => 1,
                "false" => 0,
                _ => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.IsFinite(x) ? x : fallback,
            };
        }

        /// <summary>
        /// Missing parameters read as 0, so a missing flag is false.
        /// </summary>
        public static bool Flag(XElement e, string path) => Value(e, path) >= 0.5;

        /// <summary>A value of our own, with nothing of Live's behind it (fixed shape, scale, ...).</summary>
        public void Set(string id, double value) => _values[id] = value;

        /// <summary>Maps a Live parameter by its path, through its value curve.</summary>
        public void Map(string live, string id, Func<double, double> convert)
        {
            // A parameter without a Manual child is skipped entirely: no key is written and no
            // automation target is recorded.
            var node = Find(_device, live);
            if (node?.Element("Manual") is null)
                return;
            // The value goes through the same convert function that is stored for automation, so
            // automation points and the static value share one curve.
            _values[id] = convert(Value(_device, live));
            // The automation bridge: the same Live parameter, reached through automation.
            if (_targets is not null)
            {
                // The AutomationTarget Id is read from the parameter node; an empty or missing Id
                // records nothing.
                var target = node.Element("AutomationTarget")?.Attribute("Id")?.Value;
                if (target is { Length: > 0 })
                    _targets[target] = (id, convert);
            }
        }

        /// <summary>
        /// Each read builds a fresh immutable copy; later writes to the builder do not change a
        /// copy already taken.
        /// </summary>
        public ImmutableDictionary<string, double> Values => _values.ToImmutable();

        public DeviceModel Device(ulong id, string type, string liveName)
        {
            // Same naming rule as in MapInstrument: a non-empty UserName wins over liveName, and
            // the parameters are snapshotted at this call.
            var named = _device.Element("UserName")?.Attribute("Value")?.Value;
            return new DeviceModel(id, type, named is { Length: > 0 } ? named : liveName) { Params = _values.ToImmutable() };
        }
    }

    /// <summary>Our division list, in beats: 1/16, 1/8T, 1/8, 1/8., 1/4T, 1/4, 1/4., 1/2, 1/2., 1 bar, 2 bars.</summary>
    private static readonly double[] DivisionBeats = [0.25, 1.0 / 3, 0.5, 0.75, 2.0 / 3, 1, 1.5, 2, 3, 4, 8];

    /// <summary>The nearest of our eleven divisions to a count of sixteenths.</summary>
    public static int Division(double sixteenths)
    {
        // Sixteenths below 1, including zero and negatives, count as 1, so beats is never below
        // 0.25 and the logarithms stay defined.
        var beats = Math.Max(1, sixteenths) / 4;
        // Nearness is measured as a ratio, |log(candidate / beats)|, not as a difference. For
        // example, 7 sixteenths are 1.75 beats, and 2 beats (ratio 1.14) beats 1.5 (ratio 1.17),
        // giving index 7. On a tie the earlier index stays, because the test is strict.
        var best = 0;
        for (var i = 1; i < DivisionBeats.Length; i++)
            if (Math.Abs(Math.Log(DivisionBeats[i] / beats)) < Math.Abs(Math.Log(DivisionBeats[best] / beats)))
                best = i;
        return best;
    }
}
