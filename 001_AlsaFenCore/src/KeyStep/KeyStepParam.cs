using System.Globalization;

namespace AlsaFen.Core.KeyStep;

/// <summary>
/// One knob or switch in a <see cref="KeyStepModel"/>'s UI descriptor — the
/// model's manifest entry: which consumer-state parameter it drives, what it is
/// called, and its stepping. The app builds every control from these; the
/// engine only stores, indexes, and speaks. Continuous knobs use <see cref="Min"/>,
/// <see cref="Max"/>, <see cref="Step"/>, <see cref="Unit"/>, <see cref="Decimals"/>;
/// discrete ones (switches, modes) use <see cref="Options"/>.
///
/// Every knob value on the engine's parameter surface — index or raw — is the
/// wire quantum on the full domain; positions are derived only by stepping over
/// <see cref="Count"/> / <see cref="ValueOf"/>, so the same descriptor renders
/// any model at any device size. Indexed descriptors set <see cref="Min"/>/
/// <see cref="Max"/>/<see cref="Step"/>: <see cref="Count"/> is the step count;
/// <see cref="ZeroLabel"/> names knob position 0 in place of its number, and
/// Format/TryParse round-trip it as text; <see cref="Unlabeled"/> draws the dial
/// but keeps the number off the screen. Raw descriptors (<see cref="Raw"/>) span
/// the whole wire range and are shown as a percentage.
/// </summary>
public sealed record KeyStepParam(int Id, string Key, string Name, string Section)
{
    /// <summary>Discrete choices, in value order; null for a continuous knob.</summary>
    public IReadOnlyList<string>? Options { get; init; }

    public double Min { get; init; } = 0;
    public double Max { get; init; } = 1;
    public double Step { get; init; } = 1;
    public string Unit { get; init; } = "";
    public int Decimals { get; init; } = 0;
    public string? ZeroLabel { get; init; }

    /// <summary>Number of knob positions: 32768 for a raw knob, the option count for a discrete one, otherwise the steps from Min to Max inclusive.</summary>
    public int Count => Raw ? 32768 : Options?.Count ?? (int)Math.Round((Max - Min) / Step) + 1;

    public bool Raw { get; init; } = false;
    public bool Unlabeled { get; init; } = false;

    /// <summary>Wire value (0..32767) of knob position <paramref name="index"/> (0..Count-1) — the fixed-point format <c>next/index</c> travels in.</summary>
    public int ToWire(int index)
    {
        index = Math.Clamp(index, 0, Count - 1);
        // Spreads the positions evenly over 0..32767 so both ends are always reached. With Count =
        // 3, positions 0, 1, 2 map to 0, 16384 (rounded from 16383.5), 32767. A single-position
        // knob always sends 0.
        return Raw ? index : (Count == 1 ? 0 : (int)Math.Round(index * 32767.0 / (Count - 1)));
    }

    /// <summary>Knob position of a wire value.</summary>
    public int FromWire(long q)
    {
        q = Math.Clamp(q, 0, 32767);
        // Inverse of ToWire. With Count = 3, wire 16384 gives round(16384 * 2 / 32767.0) = 1, so
        // every position survives a round trip.
        return Raw ? (int)q : (Count == 1 ? 0 : (int)Math.Round(q * (Count - 1) / 32767.0));
    }

    /// <summary>The knob value (Min + i*Step) at knob position <paramref name="index"/> (0..Count-1).</summary>
    public double ValueOf(int index) =>
        Options is not null || Raw
            ? index
            : Min + Math.Clamp(index, 0, Count - 1) * Step;

    /// <summary>The knob position (0..Count-1) whose value is <paramref name="value"/>, snapped and clamped to the range.</summary>
    public int IndexOf(double value) =>
        Options is not null || Raw
            ? (int)value
            : (int)Math.Round((Math.Clamp(value, Min, Max) - Min) / Step);

    /// <summary>The label the panel shows for knob position <paramref name="index"/> (0..Count-1), invariant-culture numerics.</summary>
    public string Format(int index)
    {
        index = Math.Clamp(index, 0, Count - 1);
        if (Options is not null) return Options[index];
        // Raw positions are shown as a percentage of 32767, so 32767 reads "100 %" and 16384 reads
        // "50 %".
        if (Raw) return (index / 327.67).ToString("0", CultureInfo.InvariantCulture) + " %";
        if (ZeroLabel is not null && index == 0) return ZeroLabel;
        // Invariant culture keeps the decimal point fixed, so TryParse reads the text back under
        // any locale.
        string text = ValueOf(index).ToString("F" + Decimals, CultureInfo.InvariantCulture);
        return Unit.Length == 0 ? text : $"{text} {Unit}";
    }

    /// <summary>Inverse of <see cref="Format"/> or plain numbers: knob position from a panel display, snapped and clamped; false for unintelligible text.</summary>
    public bool TryParse(string text, out int index)
    {
        index = 0;
        text = text.Trim();
        if (Options is not null)
        {
            for (int i = 0; i < Options.Count; i++)
                if (string.Equals(Options[i], text, StringComparison.OrdinalIgnoreCase)) { index = i; return true; }
            return false;
        }
        // The zero label parses to position 0; index already holds 0 from the start of the method.
        if (ZeroLabel is not null && string.Equals(text, ZeroLabel, StringComparison.OrdinalIgnoreCase)) return true;
        // The unit is matched case-insensitively, so "12 ms" and "12MS" both parse to 12.
        if (Unit.Length > 0 && text.EndsWith(Unit, StringComparison.OrdinalIgnoreCase)) text = text[..^Unit.Length];
        // Strips the percent sign and trailing spaces, so "50 %" and "50%" both parse.
        if (!double.TryParse(text.TrimEnd('%', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return false;
        // A raw knob maps a percentage back onto the wire range; 50 gives round(16383.5) = 16384
        // (away-from-zero rounding isn't used, so banker's rounding picks the even neighbour),
        // clamped to 0..32767.
        index = Raw ? (int)Math.Clamp(Math.Round(value * 327.67), 0, 32767) : IndexOf(value);
        return true;
    }
}
