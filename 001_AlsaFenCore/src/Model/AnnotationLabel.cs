namespace AlsaFen.Core.Model;

/// <summary>The three buckets an annotation can fall into. Anything else (free text, other tools' labels) is
/// preserved verbatim but not classified.</summary>
public enum AnnotationLabel { Idea, Todo, Blocker }
