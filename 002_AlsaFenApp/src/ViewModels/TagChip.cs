namespace AlsaFen.App.ViewModels;

/// <summary>A tag filter chip with its usage count and selection state.</summary>
public sealed record TagChip(string Tag, int Count, bool Selected)
{
    /// <summary>
    /// A count of zero or below shows the bare tag; ("drums", 3) gives "drums 3".
    /// </summary>
    public string Label => Count <= 0 ? Tag : $"{Tag} {Count}";
}
