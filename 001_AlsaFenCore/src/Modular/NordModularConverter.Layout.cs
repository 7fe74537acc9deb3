/*
 * Positions converted modules on a canvas and holds the lookup tables that map Nord Modular and G2
 * module ids to names and parameter counts. Layout stacks modules top to bottom using a height
 * estimate from parameter and port counts, handling area 1 before area 0 so each area's block sits
 * below the previous one. Within an area, modules from groups without a patch module go in a lane
 * at the far left, and the rest go in lanes ordered by patch column. Place writes each position
 * back into _modules, where module ids are 1-based.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlsaFen.Core.Modular;

/// <summary>Converts Nord Modular (G1) and Nord Modular G2 patches into modular patches.</summary>
internal sealed partial class NordModularConverter
{
    // ---- layout: modules laid out by signal flow ----

    private void Layout()
    {
        // DocV is the fixed part of a module's height, Row the height added per row of three
        // parameters, and Lane the horizontal spacing between patch-column lanes.
        const double DocV = 34, Row = 58, Lane = 250;
        // Height takes whichever is taller, the parameter rows or the ports at 17 per port on the
        // busier side, and adds the fixed parts. For example, 7 parameters, 2 inputs and 1 output
        // give ceil(7/3)=3 rows, so 174; ports give 34; the height is 34+174+10=218.
        double Height(ModularModule o)
            => DocV + Math.Max(Math.Ceiling(o.Spec.Params.Count / 3d) * Row,
                   Math.Max(o.Spec.Inputs.Count, o.Spec.Outputs.Count) * 17) + 10;
        // Running vertical offset: each area starts 80 below the lowest point reached by the
        // previous area.
        var top = 40d;
        // Area 1 is laid out first, so it ends up above area 0 on the canvas.
        foreach (var area in new[] { 1, 0 })            // area 1 before area 0
        {
            // Starting bottom at top keeps an empty area from moving the next area upward.
            var bottom = top;
            // modules outside any patch column first, in the leftmost lane
            var strip = _groups.Where(g => g.Key.Area == area && g.Key.Module == null).SelectMany(g => g.Value).ToList();
            // This value is the vertical position of the left strip; it is passed as Y to Place.
            var x = top;
            foreach (var m in strip)
            {
                // The strip uses x = 30, which is the lane left of patch column 0.
                Place(m, 30, x);
                // Each module is followed by a 14-unit gap so stacked modules do not touch.
                x += Height(_modules[m - 1]) + 14;
            }
            // Bottom tracks the lowest point reached by the strip and by every column in this
            // area.
            bottom = Math.Max(bottom, x);
            // the rest flows from the left: earlier patch columns left of later ones
            foreach (var column in _groups.Where(g => g.Key.Area == area && g.Key.Module != null)
                .GroupBy(g => g.Key.Module.Col).OrderBy(c => c.Key))
            {
                // Each column restarts at the area's top, so columns sit side by side.
                var y = top;
                foreach (var g in column.OrderBy(g => g.Key.Module.Row).ThenBy(g => g.Key.Module.Index))
                {
                    // A module with patch Row 2 aims for top+36, but Max keeps it below anything
                    // already stacked in this column, so modules never overlap.
                    y = Math.Max(y, top + g.Key.Module.Row * 18);   // same patch row → same blocks row
                    foreach (var id in g.Value)
                    {
                        // Column 0 goes to x = 280, column 1 to x = 530, and so on, one Lane
                        // apart.
                        Place(id, 30 + (column.Key + 1) * Lane, y);
                        y += Height(_modules[id - 1]) + 14;
                    }
                }
                // The column's final y includes the trailing 14 gap, which becomes part of the
                // spacing before the next area.
                bottom = Math.Max(bottom, y);
            }
            // 80 units separate the areas vertically.
            top = bottom + 80;
        }
    }

    /// <summary>
    /// Records are replaced by a copy made with `with`, rather than changed in place. Coordinates
    /// are rounded to whole numbers, with midpoints going to the even value under Math.Round's
    /// default.
    /// </summary>
    private void Place(int id, double x, double y)
        => _modules[id - 1] = _modules[id - 1] with { X = Math.Round(x), Y = Math.Round(y) };

    // G2 module ids → names
    private static readonly Dictionary<int, string> G2Names = new()
    {
        [1] = "Keyboard", [4] = "2-Out", [7] = "OscB", [9] = "OscC", [12] = "Reverb",
        [18] = "X-Fade", [19] = "Mix4-1B", [20] = "EnvADSR", [26] = "LfoA", [27] = "OscMaster",
        [28] = "Saturate", [29] = "MetNoise", [31] = "Noise", [33] = "Eq3band", [38] = "Pulse",
        [42] = "Delay", [43] = "Constant", [46] = "EnvAHD", [47] = "Pan", [48] = "MixStereo",
        [49] = "FltMulti", [51] = "FltNord", [52] = "EnvMulti", [54] = "FltStatic", [55] = "EnvD",
        [58] = "DrumSynth", [61] = "Clip", [62] = "Overdrive", [66] = "Mix2-1B", [68] = "ClkGen",
        [69] = "ClkDiv", [71] = "EnvFollow", [81] = "LevAmp", [84] = "EnvADR", [87] = "FltLP",
        [92] = "FltClassic", [96] = "OscD", [97] = "OscA", [98] = "FreqShift", [103] = "EqPeak",
        [116] = "Mix8-1A", [117] = "LevMod", [118] = "Digitizer", [119] = "EnvADDSR", [121] = "SeqNote",
        [123] = "Mix4-1C", [127] = "Fx-In", [134] = "FltHP", [143] = "NoteSend", [144] = "SeqEvent",
        [146] = "SeqLev", [148] = "NoteRcv", [150] = "Compress", [157] = "LevConv", [162] = "FltComb",
        [163] = "OscShpA", [164] = "OscDual", [169] = "ModAHD", [170] = "2-In", [172] = "DlySingleA",
        [182] = "DlyStereo", [183] = "OscPM", [185] = "Mix1-1S", [190] = "LfoB", [194] = "Mix2-1A",
        [199] = "MonoKey", [204] = "RndClkA", [208] = "RndPattern"
    };

    // G2 module ids → parameter counts
    private static readonly Dictionary<int, int> G2ParamCounts = new()
    {
        [1] = 0, [4] = 3, [7] = 11, [9] = 8, [12] = 4, [18] = 3, [19] = 5, [20] = 8, [26] = 8,
        [27] = 5, [28] = 4, [29] = 5, [31] = 2, [33] = 8, [38] = 3, [42] = 3, [43] = 2, [46] = 7,
        [47] = 3, [48] = 13, [49] = 7, [51] = 10, [52] = 13, [54] = 5, [55] = 2, [58] = 16,
        [61] = 4, [62] = 5, [66] = 5, [68] = 5, [69] = 1, [71] = 2, [81] = 2, [84] = 8, [87] = 4,
        [92] = 6, [96] = 5, [97] = 7, [98] = 4, [103] = 5, [116] = 1, [117] = 2, [118] = 4,
        [119] = 11, [121] = 37, [123] = 10, [127] = 3, [134] = 4, [143] = 3, [144] = 36, [146] = 38,
        [148] = 2, [150] = 7, [157] = 2, [162] = 8, [163] = 11, [164] = 14, [169] = 8, [170] = 3,
        [172] = 1, [182] = 11, [183] = 7, [185] = 3, [190] = 10, [194] = 5, [199] = 1, [204] = 5,
        [208] = 7
    };

    // NoteSend (143)
    private static readonly HashSet<int> G2Unsupported = new() { 143 };

    /// <summary>
    /// Maps G1 module type ids to display names. Ids that are not listed, such as 6 or 41, have no
    /// entry.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [1] = "Keyboard", [2] = "AudioIn", [3] = "4 Outputs", [4] = "2 Outputs", [5] = "1 Output",
        [7] = "OscA", [8] = "OscB", [9] = "OscC", [10] = "OscSlvB", [11] = "OscSlvC", [12] = "OscSlvD",
        [13] = "OscSlvE", [14] = "OscSlvA", [15] = "NoteSeqA", [16] = "PortamentoB", [17] = "EventSeq",
        [18] = "X-Fade", [19] = "Mixer (3)", [20] = "ADSR-Env", [21] = "Compressor", [22] = "PartialGen",
        [23] = "Mod-Env", [24] = "LFOA", [25] = "LFOB", [26] = "LFOC", [27] = "LFOSlvB",
        [28] = "LFOSlvC", [29] = "LFOSlvD", [30] = "LFOSlvE", [31] = "Noise", [32] = "Filter Bank",
        [33] = "ClkRndGen", [34] = "RndStepGen", [35] = "RndPulsGen", [36] = "PosEdgeDly",
        [37] = "LogicDelay", [38] = "Pulse", [39] = "Smooth", [40] = "Mixer (8)", [43] = "Constant",
        [44] = "GainControl", [45] = "VocalFilter", [46] = "AHD-Env", [47] = "Pan", [48] = "PortamentoA",
        [49] = "FilterD", [50] = "FilterC", [51] = "FilterE", [52] = "Multi-Env", [53] = "Sample&Hold",
        [54] = "Quantizer", [57] = "InvLevShift", [58] = "DrumSynth", [59] = "CompareLev", [61] = "Clip",
        [62] = "Overdrive", [63] = "KbdPatch", [64] = "NegEdgeDly", [65] = "MIDIGlobal",
        [66] = "ControlMixer", [67] = "NoteDetect", [68] = "ClkGen", [69] = "ClkDiv", [70] = "LogicInv",
        [71] = "EnvFollower", [72] = "NoteScaler", [73] = "LogicProc", [74] = "WaveWrap", [75] = "NoteQuant",
        [76] = "OnOff", [77] = "ClkDivFix", [78] = "Delay", [79] = "4-1Switch", [80] = "LFOSlvA",
        [81] = "Amplifier", [82] = "Diode", [83] = "Shaper", [84] = "AD-Env", [85] = "OscSlvFM",
        [86] = "FilterA", [87] = "FilterB", [88] = "1-4Switch", [89] = "CompareAB", [90] = "NoteSeqB",
        [91] = "CtrlSeq", [92] = "FilterF", [94] = "StereoChorus", [95] = "PercOsc", [96] = "FormantOsc",
        [97] = "MasterOsc", [98] = "KeyQuant", [99] = "PatternGen", [100] = "KeybSplit", [102] = "Phaser",
        [103] = "EqMid", [104] = "EqShelving", [105] = "Expander", [106] = "OscSineBank",
        [107] = "SpectralOsc", [108] = "Vocoder", [110] = "RandomGen", [111] = "LevMult", [112] = "LevAdd",
        [113] = "1to2Fade", [114] = "2to1Fade", [115] = "NoteVelScal", [117] = "RingMod",
        [118] = "Digitizer", [127] = "PolyAreaIn"
    };

    private static readonly HashSet<int> Unsupported = new();

    private readonly record struct Target(int Module, int Port, double Gain, Domain Domain);

    private readonly record struct Source(int Module, int Port, double Factor, Domain Domain);

    /// <summary>
    /// Convert maps an integer value to the double used for the named parameter on the given
    /// module.
    /// </summary>
    private sealed record Link(int Module, string Param, Func<int, double> Convert);

    private readonly partial record struct Key(int Area, int Module, int Connector);
}
