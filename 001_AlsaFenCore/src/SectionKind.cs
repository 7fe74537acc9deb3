namespace AlsaFen.Core;

/// <summary>The kind of part a song section is (see <see cref="AutoArranger.KindOf"/>); an unnamed
/// section counts as a Groove.</summary>
public enum SectionKind { Intro, Groove, Build, Drop, Break, Outro }
