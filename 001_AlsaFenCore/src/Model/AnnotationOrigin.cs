namespace AlsaFen.Core.Model;

/// <summary>Where an annotation came from.</summary>
public enum AnnotationOrigin { Local, Script, Remote }
