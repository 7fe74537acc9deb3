/*
 * Persisted MIDI mapping record whose Source and Target start as empty strings rather than null.
 */
namespace AlsaFen.Core.Persistence;

public sealed class MidiMappingDto
{
    public string Source { get; set; } = "";
    public ulong TrackId { get; set; }
    public string Target { get; set; } = "";
    public double Min { get; set; }
    public double Max { get; set; }
}
