using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.ViewModels;

/// <summary>
/// Glue between a native device's live parameter state and a UI control:
/// value↔knob-position mapping (linear or logarithmic), the matching
/// display text, and live value/modulation notification.
/// </summary>
public sealed class ParamViewModel : ObservableObject
{
    readonly IParamOwner _owner;
    double _value;

    /// <summary>
    /// External channel values 1..100 are mono channels and values above 100 are pairs, so 101
    /// means channels 1/2.
    /// </summary>
    public const int ExternalPairBase = 100;

    public ParamViewModel(IParamOwner owner, DeviceParamInfo info)
    {
        _owner = owner;
        Info = info;
        // The value starts at the declared default until Value is set.
        _value = info.DefaultValue;
    }

    public DeviceParamInfo Info { get; private set; }
    public Func<double, string>? Formatter { get; init; }

    /// <summary>The device that publishes this param.</summary>
    public IParamOwner Owner => _owner;
    public string Name => Info.Name;

    /// <summary>Renames the parameter; false when the name is unchanged.</summary>
    internal bool Rename(string name)
    {
        if (Info.Name == name) return false;
        // Info is replaced with a renamed copy, and both display names are raised.
        Info = Info with { Name = name };
        Raise(nameof(Name)); Raise(nameof(ShortName));
        return true;
    }

    /// <summary>Hover hint: touch count and observed min/max recorded for
    /// this device's parameter. Null = never touched.</summary>
    public string? UsageHint
    {
        get
        {
            // There is no hint when the owner has no device address or session.
            if (_owner.ParamDevice is not (var gen, var idx) || _owner.ParamSession is not { } session)
                return null;
            try
            {
                string type = session.DeviceTypeOf(gen, idx);
                string? preset = session.PresetNameOf(gen, idx);
                if (session.ParameterUsage.FindForDevice(type, preset, Info.Id) is not { } entry)
                    return null;
                string lo = Format(entry.Min);
                string hi = Format(entry.Max);
                // Reads like "12× · 20 % – 80 %". It collapses to one value when min and max
                // format alike.
                return $"{entry.Touches}× · {(lo == hi ? lo : $"{lo} – {hi}")}";
            }
            catch (ArgumentException) { return null; }
        }
    }

    /// <summary>Lets the host tell a visible tooltip to re-read UsageHint.</summary>
    internal void RaiseUsageHint() => Raise(nameof(UsageHint));

    static readonly Dictionary<string, string> ShortNames = new(StringComparer.Ordinal)
    {
        ["Sample Start"] = "Start", ["Sample End"] = "End", ["Loop Start"] = "L Start",
        ["Loop End"] = "L End", ["Loop Direction"] = "Direction", ["Loop Crossfade"] = "X-Fade",
        ["Loop While Held"] = "Hold", ["First Slice Note"] = "1st Note", ["Slice Playback"] = "Playback",
        ["Root Note"] = "Root", ["Transpose"] = "Transp", ["Fine Tune"] = "Fine",
        ["Pitch Key Tracking"] = "Key Trk", ["Pitch Bend Range"] = "PB Range", ["Pitch Env"] = "Env Amt",
        ["Pitch Attack"] = "Attack", ["Pitch Decay"] = "Decay", ["Pitch Sustain"] = "Sustain",
        ["Pitch Release"] = "Release", ["Filter Type"] = "Type", ["Resonance"] = "Res",
        ["Filter Env"] = "Env Amt", ["Filter Key Tracking"] = "Key Trk",
        ["Velocity to Filter"] = "Vel", ["Filter Attack"] = "Attack", ["Filter Decay"] = "Decay",
        ["Filter Sustain"] = "Sustain", ["Filter Release"] = "Release", ["Velocity Sensitivity"] = "Vel Sens",
    };
    /// <summary>
    /// Names missing from the table are shown in full.
    /// </summary>
    public string ShortName => ShortNames.GetValueOrDefault(Info.Name, Info.Name);

