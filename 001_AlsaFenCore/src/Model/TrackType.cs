/*
 * Names the four track types: audio, MIDI, return and group.
 */
namespace AlsaFen.Core.Model;

public enum TrackType { Audio, Midi, Return, Group }
