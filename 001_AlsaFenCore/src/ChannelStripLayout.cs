using System.Collections.Generic;
using System.Linq;

namespace AlsaFen.Core;

/// <summary>
/// A single Bx_Channels_Strip module: a collapsible section in the GUI.
/// Title = display name ("COMPRESSOR"); Section = the GUI section id
/// ("pre" / "strip"); On = the module's enable param (absent
/// for "PRE", which is always on); Params = every param owned
/// by the module.
/// </summary>
public sealed record ChannelStripModule(
    string Title, string Section, string? On,
    IReadOnlyList<string> Params);

/// <summary>
/// The Bx_Channels_Strip module layout, in signal-flow order. This is
/// the single source of truth for pairing strip params into sections.
/// </summary>
public static class ChannelStripLayout {
    /// <summary>
    /// All modules in signal-flow order: pre, gate, compressor,
    /// eq, saturation, limiter. The pre module's section id is "pre";
    /// all other modules use "strip".
    /// </summary>
    public static IReadOnlyList<ChannelStripModule> Modules { get; } = [
        new("PRE", "pre", null,
            [ "gain", "phase", "hpf_on", "hpf_freq",
              "hpf_slope", "lpf_on", "lpf_freq", "lpf_slope" ]),
        new("GATE", "strip", "gate_on",
            [ "gate_threshold", "gate_range",
              "gate_attack", "gate_release" ]),
        new("COMPRESSOR", "strip", "comp_on",
            [ "comp_threshold", "comp_ratio", "comp_attack",
              "comp_release", "comp_makeup" ]),
        new("EQ", "strip", "eq_on",
            [ .. Enumerable.Range(1, 4)
                .SelectMany(n => new[] { $"eq{n}_on", $"eq{n}_freq",
                                         $"eq{n}_gain", $"eq{n}_q" }) ]),
        new("SATURATION", "strip", "sat_on",
            [ "sat_drive" ]),
        new("LIMITER", "strip", "lim_on",
            [ "lim_ceiling", "lim_release" ])
    ];

    /// <summary>The strip module with the given title.</summary>
    public static ChannelStripModule Get(string title)
        => Modules.First(m => m.Title == title);
}
