/*
 * Registers the shipped presets for two devices, a drum rack and a drum synth, through the Builder
 * passed in. DrumKits builds eleven kits in six categories. Each kit gives two kit-level numbers
 * and a list of sixteen KitPad entries, and goes through the local Kit function to AddKit.
 * DrumSynth first adds one preset per entry in DrumSynthLayout.Models. It then adds twelve tuned
 * presets through the local Synth function to AddKick. Each method fetches its device handle once,
 * and its local function captures that handle and passes it by ref to the shared helper.
 */
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>Authoring helper for the shipped starter device presets.</summary>
public static partial class FactoryPresets
{
    // Pad note numbers for the 16-pad layout (the constants in FactoryPresets.cs): toms sit on
    // 5 / 7 / 9, closed hats on 6 / 8; named pads keep the same slot in every kit.

    // Drum-kit pads reference the built-in samples by name.
    private static void DrumKits(Builder b)
    {
        // The rack handle is fetched once from the builder and captured by the local Kit function,
        // so every kit below goes to the same "drumrack" device; because it is passed by ref, any
        // reassignment AddKit makes to it carries over to the next Kit call.
        var rack = b.Device("drumrack");

        // Drum Machine — the core electronic kit. Crisp, quick decays.
        Kit("Drum Machine", "Boom Machine", 0.25, 0.1,
            new KitPad(Kick, "Long Kick", 0.36, 0.14, 0.32, 1.0, 0.0, 0),
            new KitPad(Rim, "Rim Shot", 0.28, 0.62, 0.10, -7.0, 0.0, 0),
            new KitPad(Snare, "Body Snare", 0.26, 0.42, 0.50, -1.5, 0.0, 1),
            new KitPad(Clap, "Hand Clap", 0.33, 0.42, 0.50, -4.0, 0.0, 0),
            new KitPad(4, "Clave", 0.30, 0.30, 0.15, -3.0, 0.0, 0),
            new KitPad(5, "Low Tom", 0.44, 0.08, 0.30, -3.0, -0.2, 0),
            new KitPad(6, "Metal Closed", 0.22, 0.52, 0.6, 4.5, 0.08, 0),
            new KitPad(7, "Mid Tom", 0.42, 0.08, 0.30, -3.0, 0.0, 0),
            new KitPad(8, "Metal Closed", 0.10, 0.42, 0.6, 3.0, 0.08, 0),
            new KitPad(9, "High Tom", 0.40, 0.08, 0.30, -3.0, 0.2, 0),
            new KitPad(OpenHat, "Metal Open", 0.40, 0.52, 0.6, 1.0, 0.08, 0),
            new KitPad(11, "Conga", 0.34, 0.22, 0.12, -7.5, 0.25, -3),
            new KitPad(PercB, "Conga", 0.30, 0.22, 0.12, -7.5, 0.32, 3),
            new KitPad(Crash, "Crash", 0.30, 0.42, 0.45, -4.0, -0.15, 0),
            new KitPad(PercC, "Shaker", 0.20, 0.6, 0.15, -2.5, 0.2, 0),
            new KitPad(Ride, "Ride", 0.30, 0.45, 0.20, -4.5, -0.12, 0));

        // Second kit in the "Drum Machine" category; two presets share a category by repeating the
        // same category string. Pad 4 holds "Noise Snare" here but "Clave" in Boom Machine, so the
        // numbered slots do not tie a slot to a sample.
        Kit("Drum Machine", "Punch Machine", 0.20, 0.15,
            new KitPad(Kick, "Hard Kick", 0.27, 0.3, 0.42, 0.0, 0.0, 0),
            new KitPad(Rim, "Rim Shot", 0.25, 0.72, 0.18, -7.5, 0.0, 0),
            new KitPad(Snare, "Bright Snare", 0.30, 0.50, 0.58, -2.0, 0.0, -1),
            new KitPad(Clap, "Hand Clap", 0.28, 0.58, 0.42, -2.5, 0.0, 0),
            new KitPad(4, "Noise Snare", 0.20, 0.6, 0.35, -6.5, 0.0, 0),
            new KitPad(5, "Low Tom", 0.36, 0.22, 0.55, -3.0, -0.22, 0),
            new KitPad(6, "Metal Closed", 0.27, 0.62, 0.5, 3.5, 0.1, 0),
            new KitPad(7, "Mid Tom", 0.34, 0.22, 0.55, -3.0, -0.02, 0),
            new KitPad(8, "Metal Closed", 0.12, 0.55, 0.5, 1.0, 0.1, 0),
            new KitPad(9, "High Tom", 0.32, 0.22, 0.55, -3.0, 0.18, 0),
            new KitPad(OpenHat, "Metal Open", 0.30, 0.62, 0.5, -0.5, 0.1, 0),
            new KitPad(11, "Wood Block", 0.30, 0.4, 0.25, -8.5, 0.25, 0),
            new KitPad(PercB, "Cow Bell", 0.26, 0.50, 0.42, -7.5, -0.2, 0),
            new KitPad(Crash, "Crash", 0.26, 0.58, 0.55, -4.0, -0.18, 0),
            new KitPad(PercC, "Shaker", 0.14, 0.7, 0.3, 1.0, 0.22, 0),
            new KitPad(Ride, "Ride", 0.34, 0.6, 0.3, -5.5, 0.18, 0));

        // The two kit-level numbers are 0.15 and 0.0. The three "Skin Tom" pads on 5, 7 and 9
        // share one sample and differ in the sixth argument (-0.3, 0.0, 0.3) and the last integer
        // (-5, 0, 5). The "Tine" pads use 12 and -12 for that integer. The Rim pad holds "Clave",
        // so a named pad constant does not fix which sample it plays.
        Kit("Electronic", "Zap Electro", 0.15, 0.0,
            new KitPad(Kick, "Tone Kick", 0.22, 0.25, 0.42, 0.0, 0.0, 1),
            new KitPad(Rim, "Clave", 0.26, 0.5, 0.05, -5.5, 0.0, 0),
            new KitPad(Snare, "Noise Snare", 0.22, 0.72, 0.5, -3.5, 0.0, 0),
            new KitPad(Clap, "Finger Snap", 0.30, 0.70, 0.75, -3.0, 0.0, 0),
            new KitPad(4, "Tine", 0.10, 0.8, 0.85, -3.0, -0.2, 12),
            new KitPad(5, "Skin Tom", 0.25, 0.3, 0.1, -3.0, -0.3, -5),
            new KitPad(6, "Tone Hat", 0.20, 0.62, 0.35, -1.0, 0.12, 0),
            new KitPad(7, "Skin Tom", 0.25, 0.3, 0.1, -3.0, 0.0, 0),
            new KitPad(8, "Tone Hat", 0.08, 0.50, 0.35, -3.0, 0.12, 0),
            new KitPad(9, "Skin Tom", 0.25, 0.3, 0.1, -3.0, 0.3, 5),
            new KitPad(OpenHat, "Metal Open", 0.18, 0.75, 0.6, 2.0, 0.12, 0),
            new KitPad(11, "Agogo", 0.14, 0.7, 0.8, -6.5, 0.3, 0),
            new KitPad(PercB, "Tine", 0.08, 0.30, 0.6, -6.5, -0.3, -12),
            new KitPad(Crash, "Trash", 0.24, 0.55, 0.3, -3.5, -0.15, 0),
            new KitPad(PercC, "Triangle", 0.25, 0.5, 0.6, -11.0, 0.25, 0),
            new KitPad(Ride, "Ride", 0.20, 0.75, 0.55, -9.0, 0.2, 0));

        // Both kit-level values are moderate here (0.30 and 0.2). The closed-hat slots 6 and 8
        // both use "Air Closed", with the first number dropping from 0.10 to 0.03 on pad 8.
        Kit("Electronic", "Click Minimal", 0.30, 0.2,
            new KitPad(Kick, "Round Kick", 0.18, 0.12, 0.22, 0.0, 0.0, 2),
            new KitPad(Rim, "Side Stick", 0.12, 0.6, 0.2, -5.5, 0.0, 0),
            new KitPad(Snare, "Noise Snare", 0.12, 0.45, 0.65, -3.5, 0.0, 0),
            new KitPad(Clap, "Finger Snap", 0.20, 0.55, 0.55, -2.0, 0.0, 0),
            new KitPad(4, "Rim Shot", 0.10, 0.8, 0.05, -4.0, 0.15, 0),
            new KitPad(5, "Low Tom", 0.14, 0.12, 0.12, -3.0, -0.25, 0),
            new KitPad(6, "Air Closed", 0.10, 0.75, 0.2, -1.5, 0.1, 0),
            new KitPad(7, "Mid Tom", 0.14, 0.12, 0.12, -2.5, 0.05, 0),
            new KitPad(8, "Air Closed", 0.03, 0.85, 0.2, -5.5, 0.1, 0),
            new KitPad(9, "High Tom", 0.14, 0.12, 0.12, -3.0, 0.28, 0),
            new KitPad(OpenHat, "Air Open", 0.18, 0.75, 0.2, -5.0, 0.1, 0),
            new KitPad(11, "Wood Block", 0.20, 0.3, 0.55, -7.0, -0.3, 0),
            new KitPad(PercB, "Clave", 0.20, 0.20, 0.6, -7.0, 0.3, 0),
            new KitPad(Crash, "Crash", 0.10, 0.70, 0.3, -2.0, -0.2, 0),
            new KitPad(PercC, "Shaker", 0.06, 0.8, 0.1, 2.5, 0.25, 0),
            new KitPad(Ride, "Ride", 0.10, 0.8, 0.1, -1.5, 0.2, 0));

        // Acoustic feel: rooms, longer tails.
        Kit("Acoustic", "Studio Drums", 0.60, 0.55,
            new KitPad(Kick, "Round Kick", 0.26, 0.08, 0.42, 0.0, 0.0, 0),
            new KitPad(Rim, "Side Stick", 0.30, 0.45, 0.45, -6.0, -0.05, 0),
            new KitPad(Snare, "Body Snare", 0.36, 0.32, 0.44, -1.5, -0.05, -1),
            new KitPad(Clap, "Hand Clap", 0.24, 0.30, 0.6, -7.5, 0.12, 0),
            new KitPad(4, "Deep Snare", 0.26, 0.25, 0.2, -5.0, -0.05, 0),
            new KitPad(5, "Low Tom", 0.34, 0.55, 0.12, -3.5, 0.38, 0),
            new KitPad(6, "Air Closed", 0.32, 0.45, 0.45, -4.0, -0.3, 0),
            new KitPad(7, "Mid Tom", 0.32, 0.55, 0.12, -3.0, 0.08, 0),
            new KitPad(8, "Air Closed", 0.14, 0.32, 0.45, -4.0, -0.3, 0),
            new KitPad(9, "High Tom", 0.30, 0.55, 0.12, -3.0, -0.16, 0),
            new KitPad(OpenHat, "Air Open", 0.42, 0.45, 0.45, -4.5, -0.3, 0),
            new KitPad(11, "Shaker", 0.28, 0.45, 0.85, 1.0, 0.3, 0),
            new KitPad(PercB, "Cow Bell", 0.18, 0.28, 0.35, -6.5, -0.25, -2),
            new KitPad(Crash, "Crash", 0.36, 0.38, 0.4, -4.0, -0.38, 0),
            new KitPad(PercC, "Wood Block", 0.30, 0.30, 0.4, -9.5, 0.2, -4),
            new KitPad(Ride, "Ride", 0.34, 0.32, 0.3, -7.0, 0.38, 0));

        // The kit-level values 0.70 and 0.65 are the largest of all eleven kits. Three Skin Tom
        // pads again share one sample and are set apart by the last integer (-7, -2, 3).
        Kit("Acoustic", "Brush Room", 0.70, 0.65,
            new KitPad(Kick, "Round Kick", 0.20, 0.02, 0.06, -2.0, 0.0, -2),
            new KitPad(Rim, "Side Stick", 0.26, 0.28, 0.6, -6.0, -0.05, 0),
            new KitPad(Snare, "Noise Snare", 0.42, 0.18, 0.12, -1.0, -0.05, 0),
            new KitPad(Clap, "Finger Snap", 0.26, 0.3, 0.35, -1.0, 0.15, 0),
            new KitPad(4, "Noise Snare", 0.20, 0.12, 0.25, -4.5, -0.05, 0),
            new KitPad(5, "Skin Tom", 0.42, 0.25, 0.35, -3.5, 0.38, -7),
            new KitPad(6, "Air Closed", 0.42, 0.25, 0.12, -2.5, -0.3, 0),
            new KitPad(7, "Skin Tom", 0.40, 0.25, 0.35, -3.0, 0.08, -2),
            new KitPad(8, "Air Closed", 0.26, 0.18, 0.1, -4.0, -0.3, 0),
            new KitPad(9, "Skin Tom", 0.38, 0.25, 0.35, -3.0, -0.16, 3),
            new KitPad(OpenHat, "Air Open", 0.34, 0.25, 0.12, -4.5, -0.3, 0),
            new KitPad(11, "Shaker", 0.42, 0.25, 0.3, -4.0, 0.3, 0),
            new KitPad(PercB, "Bongo", 0.34, 0.15, 0.08, -7.0, -0.28, 0),
            new KitPad(Crash, "Crash", 0.42, 0.12, 0.3, -4.5, -0.38, 0),
            new KitPad(PercC, "Triangle", 0.32, 0.25, 0.25, -9.5, 0.25, 0),
            new KitPad(Ride, "Ride", 0.48, 0.10, 0.18, -5.5, 0.38, 0));

        // Hard-driven industrial kick with metallic hats.
        Kit("Industrial", "Steel Foundry", 0.15, -0.2,
            new KitPad(Kick, "Dirt Kick", 0.30, 0.28, 0.72, 0.0, 0.0, -1),
            new KitPad(Rim, "Rim Shot", 0.34, 0.90, 0.55, -7.5, 0.0, 0),
            new KitPad(Snare, "Noise Snare", 0.38, 0.62, 0.3, -3.5, 0.0, 0),
            new KitPad(Clap, "Big Clap", 0.36, 0.55, 0.85, -4.0, 0.0, 0),
            new KitPad(4, "Deep Snare", 0.30, 0.75, 0.85, -5.5, 0.0, 2),
            new KitPad(5, "Skin Tom", 0.30, 0.75, 0.85, -4.0, -0.3, -9),
            new KitPad(6, "Metal Closed", 0.30, 0.85, 0.8, 10.0, 0.12, 0),
            new KitPad(7, "Skin Tom", 0.28, 0.75, 0.85, -3.5, 0.0, -3),
            new KitPad(8, "Metal Closed", 0.14, 0.7, 0.8, 8.5, 0.12, 0),
            new KitPad(9, "Skin Tom", 0.26, 0.75, 0.85, -3.5, 0.3, 3),
            new KitPad(OpenHat, "Metal Open", 0.32, 0.85, 0.8, 7.0, 0.12, 0),
            new KitPad(11, "Agogo", 0.22, 0.85, 1.0, -6.5, -0.4, -5),
            new KitPad(PercB, "Cow Bell", 0.30, 0.75, 0.95, -7.0, 0.4, -6),
            new KitPad(Crash, "Trash", 0.46, 0.30, 0.85, -7.0, -0.2, 0),
            new KitPad(PercC, "Trash", 0.16, 0.8, 0.5, -6.0, 0.3, 5),
            new KitPad(Ride, "Trash", 0.28, 0.75, 0.2, -5.0, 0.2, -3));

        // Psytrance pad map: syncopated and aggressive.
        Kit("Psychedelic Trance", "Rolling Full-On", 0.12, 0.0,
            new KitPad(Kick, "Hard Kick", 0.14, 0.34, 0.5, 0.0, 0.0, -4),
            new KitPad(Rim, "Rim Shot", 0.20, 0.85, 0.12, -7.0, 0.1, 0),
            new KitPad(Snare, "Bright Snare", 0.22, 0.70, 0.68, -2.0, 0.0, 2),
            new KitPad(Clap, "Hand Clap", 0.22, 0.72, 0.32, -4.5, 0.0, 0),
            new KitPad(4, "Noise Snare", 0.14, 0.80, 0.55, -7.0, 0.0, 0),
            new KitPad(5, "Low Tom", 0.24, 0.1, 0.85, -2.5, -0.3, 0),
            new KitPad(6, "Tone Hat", 0.15, 0.68, 0.38, -2.5, 0.15, 0),
            new KitPad(7, "Mid Tom", 0.24, 0.1, 0.85, -3.0, 0.3, 0),
            new KitPad(8, "Metal Closed", 0.12, 0.8, 0.42, 1.0, -0.15, 0),
            new KitPad(9, "High Tom", 0.24, 0.1, 0.85, -3.0, 0.0, 0),
            new KitPad(OpenHat, "Metal Open", 0.22, 0.8, 0.42, -1.0, 0.15, 0),
            new KitPad(11, "Tine", 0.08, 0.85, 0.9, -7.0, -0.35, 12),
            new KitPad(PercB, "Agogo", 0.10, 0.8, 0.7, -7.0, 0.35, 7),
            new KitPad(Crash, "Crash", 0.24, 0.80, 0.7, -3.0, -0.15, 0),
            new KitPad(PercC, "Shaker", 0.08, 0.85, 0.15, 2.0, 0.25, 0),
            new KitPad(Ride, "Ride", 0.14, 0.85, 0.08, -2.0, 0.2, 0));

        // Shares the first kit-level value 0.12 with Rolling Full-On, the lowest in the file. Its
        // Ride pad is given the "Crash" sample, so two pads in this kit (Crash uses "Trash") do
        // not play what their constant names. The Steel Foundry kit above is the only one with a
        // negative second kit-level value (-0.2).
        Kit("Psychedelic Trance", "Night Forest", 0.12, 0.05,
            new KitPad(Kick, "Dirt Kick", 0.13, 0.2, 0.32, 0.0, 0.0, -3),
            new KitPad(Rim, "Clave", 0.10, 0.10, 0.9, -6.0, -0.25, 0),
            new KitPad(Snare, "Deep Snare", 0.18, 0.55, 0.85, -1.5, 0.0, 2),
            new KitPad(Clap, "Big Clap", 0.14, 0.45, 0.3, -1.5, 0.0, 0),
            new KitPad(4, "Noise Snare", 0.10, 0.55, 0.85, -5.0, 0.15, 0),
            new KitPad(5, "Skin Tom", 0.20, 0.15, 0.6, -3.0, -0.32, -8),
            new KitPad(6, "Air Closed", 0.12, 0.88, 0.5, -4.0, 0.15, 0),
            new KitPad(7, "Skin Tom", 0.18, 0.15, 0.6, -3.0, 0.32, -3),
            new KitPad(8, "Tone Hat", 0.06, 0.8, 0.75, -3.0, -0.18, 0),
            new KitPad(9, "Skin Tom", 0.16, 0.15, 0.6, -3.0, 0.0, 3),
            new KitPad(OpenHat, "Air Open", 0.20, 0.88, 0.5, -4.5, 0.15, 0),
            new KitPad(11, "Wood Block", 0.06, 0.80, 0.9, -7.0, -0.4, -7),
            new KitPad(PercB, "Tine", 0.05, 0.9, 0.75, -6.5, 0.4, 5),
            new KitPad(Crash, "Trash", 0.22, 0.2, 0.55, -5.0, -0.2, -5),
            new KitPad(PercC, "Shaker", 0.14, 0.45, 0.65, 1.5, 0.25, 0),
            new KitPad(Ride, "Crash", 0.10, 0.9, 0.9, -4.5, 0.2, 0));

        // Lo-fi warmth — rounder, dusty, soft highs.
        Kit("Lo-Fi", "Dusty Tape", 0.40, 0.3,
            new KitPad(Kick, "Round Kick", 0.24, 0.02, 0.05, 0.0, 0.0, -1),
            new KitPad(Rim, "Side Stick", 0.22, 0.1, 0.35, -5.5, 0.0, 0),
            new KitPad(Snare, "Deep Snare", 0.26, 0.05, 0.3, -1.5, 0.0, 3),
            new KitPad(Clap, "Finger Snap", 0.20, 0.05, 0.3, 1.0, 0.1, 0),
            new KitPad(4, "Noise Snare", 0.16, 0.0, 0.1, -3.5, 0.0, 0),
            new KitPad(5, "Skin Tom", 0.22, 0.05, 0.1, -3.0, -0.2, -5),
            new KitPad(6, "Air Closed", 0.24, 0.05, 0.05, -3.0, 0.08, 0),
            new KitPad(7, "Skin Tom", 0.22, 0.05, 0.1, -3.0, 0.0, 0),
            new KitPad(8, "Air Closed", 0.12, 0.0, 0.05, -5.0, 0.08, 0),
            new KitPad(9, "Skin Tom", 0.22, 0.05, 0.1, -3.0, 0.2, 5),
            new KitPad(OpenHat, "Air Open", 0.22, 0.05, 0.05, -3.0, 0.08, 0),
            new KitPad(11, "Bongo", 0.26, 0.05, 0.05, -6.5, 0.25, -5),
            new KitPad(PercB, "Conga", 0.24, 0.05, 0.05, -6.5, -0.25, -7),
            new KitPad(Crash, "Crash", 0.12, 0.0, 0.15, -4.5, -0.15, 0),
            new KitPad(PercC, "Shaker", 0.22, 0.0, 0.25, -4.0, 0.2, 0),
            new KitPad(Ride, "Ride", 0.12, 0.0, 0.1, -4.0, 0.15, 0));

        // Last kit, second in "Lo-Fi". PercB plays "Tine" with -12 as the last integer, the same
        // magnitude as the Tine pads in Zap Electro. The toms on 5, 7 and 9 all use -3 there.
        Kit("Lo-Fi", "Cassette Hop", 0.35, 0.35,
            new KitPad(Kick, "Tone Kick", 0.28, 0.0, 0.12, 0.0, 0.0, -2),
            new KitPad(Rim, "Rim Shot", 0.24, 0.2, 0.15, -5.0, 0.0, 0),
            new KitPad(Snare, "Body Snare", 0.30, 0.1, 0.7, -1.5, 0.0, -2),
            new KitPad(Clap, "Hand Clap", 0.22, 0.12, 0.65, 1.0, 0.0, 0),
            new KitPad(4, "Noise Snare", 0.28, 0.05, 0.05, -4.0, 0.05, 0),
            new KitPad(5, "Low Tom", 0.26, 0.2, 0.1, -3.0, -0.2, -3),
            new KitPad(6, "Metal Closed", 0.30, 0.05, 0.25, -1.5, 0.1, 0),
            new KitPad(7, "Mid Tom", 0.26, 0.2, 0.1, -3.0, 0.0, -3),
            new KitPad(8, "Metal Closed", 0.16, 0.0, 0.25, -3.5, 0.1, 0),
            new KitPad(9, "High Tom", 0.26, 0.2, 0.1, -3.0, 0.2, -3),
            new KitPad(OpenHat, "Metal Open", 0.22, 0.05, 0.25, -4.0, 0.1, 0),
            new KitPad(11, "Conga", 0.26, 0.1, 0.05, -7.0, 0.3, 2),
            new KitPad(PercB, "Tine", 0.20, 0.0, 0.05, -7.0, -0.3, -12),
            new KitPad(Crash, "Crash", 0.14, 0.05, 0.2, -3.0, -0.2, 0),
            new KitPad(PercC, "Shaker", 0.30, 0.1, 0.55, -4.5, 0.25, 0),
            new KitPad(Ride, "Ride", 0.16, 0.05, 0.2, -4.5, 0.2, 0));

        // Shortens each kit call to category, name, the two kit-level numbers and the pads, and
        // adds the captured rack. The params array means each kit's pad list arrives as one array
        // in the order written; a call with no pads would pass an empty array. Across this file
        // velVolume runs from 0.12 to 0.70 and velTimbre from -0.2 to 0.65; Kit passes both
        // through unchanged.
        void Kit(string category, string name, double velVolume, double velTimbre, params KitPad[] pads)
            => AddKit(category, name, velVolume, velTimbre, pads, ref rack);
    }

