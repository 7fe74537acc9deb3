namespace AlsaFen.Core.Model;

/// <summary>
/// A one-click repair attached to an annotation: an operation name, its arguments as JSON, and a title.
/// </summary>
public sealed record AnnotationFix(string Operation, string Arguments, string Title);
