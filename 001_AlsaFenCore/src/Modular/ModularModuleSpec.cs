namespace AlsaFen.Core.Modular;

/// <summary>A parameter of a rack module: a range plus the curve shaping how the knob maps to it.</summary>
public sealed record ModularParamSpec(
    string Id, string Name,
    double Min, double Max, double Default,
    string Unit = "",
    IReadOnlyList<string>? Labels = null,
    bool Logarithmic = false,
    string? MinLabel = null)
{
    public bool IsChoice => Labels is { Count: > 0 };

    /// <summary>Channel selectors (units "in" and "out") step like choices.</summary>
    public bool IsChannel => Unit is "in" or "out";

    /// <summary>
    /// The exponential curve needs a positive Min. A log range that starts at or below zero falls
    /// back to a cube curve.
    /// </summary>
    public string Curve => IsChoice || IsChannel ? "step" : Logarithmic ? (Min > 0 ? "exp" : "cube") : "lin";

    /// <summary>Position 0..1 along the control.</summary>
    public double ToPosition(double value)
    {
        // An empty or inverted range has no usable span, so every value maps to position 0.
        if (Max <= Min) return 0;
        value = Math.Clamp(value, Min, Max);
        return Curve switch
        {
            "exp" => Math.Log(value / Min) / Math.Log(Max / Min),
            "cube" => Math.Cbrt((value - Min) / (Max - Min)),
            _ => (value - Min) / (Max - Min),
        };
    }

    public double FromPosition(double position)
    {
        position = Math.Clamp(position, 0, 1);
        return Curve switch
        {
            "exp" => Min * Math.Pow(Max / Min, position),
            "cube" => Min + (Max - Min) * position * position * position,
            "step" => Math.Round(Min + (Max - Min) * position),
            _ => Min + (Max - Min) * position,
        };
    }

    static readonly string[] NoteNames =
        ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    public string Format(double value)
    {
        // Choices are indexed from Min, and the index is clamped, so an out-of-range value shows
        // the first or last label.
        if (Labels is { Count: > 0 }) return Labels[Math.Clamp((int)Math.Round(value - Min), 0, Labels.Count - 1)];
        // Only the exact floor prints as the floor; just above it the ordinary number shows, since
        // "Min" next to a sub-percent value reads as if the knob were off.
        if (MinLabel is not null && value <= Min) return MinLabel;
        // Invariant culture keeps the decimal point the same in every locale.
        static string F(FormattableString text) => text.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Unit switch
        {
            "Hz" => value >= 1000 ? F($"{value / 1000:0.##} kHz") : F($"{value:0.##} Hz"),
            "s" => value < 1 ? F($"{value * 1000:0.#} ms") : F($"{value:0.##} s"),
            "ms" => value < 10 ? F($"{value:0.##} ms") : F($"{value:0} ms"),
            "st" => F($"{value:+0.##;-0.##;0} st"),
            "ct" => F($"{value:+0;-0;0} ct"),
            "dB" => F($"{value:0.#} dB"),
            "%" => F($"{value * 100:0.#} %"),
            "V" => F($"{value:0.###} V"),
            "note" => NoteName((int)Math.Round(value)),
            "in" => value < 0.5 ? "Off" : F($"In {Math.Round(value):0}"),
            "out" => value < 0.5 ? "Off" : F($"Out {Math.Round(value):0}"),
            _ => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    public static string NoteName(int note) =>
        NoteNames[(note % 12 + 12) % 12] + (note / 12 - 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <param name="Hint">Help text for this module.</param>
public sealed record ModularModuleSpec(
    string Type, string Name, ModularCategory Category,
    IReadOnlyList<string> Inputs, IReadOnlyList<string> Outputs,
    IReadOnlyList<ModularParamSpec> Params,
    string Hint);
