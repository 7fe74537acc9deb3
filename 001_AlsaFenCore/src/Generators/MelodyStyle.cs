namespace AlsaFen.Core.Generators;

/// <summary>A house melody style. It is a base phrase loop plus pattern-level rules, so each one is
/// recognisable: pop is a singable stepwise arc, synth is a wide arpeggiated power line, house and trap are
/// tight repeated hooks on the beat, ambient is one long sparse tone, bass is a low repeating line, R&amp;B
/// holds one position with a held line, classical is a flowing stepwise line.</summary>
public enum MelodyStyle { Pop, Synth, House, Trap, Ambient, Bass, RnB, Classical }
