/*
 * Static choice tables for the preferences window, plus a formatter for parameter counts. It
 * covers sidebar category icons, follow and takeover modes, waveform colours, buffer sizes,
 * quantization and record lengths, scale steps, thread counts and wand modes.
 */
namespace AlsaFen.App.Views;

using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Core.Generators.WandAi;
using Controls;

/// <summary>
/// The preferences window with a category sidebar and a page
/// for every capability: interface, audio engine, MIDI, plug-ins, files and backup,
/// recording/DJ/launch, external control, MIDI remote, magic wand, and about.
/// </summary>
public partial class PreferencesWindow : Window
{
    /// <summary>
    /// Keys are matched exactly and case-sensitively against category names, because the default
    /// string comparer is used.
    /// </summary>
    private static readonly Dictionary<string, IconKind> CategoryIcons = new()
    {
        ["Interface"] = IconKind.PanelLeft,
        ["Audio"] = IconKind.Wave,
        ["MIDI"] = IconKind.MidiEffect,
        ["Plug-ins"] = IconKind.Plugin,
        ["Files & Recovery"] = IconKind.Folder,
        ["Recording & Launch"] = IconKind.Metronome,
        ["Control"] = IconKind.Modulation,
        ["Remote"] = IconKind.Grid,
        ["Magic Wand"] = IconKind.Wand,
        ["About"] = IconKind.Dot
    };

    private static readonly string[] FollowModes = ["page", "scroll", "off"];
    private static readonly string[] TakeoverModes = ["pickup", "jump"];
    /// <summary>
    /// Each pair is a display name and a hex RGB colour string.
    /// </summary>
    private static readonly (string, string)[] WaveformPresets =
    [
        ("Blue", "#00A8F3"), ("Mint", "#35C2A6"), ("Yellow", "#E8C547"),
        ("Orange", "#FF9F43"), ("Pink", "#F368B0"), ("Gray", "#B8B8B8")
    ];
    private static readonly int[] BufferSizes = [32, 64, 128, 256, 512, 1024, 2048];
    /// <summary>
    /// A value of 0.0 stands for "None", and the bar entries assume four beats per bar.
    /// </summary>
    private static readonly (string Label, double Beats)[] Quantizations =
        [("None", 0.0), ("1/16", 0.25), ("1/8", 0.5), ("1/4", 1.0), ("1/2", 2.0),
         ("1 Bar (4 beats)", 4.0), ("2 Bars (8 beats)", 8.0), ("4 Bars (16 beats)", 16.0)];
    /// <summary>
    /// A null Beats value marks "Manual", meaning no fixed length.
    /// </summary>
    private static readonly (string Label, double? Beats)[] RecordLengths =
        [("Manual", null), ("4 beats", 4.0), ("8 beats", 8.0), ("16 beats", 16.0), ("32 beats", 32.0)];
    private static readonly int[] ScaleSteps = [50, 67, 75, 80, 90, 100, 110, 125, 150, 175, 200];
    private static readonly int[] ThreadChoices = [0, 1, 2, 3, 4, 6, 8, 12, 16];
    private static readonly WandAiMode[] WandModes = [WandAiMode.Algorithm, WandAiMode.Ai, WandAiMode.Auto];

    /// <summary>
    /// Values below one million print as a plain integer, for example "999999 parameters". Larger
    /// values are divided as a double and shown with one decimal place, so 7_340_000 gives "7.3M
    /// parameters".
    /// </summary>
    internal static string ParameterCount(long n) => n < 1_000_000
        ? $"{n} parameters"
        : $"{n / 1_000_000.0:0.0}M parameters";
}
