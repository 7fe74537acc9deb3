namespace AlsaFen.Core.Model;

/// <summary>A section note is either still being worked on (Open) or marked done.</summary>
public enum AnnotationStatus { Open, Done }
