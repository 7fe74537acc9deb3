/*
 * Names stack intervals, rhythms and voicings used when stacking notes.
 */
namespace AlsaFen.Core.Generators;

public enum StackKind { Fifth, Octave, Triad, Seventh, Ninth }
public enum StackRhythm { Sustain, Pulse, Offbeat }
public enum StackVoicing { Close, Open, Wide }
