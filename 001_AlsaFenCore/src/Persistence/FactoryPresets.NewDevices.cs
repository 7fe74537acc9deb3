/*
 * Fills the preset library for a set of devices. NewDevices takes a Builder, asks it for one entry
 * per device key, and adds presets to that entry. Each preset is a folder name, a preset name and
 * a list of parameter names paired with numbers, and it lists only the parameters it sets.
 * Multiband and resonator presets build part of their list with the local helpers FullUdBands and
 * ResPartials. Those helpers pass their arguments straight on to BandDynamics and Pitches, and the
 * result is spread ahead of any extra pairs. The FM synth and wavetable presets come from
 * FmPresets and WavetablePresets instead of inline calls.
 */
using System;

namespace AlsaFen.Core.Persistence
{
    /// <summary>The app's built-in preset library, grouped by device and folder.</summary>
    public static partial class FactoryPresets
    {
        /// <summary>
        /// Being private, it can be called only from within FactoryPresets. It returns nothing and
        /// adds its presets to the Builder passed in, device by device, in the order written.
        /// </summary>
        private static void NewDevices(Builder b)
        {
            // ---- GLUE ----
            var glue = b.Device("glue");
            glue.Add("Bus", "Mix Bus Glue", [("threshold", -14), ("ratio", 0), ("attack", 5), ("release", 6), ("makeup", 2)]);
            glue.Add("Bus", "Gentle Glue", [("threshold", -10), ("ratio", 0), ("attack", 6), ("release", 6), ("makeup", 1)]);
            glue.Add("Bus", "Drum Bus Punch", [("threshold", -20), ("ratio", 1), ("attack", 5), ("release", 1), ("makeup", 4)]);
            // Master Glue and Clip is the only glue preset that also sets soft_clip and sc_hpf,
            // and it carries the one fractional makeup value, 1.5.
            glue.Add("Master", "Master Glue and Clip", [("threshold", -8), ("ratio", 0), ("attack", 5), ("release", 6), ("makeup", 1.5), ("soft_clip", 1), ("sc_hpf", 90)]);
            // Parallel Squash is the only glue preset that sets mix, at 0.4.
            glue.Add("Parallel", "Parallel Squash", [("threshold", -30), ("ratio", 2), ("attack", 1), ("release", 0), ("makeup", 12), ("mix", 0.4)]);
            glue.Add("Instruments", "Bass Hold", [("threshold", -18), ("ratio", 1), ("attack", 4), ("release", 2), ("makeup", 4)]);

            // ---- MULTIBAND ----
            var mbc = b.Device("multiband");
            // FullUdBands(-30, 50, -38, 0.24, 13, 130) hands BandDynamics an above-threshold of
            // -30, an above-ratio of 50, a below-threshold of -38, a below-ratio of 0.24, an
            // attack of 13 and a release of 130. Because the spread comes first, its pairs lead
            // the list, followed by low_above_thr -34, low_freq, high_freq, amount and output.
            mbc.Add("Upward and Downward", "OTT-Style", [.. FullUdBands(-30, 50, -38, 0.24, 13, 130),
                ("low_above_thr", -34), ("low_freq", 88), ("high_freq", 2500), ("amount", 0.5), ("output", 2)]);
            // Uses the same band call and crossover pairs as OTT-Style. Only amount changes, from
            // 0.5 to 1, and output, from 2 to -2.
            mbc.Add("Upward and Downward", "OTT-Style Full", [.. FullUdBands(-30, 50, -38, 0.24, 13, 130),
                ("low_above_thr", -34), ("low_freq", 88), ("high_freq", 2500), ("amount", 1), ("output", -2)]);
            // amount 0.7 is the only pair listed after the spread.
            mbc.Add("Upward and Downward", "Upward Detail", [.. FullUdBands(0, 1, -45, 0.5, 10, 200), ("amount", 0.7)]);
            mbc.Add("Mastering", "Gentle Mastering", [.. FullUdBands(-18, 1.5, -80, 1, 20, 200),
                ("soft_knee", 1)]);
            // Has no shared band call, so the list holds only low-band pairs and low_freq.
            mbc.Add("Mastering", "Bass Tightener", [("low_above_thr", -24), ("low_above_ratio", 4), ("low_attack", 10), ("low_release", 80), ("low_freq", 150)]);
            // Has no shared band call either, so the list holds only high-band pairs, high_freq
            // and detector.
            mbc.Add("Corrective", "De-Esser High", [("high_above_thr", -30), ("high_above_ratio", 6), ("high_attack", 1), ("high_release", 60), ("high_freq", 5000), ("detector", 0)]);
            // The spread band values make up the whole list, with no pairs after it.
            mbc.Add("Corrective", "Noise Floor Expander", [.. FullUdBands(0, 1, -60, 2, 5, 150)]);

            // ---- DRUMBUSS ----
            var db = b.Device("drumbuss");
            db.Add("Kits", "Punchy Kit", [("comp", 1), ("drive", 0.25), ("type", 1), ("transients", 0.4), ("damp", 14000)]);
            // Tame Transients gives transients a negative value, -0.5, while every other kit that
            // sets it uses a positive one.
            db.Add("Kits", "Tame Transients", [("comp", 1), ("drive", 0.1), ("transients", -0.5)]);
            db.Add("Kits", "Parallel Smash", [("comp", 1), ("drive", 0.7), ("type", 2), ("mix", 0.4)]);
            db.Add("Low End", "Boom 808", [("boom", 0.6), ("freq", 50), ("decay", 0.7), ("drive", 0.15), ("transients", 0.2)]);
            db.Add("Low End", "Big Low End", [("boom", 0.4), ("freq", 42), ("decay", 0.85), ("transients", 0.1), ("comp", 1)]);
            db.Add("Color", "Crunchy Loop", [("drive", 0.5), ("type", 2), ("crunch", 0.5), ("damp", 9000), ("output", -3)]);
            db.Add("Color", "Lo-Fi Room", [("drive", 0.35), ("type", 0), ("crunch", 0.3), ("damp", 4000)]);

            // ---- AMP ----
            var amp = b.Device("amp");
            // Every amp preset sets model, with values from 0 to 6. Bass Amp and Bass Grit both
            // use 6, and Boost Edge and Radio Speaker both use 1.
            amp.Add("Clean", "Sparkle Clean", [("model", 0), ("gain", 3), ("middle", 4), ("treble", 7), ("presence", 6), ("cabinet", 2)]);
            amp.Add("Clean", "Jazz Warm", [("model", 0), ("gain", 2), ("bass", 6.5), ("treble", 3.5), ("presence", 3), ("cabinet", 1), ("mic", 1)]);
            amp.Add("Crunch", "Blues Breakup", [("model", 2), ("gain", 5.5), ("middle", 6), ("treble", 6), ("volume", 6), ("cabinet", 2)]);
            amp.Add("Crunch", "Boost Edge", [("model", 1), ("gain", 6), ("middle", 7), ("cabinet", 2)]);
            amp.Add("Rock", "Classic Rock", [("model", 3), ("gain", 6), ("bass", 6), ("middle", 7), ("treble", 6), ("presence", 6), ("cabinet", 3)]);
            amp.Add("Rock", "Singing Lead", [("model", 4), ("gain", 8), ("middle", 7), ("presence", 6), ("cabinet", 3), ("mic", 1)]);
            amp.Add("Rock", "Modern Heavy", [("model", 5), ("gain", 7.5), ("bass", 7), ("middle", 3), ("treble", 7), ("presence", 7), ("cabinet", 3)]);
            amp.Add("Bass", "Bass Amp", [("model", 6), ("gain", 4), ("bass", 6), ("treble", 4), ("cabinet", 5)]);
            amp.Add("Bass", "Bass Grit", [("model", 6), ("gain", 8), ("middle", 6), ("cabinet", 4)]);
            amp.Add("Special", "Radio Speaker", [("model", 1), ("gain", 4), ("bass", 1), ("treble", 7), ("cabinet", 1), ("mic", 2)]);

            // ---- GRAINDELAY ----
            var gd = b.Device("graindelay");
            // The Pitch folder presets differ mainly in pitch: 12 here, -12 and 7 below.
            gd.Add("Pitch", "Shimmer Up", [("pitch", 12), ("spray", 30), ("frequency", 20), ("feedback", 0.5), ("mix", 0.4), ("time", 200)]);
            gd.Add("Pitch", "Octave Down", [("pitch", -12), ("spray", 10), ("frequency", 25), ("mix", 0.5)]);
            gd.Add("Pitch", "Fifth Echo", [("pitch", 7), ("time", 300), ("feedback", 0.55), ("mix", 0.35)]);
            gd.Add("Texture", "Granular Cloud", [("spray", 300), ("frequency", 12), ("random_pitch", 0.3), ("feedback", 0.6), ("mix", 0.5)]);
            gd.Add("Texture", "Thickener", [("time", 15), ("spray", 5), ("frequency", 40), ("random_pitch", 0.05), ("mix", 0.5)]);
            // Sets sync 1 and division 0 and gives no time, whereas Shimmer Up and Fifth Echo list
            // time directly.
            gd.Add("Rhythmic", "Glitch Sixteenths", [("sync", 1), ("division", 0), ("spray", 0), ("frequency", 60), ("feedback", 0.4)]);

            // ---- BEATREPEAT ----
            var br = b.Device("beatrepeat");
            br.Add("Fills", "Bar End Stutter", [("interval", 5), ("offset", 12), ("grid", 2), ("gate", 4)]);
            br.Add("Fills", "Tape Stop Fill", [("interval", 5), ("offset", 8), ("grid", 6), ("gate", 8), ("pitch", -24), ("pitch_decay", 0.8), ("mix_mode", 1)]);
            br.Add("Fills", "Pitch Dive", [("grid", 4), ("gate", 8), ("pitch", -12), ("pitch_decay", 0.5), ("decay", 0.2), ("mix_mode", 1)]);
            br.Add("Glitch", "Random Glitch", [("interval", 4), ("offset", 0), ("grid", 1), ("variation", 5), ("variation_type", 4), ("chance", 0.35), ("gate", 4), ("mix_mode", 1)]);
            br.Add("Glitch", "Filtered Rolls", [("grid", 0), ("gate", 4), ("filter_freq", 2500), ("filter_width", 2), ("chance", 0.5), ("mix_mode", 1)]);
            // The only beat repeat preset with mix_mode 2. The others set 1 or leave mix_mode out.
            br.Add("Gate", "Half-Bar Gate", [("interval", 4), ("offset", 0), ("grid", 4), ("gate", 8), ("mix_mode", 2)]);

            // ---- FREQSHIFT ----
            var fs = b.Device("freqshift");
            fs.Add("Shift", "Subtle Detune", [("fine", 1.5), ("wide", 1), ("mix", 0.5)]);
            fs.Add("Shift", "Barber Pole", [("fine", 0.7), ("feedback", 0.6), ("mix", 0.5)]);
            fs.Add("Shift", "Sweep Shift", [("lfo_amount", 300), ("lfo_rate", 0.1), ("mix", 0.5)]);
            fs.Add("Shift", "Alien Voice", [("freq", -150), ("feedback", 0.2)]);
            // Both Ring folder presets set mode 1, while the Shift folder presets leave mode out.
            fs.Add("Ring", "Metallic Ring", [("mode", 1), ("freq", 440), ("mix", 0.6)]);
            fs.Add("Ring", "Robot Ring", [("mode", 1), ("freq", 60), ("drive", 6)]);

            // ---- RESONATORS ----
            var res = b.Device("resonators");
            // ResPartials(4, 7, 12, 16) passes 4 to row 2, 7 to row 3, 12 to row 4 and 16 to row 5
            // through Pitches. The following presets add pairs such as decay, mix and color after
            // the spread.
            res.Add("Chords", "Major Chord", [.. ResPartials(4, 7, 12, 16)]);
            res.Add("Chords", "Minor Chord", [.. ResPartials(3, 7, 12, 15)]);
            res.Add("Chords", "Sus4 Wash", [.. ResPartials(5, 7, 12, 17), ("decay", 0.85), ("mix", 0.4)]);
            res.Add("Drones", "Fifths Drone", [.. ResPartials(7, 12, 19, 24), ("decay", 0.8)]);
            // Row 5 still receives 0 from the ResPartials call, while r5_on is set to 0 in the
            // same list.
            res.Add("Drones", "Bright Octaves", [.. ResPartials(12, 24, -12, 0), ("r5_on", 0), ("color", 0.9)]);
            res.Add("Textures", "Metallic Short", [.. ResPartials(1, 6, 11, 13), ("decay", 0.25), ("color", 1)]);
            // Makes the same ResPartials call as Fifths Drone, then adds base_note 48 and sets its
            // own color and decay.
            res.Add("Textures", "Dark Body", [.. ResPartials(7, 12, 19, 24), ("base_note", 48), ("color", 0.2), ("decay", 0.6)]);

            // ---- VOCODER ----
            var voc = b.Device("vocoder");
            // carrier ranges from 0 to 4 across the vocoder presets, and carrier_note appears only
            // when carrier is 1 or 2.
            voc.Add("Voices", "Classic Robot", [("carrier", 1), ("carrier_note", 48), ("bands", 20), ("unvoiced", 0.3)]);
            voc.Add("Voices", "Choir Chord", [("carrier", 2), ("carrier_note", 48), ("bands", 32), ("release", 120), ("enhance", 1)]);
            voc.Add("Voices", "Talk Box", [("carrier", 3), ("bands", 16), ("bandwidth", 1.5)]);
            voc.Add("Voices", "Low Formant", [("carrier", 1), ("carrier_note", 36), ("formant", -6)]);
            voc.Add("Textures", "Whisper", [("carrier", 0), ("bands", 24), ("attack", 2), ("release", 40)]);
            voc.Add("Textures", "Fine 40 Bands", [("carrier", 1), ("bands", 40), ("bandwidth", 0.7), ("enhance", 1)]);
            // The only preset in the Sidechain folder, and the only one with carrier 4.
            voc.Add("Sidechain", "External Carrier", [("carrier", 4), ("bands", 24), ("unvoiced", 0.1), ("release", 80)]);

            // ---- SPECTRUM ----
            var spec = b.Device("spectrum");
            spec.Add("Views", "Mix Analysis", [("block", 3), ("average", 0.85), ("tilt", 4.5)]);
            spec.Add("Views", "Fast Response", [("block", 0), ("average", 0.3)]);
            spec.Add("Views", "Bars", [("style", 1)]);
            // Flat sets only tilt, at 0, against the 4.5 that Mix Analysis uses.
            spec.Add("Views", "Flat", [("tilt", 0)]);
            spec.Add("Channels", "Sides Only", [("channel", 3)]);

            // ---- TUNER ----
            var tuner = b.Device("tuner");
            // The Reference presets differ only in the reference value: 440, 442 and 432.
            tuner.Add("Reference", "A440", [("reference", 440)]);
            tuner.Add("Reference", "A442 Orchestra", [("reference", 442)]);
            tuner.Add("Reference", "A432", [("reference", 432)]);
            tuner.Add("View", "Strobe", [("view", 1)]);
            // Silent Tuning sets mute 1 and nothing else.
            tuner.Add("View", "Silent Tuning", [("mute", 1)]);

            // ---- FMSYNTH + WAVETABLE ----
            FmPresets(b.Device("fmsynth"));
            // The wavetable entry from b.Device goes to WavetablePresets, in the same way as the
            // fmsynth entry on the line above, instead of receiving inline Add calls here.
            WavetablePresets(b.Device("wavetable"));

            // Upward and downward thresholds, ratios and times, the same on all three bands.
            static (string, double)[] FullUdBands(double aboveThreshold, double aboveRatio, double belowThreshold,
                double belowRatio, double attack, double release)
                => BandDynamics(aboveThreshold, aboveRatio, belowThreshold, belowRatio, attack, release);
            // The pitches of resonator rows 2 to 5.
            static (string, double)[] ResPartials(int ii, int iii, int iv, int v) => Pitches(ii, iii, iv, v);
        }
    }
}
