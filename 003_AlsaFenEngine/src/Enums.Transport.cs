/*
 * One timed MIDI event: offset, status, two data bytes, kind and value.
 */
namespace AlsaFen.Engine;

public struct FxMidiEvent
{
    public uint Offset;
    public byte Status;
    public byte Data1;
    public byte Data2;
    public byte Kind;
    public uint Value;
}
