namespace AlsaFen.Core.Controllers;

/// <summary>The fixed parts of Akai's APC40 / APC40 mkII MIDI protocol.</summary>
internal static class Apc40Protocol
{
    /// <summary>The model a MIDI port name belongs to, or null for other hardware.</summary>
    public static Apc40Model? Detect(string? portName)
    {
        if (string.IsNullOrEmpty(portName) || !portName.Contains("APC40", StringComparison.OrdinalIgnoreCase))
            return null;
        return portName.Contains("mkII", StringComparison.OrdinalIgnoreCase)
            || portName.Contains("mk2", StringComparison.OrdinalIgnoreCase)
            ? Apc40Model.MkII : Apc40Model.Original;
    }

    /// <summary>
    /// The SysEx introduction that puts the unit into a mode (0x40 generic, 0x41 Ableton Live,
    /// 0x42 alternate Ableton Live): F0 47 7F &lt;product&gt; 60 00 04 &lt;mode&gt; &lt;version&gt; F7.
    /// </summary>
    public static IEnumerable<byte[]> Introduction(Apc40Model model, byte mode)
    {
        byte product = model == Apc40Model.MkII ? (byte)0x29 : (byte)0x73;
        yield return [0xF0, 0x47, 0x7F, product, 0x60, 0x00, 0x04, mode, 0x08, 0x02, 0x01, 0xF7];
    }

    /// <summary>+1 or -1 for the two nudge buttons (notes 100 and 101), which the generations swap.</summary>
    public static int NudgeDirection(Apc40Model model, int note) => model == Apc40Model.MkII
        ? (note == 101 ? 1 : -1)
        : (note == 100 ? 1 : -1);

    /// <summary>
    /// The mkII clip grid: notes 0–39 on channel 0, bottom row 0–7, top row 32–39. Row 0 is the top.
    /// </summary>
    public static bool TryMkIIPad(int note, out int column, out int row)
    {
        column = note % 8;
        row = 4 - note / 8;
        return note is >= 0 and < 40;
    }

    /// <summary>The mkII note of a grid pad (row 0 at the top).</summary>
    public static byte MkIIPadNote(int column, int row) => (byte)((4 - row) * 8 + column);

    /// <summary>A relative encoder's 7-bit value as a signed step: 1..63 up, 65..127 down.</summary>
    public static int Relative(int value) => value < 64 ? value : value - 128;
}
