using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Themes;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.External;
using AlsaFen.Core.Generators.WandAi;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;

namespace AlsaFen.App.Views;

public partial class PreferencesWindow : Window
{
    static Control NavItem(string? name, INameScope _)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new Icon
        {
            Kind = name == null ? IconKind.Dot : CategoryIcons.GetValueOrDefault(name, IconKind.Dot),
            Width = 12, Height = 12
        });
        row.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// 0 bars is shown as "Off".
    /// </summary>
    static string FormatBars(int bars) => bars == 0 ? "Off" : $"{bars} bars";

    static string QuantizationLabel((string label, double beats) choice) => choice.label;

    static string RecordLengthLabel((string label, double? beats) choice) => choice.label;

    // ---- Record & metronome ----
    static string FormatMetronomeVolume(double v) => $"{Math.Round(v)} %";

    /// <summary>
    /// Positive values get a "+" sign and negative ones use the "−" character rather than a hyphen.
    /// Exactly zero shows "0". For example, 2.25 gives "+2.3" and -1.5 gives "−1.5". The invariant
    /// culture keeps "." as the decimal separator.
    /// </summary>
    static string FormatRecordOffset(double v) => v.ToString("+0.0;−0.0;0", CultureInfo.InvariantCulture);

    static string FormatLatency(int samples) => $"{samples} samples";

    // ---- Interface ----
    static string FormatProjectTimer(double seconds) => $"{Math.Round(seconds)} s";

    static string FormatRevealSeconds(double seconds) => $"{Math.Round(seconds)} s";

    static string FormatRenderedPane(double percent) => $"{Math.Round(percent)} %";

    static string FormatInterfaceScale(double percent) => $"{Math.Round(percent)} %";

    static string FormatThreads(int threads) => threads switch
    {
        0 => $"Automatic ({MainViewModel.AudioWorkerThreads(0) + 1} threads on this computer)",
        1 => "1 — single thread",
        _ => $"{threads} threads"
    };

    /// <summary>
    /// This shows at least one decimal and at most two. For example, 5 gives "5.0" and 1.234 gives
    /// "1.23".
    /// </summary>
    static string FormatCvScale(double v) => v.ToString("0.0#", CultureInfo.InvariantCulture);

    static string FormatCvOffset(double v) => v.ToString("+0.0;−0.0;0", CultureInfo.InvariantCulture);

    static string PresetName(CvInterfacePreset preset) => preset.Name;

    /// <summary>
    /// 0 shows as "Off" and 1 uses the singular "1 bar".
    /// </summary>
    static string FormatLength(int beats) => beats switch
    {
        0 => "Off",
        1 => "1 bar",
        _ => $"{beats} bars"
    };
}
