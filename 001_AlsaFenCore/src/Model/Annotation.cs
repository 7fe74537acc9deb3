namespace AlsaFen.Core.Model;

/// <summary>
/// A note that regards the session, or a time range within it.
/// <para>
/// `TrackId` targets one track/clip (and `DeviceId` a single plugin instance).
/// </para>
/// </summary>
public sealed record Annotation(ulong Id, string Text)
{
    /// <summary>
    /// Upper bounds on text, author, fix title, fix arguments and note count; nothing here enforces
    /// them.
    /// </summary>
    public const int MaxText = 2_000;
    public const int MaxAuthor  = 60;
    public const int MaxFixTitle = 80;
    public const int MaxFixArguments = 16_384;

    public const  int MaxCount = 1000;
    public        string           Author     { get; init; } = "me";
    public        AnnotationLabel  Label      { get; init; } = AnnotationLabel.Todo;
    public        AnnotationStatus Status     { get; init; }
    public        AnnotationOrigin Origin     { get; init; }
    public        DateTimeOffset   Created    { get; init; }
    /// <summary>
    /// Null means the note regards the whole session rather than a time range.
    /// </summary>
    public        double?          Start      { get; init; }
    public        double           Length     { get; init; }
    public        ulong?           TrackId    { get; init; }
    public        ulong?           DeviceId   { get; init; }
    /// <summary>A repair the user can apply.</summary>
    public        AnnotationFix?   Fix        { get; init; }
    /// <summary>True when this note is still for the user to address.</summary>
    public        bool             IsOpen     => Status == AnnotationStatus.Open;

    /// <summary>
    /// A note with a start but zero length is a point, not a range.
    /// </summary>
    public bool     IsRange => Start is not null && Length > 0;
    /// <summary>Where this note ends. Null when the note has no start.</summary>
    public double? End     => Start + Length;
}