    /// <summary>
    /// Fills the drum synth device in two passes. The first is a generic preset per layout model;
    /// the second is a set of named presets that each pick a model by name and give decay, color,
    /// amount and transpose.
    /// </summary>
    private static void DrumSynth(Builder b)
    {
        // Handle captured by the local Synth function and passed by ref to AddKick, so every tuned
        // preset below lands on this same device.
        var d = b.Device("drumsynth");
        // Each model yields one preset whose category comes from KindName of its Kind and whose
        // name is the model's own. It carries three named parameter pairs: model takes the model's
        // Index, amount and color take the model's own values. These are added before any tuned
        // preset.
        foreach (var m in DrumSynthLayout.Models)
            d.Add(DrumSynthLayout.KindName(m.Kind), m.Name, ("model", m.Index), ("amount", m.Amount), ("color", m.Color));

        // Traced through Synth, this becomes AddKick("Kick", "Tight Punch Kick", "Hard Kick",
        // 0.18, 0.55, 0.55, ref d, 0.0). The model is picked by a name string, here the same
        // string the drum kits use for a sample, rather than by the index the loop above uses.
        Synth("Kick", "Tight Punch Kick", "Hard Kick", 0.18, 0.55, 0.55, 0.0);
        // The only kick with a nonzero transpose (-2.0). Its decay 0.45 is the longest of the
        // three kicks.
        Synth("Kick", "Boom Sub", "Long Kick", 0.45, 0.2, 0.3, -2.0);
        Synth("Kick", "Crushed Kick", "Dirt Kick", 0.25, 0.3, 0.8, 0.0);
        // Snares use transposes +1.0 and -1.0 on either side of zero, and the brighter one is
        // given the higher color (0.70 vs 0.30).
        Synth("Snare", "Crack Snare", "Bright Snare", 0.20, 0.70, 0.75, 1.0);
        Synth("Snare", "Fat Backbeat", "Deep Snare", 0.40, 0.30, 0.55, -1.0);
        // The two hats differ mostly in decay (0.12 vs 0.45) and amount (0.70 vs 0.15). The model
        // names "Metal Closed" and "Air Open" match the kit samples on the hat pads.
        Synth("Hat", "Tick Hat", "Metal Closed", 0.12, 0.75, 0.70, 0.0);
        Synth("Hat", "Sizzle Open", "Air Open", 0.45, 0.70, 0.15, 0.0);
        // The two claps share the "Clap" category; Hall Clap has the higher decay and amount of
        // the pair.
        Synth("Clap", "Wide Clap", "Hand Clap", 0.35, 0.50, 0.85, 0.0);
        Synth("Clap", "Hall Clap", "Big Clap", 0.40, 0.30, 0.90, 0.0);
        // Transpose 5.0 is the largest shift among the tuned presets; the others sit between -3.0
        // and 1.0.
        Synth("Percussion", "High Conga Slap", "Conga", 0.25, 0.55, 0.65, 5.0);
        Synth("Cymbal", "Short Crash", "Crash", 0.12, 0.60, 0.60, 0.0);
        // Last preset added. "Bell" and "Cymbal" each hold a single entry, and this one uses the
        // lowest transpose, -3.0.
        Synth("Bell", "Dull Cow Bell", "Cow Bell", 0.20, 0.20, 0.30, -3.0);

        // Keeps the call sites short by capturing d and reordering the arguments: Synth takes
        // transpose last, and the wrapper hands it to AddKick after ref d.
        void Synth(string category, string name, string model, double decay, double color, double amount, double transpose)
            => AddKick(category, name, model, decay, color, amount, ref d, transpose);
    }
}
