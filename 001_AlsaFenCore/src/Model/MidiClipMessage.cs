using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;
using AlsaFen.Engine;

namespace AlsaFen.Core.Model;

/// <summary>
/// One channel-voice message inside, or ready to enter, a MIDI clip.
/// Status high nibble is A/B/C/D/E; low nibble is the 0-based channel.
/// A present Value is an advisory 32-bit mirror of the data bytes; Program
/// Change never carries one.
/// </summary>
public sealed record MidiClipMessage(
    double Beat, int Status, int Data1, int Data2) {
    /// <summary>Exact advisory companion, omitted when absent.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? Value { get; init; }
    /// <summary>True when Value is present, consistent with the data bytes, and not on C0.</summary>
    [JsonIgnore]
    public bool HasHiResValue => Value is { } v
        && (Status & 0xF0) != 0xC0
        && Midi2.Value32((byte)Status, (byte)Data1, (byte)Data2,
            MidiEventKind.MidiV2, v) == v;
    /// <summary>32-bit value of the data bytes, or the exact mirror when it is valid.</summary>
    [JsonIgnore]
    public uint Value32 => Midi2.Value32(
        (byte)Status, (byte)Data1, (byte)Data2,
        HasHiResValue ? MidiEventKind.MidiV2 : MidiEventKind.MidiV1,
        Value ?? 0);

    /// <summary>
    /// Builds a message from a 32-bit value; the data bytes take its 7-bit
    /// views. Program Change keeps only the 7-bit index and no Value.
    /// </summary>
    public static MidiClipMessage HiRes(
        double beat, int status, int index, uint value) {
        // Each branch fills the data bytes from the top bits of the 32-bit value, so the bytes
        // stay consistent with Value and HasHiResValue holds for a message built here.
        int data1;
        int data2;
        switch (status & 0xF0) {
            case 0xA0: // Poly-AT.
            case 0xB0: // CC.
                data1 = index & 0x7F;
                // The top 7 bits become the 7-bit value; for example 0x80000000 >>> 25 gives 64.
                data2 = (int)(value >>> 25);
                break;
            case 0xD0: // Chan-AT.
                // Channel pressure has no controller number, so the 7-bit value goes in Data1 and
                // Data2 must stay 0 for Valid.
                data1 = (int)(value >>> 25);
                data2 = 0;
                break;
            case 0xE0: // Pitch bend, 14-bit LSB/MSB.
                // Bits 24..18 form the LSB and bits 31..25 the MSB, so the 14-bit bend is the top
                // 14 bits; 0x80000000 gives LSB 0 and MSB 64, the centre.
                data1 = (int)(value >>> 18) & 0x7F;
                data2 = (int)(value >>> 25);
                break;
            // Any status outside A0/B0/D0/E0 lands here and is treated as Program Change; Valid
            // then rejects statuses below A0 or above EF.
            default: // C0: program change.
                data1 = index & 0x7F;
                data2 = 0;
                break;
        }
        // Program Change gets no Value, because Valid rejects a C0 message that carries one.
        return new MidiClipMessage(beat, status, data1, data2)
        {
            Value = (status & 0xF0) != 0xC0 ? value : null,
        };
    }
    /// <summary>0-based output channel (0..15).</summary>
    [JsonIgnore]
    public int Channel => Status & 0x0F;
    /// <summary>
    /// Validity: real channel voice (0xA0-0xEF), 7-bit data, finite and
    /// non-negative beat, zero Data2 on C0/D0, and no advisory value on C0.
    /// </summary>
    public static bool Valid(MidiClipMessage m) {
        // A NaN or infinite beat would break sorting and slicing, so only finite, non-negative
        // beats pass.
        bool raw = double.IsFinite(m.Beat) && m.Beat >= 0
            && m.Status >= 0xA0 && m.Status < 0xF0
            && m.Data1 >= 0 && m.Data1 <= 127
            && m.Data2 >= 0 && m.Data2 <= 127;
        if (raw) {
            var high = m.Status & 0xF0;
            // C0 and D0 have a single data byte, so a non-zero Data2 is rejected.
            raw = (high != 0xC0 && high != 0xD0) || m.Data2 == 0;
        }
        return raw && !(m.Value.HasValue && (m.Status & 0xF0) == 0xC0);
    }
    /// <summary>
    /// Lane key: the full status byte plus data1 only for Poly-AT/CC.
    /// </summary>
    public static int Key(MidiClipMessage m) =>
        (m.Status << 8) | (((m.Status & 0xF0) is 0xA0 or 0xB0) ? m.Data1 : 0);
    /// <summary>True for a parameter-number controller: status 0xB0 with
    /// data1 6/38 (data entry), 96-101 (increment/decrement and RPN/NRPN
    /// numbers) or 121 (reset all controllers).</summary>
    [JsonIgnore]
    public bool IsParameterController => (Status & 0xF0) == 0xB0
        && Data1 is 6 or 38 or (>= 96 and <= 101) or 121;
}
