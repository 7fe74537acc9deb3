using System.Globalization;
using AlsaFen.Engine;

namespace AlsaFen.Core.Model;

// A hardware MIDI input source: one control or one note, on one channel. Note names
// reuse NoteModel so every view speaks one naming language.
public sealed record MidiSource(MidiSourceKind Kind, int Channel, int Number)
{
    public static MidiSource ControlChange(int channel, int number) => new(MidiSourceKind.ControlChange, channel, number);
    public static MidiSource Note(int channel, int number) => new(MidiSourceKind.Note, channel, number);
    /// <summary>
    /// Channel is zero-based here (0–15) while text and display show it one-based.
    /// </summary>
    public bool IsValid => Channel is >= 0 and <= 15 && Number is >= 0 and <= 127 && Enum.IsDefined(Kind);

    /// <summary>
    /// The byte casts wrap out-of-range values, so only build a key from a source that passes
    /// IsValid.
    /// </summary>
    public MidiSourceKey Key => new(Kind, (byte)Channel, (byte)Number);

    /// <summary>
    /// Note Off (0x80) and Note On (0x90) map to the same note source so either message finds its
    /// mapping; every other status, pitch bend and aftertouch included, yields null.
    /// </summary>
    public static MidiSource? Of(MidiMessage message) => (message.Status & 0xF0) switch
    {
        0x80 or 0x90 => Note(message.Channel, message.Data1),
        0xB0 => ControlChange(message.Channel, message.Data1),
        _ => null,
    };

    // "CC 74" or "Note C4", with the channel only when it deviates from 1.
    public string Display
    {
        get
        {
            var name = Kind is MidiSourceKind.ControlChange ? "CC " + Number.ToString(CultureInfo.InvariantCulture) : "Note " + NoteModel.Name(Number);
            return Channel == 0 ? name : name + " Ch " + (Channel + 1).ToString(CultureInfo.InvariantCulture);
        }
    }

    public override string ToString() =>
        $"{(Kind is MidiSourceKind.ControlChange ? "cc" : "note")}:{(Channel + 1).ToString(CultureInfo.InvariantCulture)}:{Number.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Reads the ToString form, such as "cc:1:74" → channel 0, number 74. NumberStyles.None rejects
    /// signs and spaces, so "cc:0:74" parses to channel -1 and fails IsValid.
    /// </summary>
    public static MidiSource? TryParse(string? text)
    {
        var parts = text?.Split(':');
        if (parts is not { Length: 3 }) return null;
        var kind = parts[0] switch { "cc" => (MidiSourceKind?)MidiSourceKind.ControlChange, "note" => MidiSourceKind.Note, _ => null };
        if (kind is not { } k || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var channel)
                               || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var number)) return null;
        var source = new MidiSource(k, channel - 1, number);
        return source.IsValid ? source : null;
    }
}

// Where a source goes. Min/Max are normalised control positions.
public sealed record MidiMapping(MidiSource Source, ulong TrackId, MidiMapTarget Target, double Min, double Max);