    public bool IsToggle => Info.Kind == DeviceParamKind.Bool;
    public bool IsOutput => Info.Unit == "out" && Info.Kind == DeviceParamKind.Int;
    public bool IsInput => Info.Unit == "in" && Info.Kind == DeviceParamKind.Int;
    public bool IsExternalInput => Info.Unit == "extin" && Info.Kind == DeviceParamKind.Int;
    public bool IsExternalOutput => Info.Unit == "extout" && Info.Kind == DeviceParamKind.Int;
    /// <summary>MIDI To: hardware output port for the track's MIDI — 0 =
    /// Off, 1..n = output port (this model stays name-free).</summary>
    public bool IsMidiOutput => Info.Unit == "midiout" && Info.Kind == DeviceParamKind.Int;
    public bool IsInterfaceChannel => IsOutput || IsInput || IsExternalInput || IsExternalOutput || IsMidiOutput;
    public string InterfaceHint => IsInput
        ? "Physical DC-coupled input for CV modulation. Enable input channels in Preferences; calibrate Input Full Scale for your interface."
        : IsExternalInput
            ? "Audio From: interface input (mono) or input pair that returns the hardware's audio. Enable inputs in Preferences → Audio."
        : IsExternalOutput
            ? "Audio To: interface output (mono) or output pair that feeds the hardware, other than the main pair 1/2. Enable outputs in Preferences → Audio."
        : IsMidiOutput
            ? "MIDI To: hardware MIDI output port for the track's notes and controllers."
        : "Interface output for CV (Eurorack, DC-coupled). Click to choose.";

    /// <summary>Mono channels up to ExternalPairBase, channel pairs above it.</summary>
    public static string FormatExternalChannels(double value, string direction)
    {
        // For example, 3 gives "In 3", 103 gives "In 3/4", and 0 or a negative value gives "Off".
        int v = (int)Math.Round(value);
        if (v <= 0) return "Off";
        if (v <= ExternalPairBase) return $"{direction} {v}";
        int pair = v - ExternalPairBase;
        return $"{direction} {pair}/{pair + 1}";
    }

