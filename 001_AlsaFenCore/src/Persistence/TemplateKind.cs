namespace AlsaFen.Core.Persistence;

/// <summary>What a template is a template FOR. <b>Persisted by name</b>, so a saved template and a future
/// build may not order these the same way — compare by name rather than with a number.</summary>
public enum TemplateKind { Track, Project }
