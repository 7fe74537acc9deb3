namespace AlsaFen.Core.Generators;

/// <summary>A house groove. A style is a base drum loop plus pattern-level rules (the fill density and the
/// swing amount each kind of voice starts from), so handing the wand a style is how the whole groove arrives
/// already shaped rather than with every control turned to match.</summary>
public enum DrumStyle { Rock, Pop, Funk, HipHop, House, Trap, Breakbeat, Latin, Techno, Psytrance, Trance, DnB, Garage, Dubstep }