    public static int? ParseExternalChannels(string text)
    {
        text = text.Trim().ToLowerInvariant();
        if (text is "off" or "-" or "") return 0;
        // This strips every "in" and "out" substring, so "Out 3/4" becomes "3/4" and "In 5"
        // becomes "5".
        text = text.Replace("in", "").Replace("out", "").Trim();
        int slash = text.IndexOf('/');
        // A slash at index 0, as in "/4", skips the pair branch, and the mono parse then fails
        // with null.
        if (slash > 0 && int.TryParse(text[..slash], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pair))
        {
            // Pairs are accepted as 1..64 and mono channels as 0..64. Anything else is
            // unparseable.
            if (pair is < 1 or > 64) return null;
            return ExternalPairBase + pair;
        }
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mono) && mono is >= 0 and <= 64
            ? mono : null;
    }
    public bool IsKnob => !IsToggle && !IsInterfaceChannel;
    /// <summary>Center-zero rendering — bipolar ranges like pan, -24…+24
    /// transpose, ±12 dB gain.</summary>
    public bool IsBipolar => Info.Min < 0 && Info.Max > 0
                             && Info.Kind is DeviceParamKind.Float or DeviceParamKind.Int;

    /// <summary>Where center-zero bars start, as a 0..1 knob position;
    /// NaN for one-directional ranges.</summary>
    public double OriginPosition => IsBipolar ? ToPosition(0) : double.NaN;

    /// <summary>The effective value's knob position while a modulator
    /// reaches it; NaN when unmodulated.</summary>
    public double ModulatedKnobPosition
        => _modulatedValue is { } m ? ToPosition(m) : double.NaN;

    /// <summary>Sets the parameter on the owner, clamped to its range.</summary>
    public void SetValue(double value)
        => _owner.SetParam(Info.Id, Math.Clamp(value, Info.Min, Info.Max));

    public double Value
    {
        get => _value;
        // Position and IsOn derive from Value, so they are raised only when it actually changes.
        set { if (Set(ref _value, value)) { Raise(nameof(Position)); Raise(nameof(IsOn)); } }
    }

    /// <summary>Toggle-shaped controls read this instead of `Value >= 0.5`.</summary>
    public bool IsOn => Value >= 0.5;

    double? _modulatedValue;

    /// <summary>The modulation-adjusted effective value of the parameter.
    /// Null = unmodulated.</summary>
    public double? ModulatedValue
    {
        get => _modulatedValue;
        set
        {
            // Dependents are raised only on a real change, and null counts as a change too.
            if (!Set(ref _modulatedValue, value)) return;
            Raise(nameof(ModulatedPosition));
            Raise(nameof(ModulatedKnobPosition));
            Raise(nameof(IsModulated));
        }
    }

    /// <summary>Whether a modulator or session automation drives the value.</summary>
    public bool IsModulated => _modulatedValue is not null;

    /// <summary>The modulation-adjusted effective value, in the knob's own
    /// 0..1 position space; 0 when nothing contributes.</summary>
    public double ModulatedPosition =>
        _modulatedValue is { } v ? ToPosition(v) : 0;

    /// <summary>0..1 position along the (possibly logarithmic) range.</summary>
    public double Position => ToPosition(Value);

    /// <summary>Arrow-key nudge per press in position space: scaled by the range for stepped kinds, fixed for continuous controls.</summary>
    public double Step => Info.Kind != DeviceParamKind.Float
        ? 1.0 / Math.Max(1f, (Info.Max - Info.Min) * 8f)
        : 0.004;
    /// <summary>
    /// Stepped kinds use the same step for the fine nudge. For example, an Int range of 0..127
    /// steps 1/1016 per press. The Max(1, …) in Step keeps the step at 1 or below for narrow
    /// ranges.
    /// </summary>
    public double FineStep => Info.Kind != DeviceParamKind.Float ? Step : 0.0004;
    /// <summary>Knob position of the default value.</summary>
    public double DefaultPosition => ToPosition(Info.DefaultValue);

    /// <summary>
    /// FromPosition clamps the position, so the value sent always lies within min..max.
    /// </summary>
    public void SetPosition(double position) => _owner.SetParam(Info.Id, FromPosition(position));
    public void Toggle() => _owner.SetParam(Info.Id, IsOn ? 0 : 1);
    public IDisposable BeginGesture() => _owner.BeginGesture("Set " + Info.Name);

    public double ToPosition(double value)
    {
        float min = Info.Min, max = Info.Max;
        // An empty or inverted range maps to 0 rather than dividing by zero.
        if (max <= min) return 0;
        // For example, with 20..20000 Hz, a value of 632 gives log(31.6)/log(1000), about 0.5.
        if (Info.Logarithmic && min > 0) return Math.Log(value / min) / Math.Log(max / min);
        // Logarithmic ranges that touch or cross zero use a cube curve instead.
        double raw = (value - min) / (max - min);
        // The cube root inverts FromPosition's cube, so on 0..1 a value of 0.125 maps to 0.5.
        // Values below min pin to 0.
        return Info.Logarithmic ? Math.Cbrt(Math.Max(0, raw)) : raw;
    }

    public double FromPosition(double position)
    {
        position = Math.Clamp(position, 0, 1);
        float min = Info.Min, max = Info.Max;
        double value;
        if (Info.Logarithmic && min > 0)
            value = min * Math.Pow(max / min, position);
        else if (Info.Logarithmic)
            value = min + (max - min) * position * position * position;
        else value = min + (max - min) * position;
        // Non-float kinds snap to whole numbers, so positions between steps land on the nearest
        // integer.
        return Info.Kind == DeviceParamKind.Float ? value : Math.Round(value);
    }

    /// <summary>Display text with its unit. A Formatter, when set, supplies
    /// the whole string.</summary>
    public string Format(double value)
    {
        // A Formatter replaces all of the kind and unit handling below.
        if (Formatter is { } shown) return shown(value);
        var inv = CultureInfo.InvariantCulture;
        switch (Info.Kind)
        {
            case DeviceParamKind.Enum:
                int idx = (int)Math.Round(value);
                // An index outside the labels is shown as its number.
                return idx >= 0 && idx < Info.EnumLabels.Count ? Info.EnumLabels[idx] : idx.ToString(inv);
            case DeviceParamKind.Bool:
                return value >= 0.5 ? "On" : "Off";
            // These Int cases must stay ahead of the generic Int case, which would otherwise catch
            // them.
            case DeviceParamKind.Int when IsOutput:
                return value < 0.5 ? "Off" : $"Out {(int)Math.Round(value)}";
            case DeviceParamKind.Int when IsInput:
                return value < 0.5 ? "Off" : $"In {(int)Math.Round(value)}";
            case DeviceParamKind.Int when IsExternalInput:
                return FormatExternalChannels(value, "In");
            case DeviceParamKind.Int when IsExternalOutput:
                return FormatExternalChannels(value, "Out");
            case DeviceParamKind.Int when IsMidiOutput:
                return value < 0.5 ? "Off" : $"Port {(int)Math.Round(value)}";
            case DeviceParamKind.Int when !IsNote:
                return $"{(int)Math.Round(value)}{UnitSuffix()}";
            case DeviceParamKind.Int:
                // Note parameters show a note name, truncating rather than rounding the value.
                return NoteName((int)value);
            default:
                // Unit-qualified values: kHz at/above 1 kHz, ms below one second.
                string? acoustic = Info.Unit switch
                {
                    "Hz" when value >= 1000 => (value / 1000).ToString("0.00", inv) + " kHz",
                    "Hz" => value.ToString(value < 10 ? "0.00" : "0", inv) + " Hz",
                    "s" when value >= 1 => value.ToString("0.00", inv) + " s",
                    "s" => (value * 1000).ToString(value < 0.01 ? "0.0" : "0", inv) + " ms",
                    _ => null
                };
                if (acoustic is not null) return acoustic;
                // Fractions are stored 0..1 and shown as percent; tiny ranges
                // keep two decimals, small non-zero values one.
                if (Info.Unit == "%" && Info.Max <= 0.05)
                    return (value * 100).ToString("0.00", inv) + " %";
                // For example, 0.05 shows "5.0 %", 0.5 shows "50 %", and 0 shows "0 %".
                if (Info.Unit == "%")
                    return (value * 100).ToString(Math.Abs(value) < 0.1 && value != 0 ? "0.0" : "0", inv) + " %";
                string tail = Info.Unit switch
                {
                    "V" => value.ToString("0.00", inv) + " V",
                    "st" => value.ToString("0.0", inv) + " st",
                    "ct" => value.ToString("0", inv) + " ct",
                    "dB" => value.ToString("0.0", inv) + " dB",
                    "ms" => value.ToString(value < 10 ? "0.0" : "0", inv) + " ms",
                    "x" => value.ToString(value < 10 ? "0.00" : "0.0", inv) + "×",
                    ":1" => value.ToString("0.0", inv) + ":1",
                    "deg" => value.ToString("0", inv) + "°",
                    _ => value.ToString("0.00", inv)
                };
                return tail;
        }
    }

    /// <summary>Parses inline-edit text into a knob position: accepts
    /// the units Format emits — "1000 Hz", "-18 dB", "350 ms", "80" —
    /// plus enum labels. Null on unparseable.</summary>
    public double? Parse(string text)
    {
        text = text.Trim();
        if (Formatter is { } shown)
            return NumericInput.Invert(p => shown(FromPosition(p)), text, 0, 1);
        if (IsNote) return NumericInput.Note(text) is { } n ? ToPosition(Math.Clamp(n, Info.Min, Info.Max)) : null;
        // External channels are parsed before the other interface kinds because only they accept
        // pairs.
        if (IsExternalInput || IsExternalOutput)
        {
            if (ParseExternalChannels(text) is not { } ext) return null;
            return ToPosition(Math.Clamp(ext, Info.Min, Info.Max));
        }
        if (IsInterfaceChannel)
        {
            string t = text.ToLowerInvariant();
            if (IsMidiOutput) t = t.Replace("port", "").Trim();  // "Port 1" parses as 1
            if (t is "off" or "-") return ToPosition(0);
            // MIDI outputs strip "out" here as well, since only inputs strip "in".
            t = t.Replace(IsInput ? "in" : "out", "").Trim();
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ch))
                return null;
            return ToPosition(Math.Clamp(ch, Info.Min, Info.Max));
        }
        if (Info.Kind == DeviceParamKind.Enum)
        {
            // Labels match case-insensitively. If none matches, the text falls through to numeric
            // parsing.
            int i = Info.EnumLabels.ToList().FindIndex(l => l.Equals(text, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return ToPosition(i);
        }
        if (Info.Kind == DeviceParamKind.Bool)
        {
            if (text.Equals("on", StringComparison.OrdinalIgnoreCase)) return ToPosition(Info.Max);
            if (text.Equals("off", StringComparison.OrdinalIgnoreCase)) return ToPosition(Info.Min);
        }
        // ms on sub-second time params; percent on fraction params
        // (stored 0..1, displayed ×100)
        string? preferred = Info.Unit == "s" && Info.Kind == DeviceParamKind.Float && Value < 1 ? "ms" : null;
        // The unit of the current value decides how bare numbers are read: a time under one second
        // prefers ms.
        if (NumericInput.Parse(text, Info.Unit, preferred) is not { } raw) return null;
        // Percent text is divided back to the stored fraction, so "80" becomes 0.8.
        double v = Info.Unit == "%" && Info.Kind == DeviceParamKind.Float ? raw / 100 : raw;
        return ToPosition(Math.Clamp(v, Info.Min, Info.Max));
    }

    /// <summary>
    /// Any Int id ending in "_note" is shown and parsed as a note name.
    /// </summary>
    bool IsNote => Info.Kind == DeviceParamKind.Int
                   && (Info.Id == "root_note" || Info.Id == "zero_note" || Info.Id.EndsWith("_note", StringComparison.Ordinal));

    string UnitSuffix() => Info.Unit.Length > 0 ? " " + Info.Unit : "";

    static string NoteName(int pitch)
    {
        string[] names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
        // For example, 60 gives "C3" and 36 gives "C1". The double modulo keeps the name index in
        // 0..11 for negative pitches.
        return names[((pitch % 12) + 12) % 12] + (pitch / 12 - 2).ToString(CultureInfo.InvariantCulture);
    }
}
