using System;
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.ViewModels;

/// <summary>
/// One entry in the browser's list. Field roles overlap between kinds instead of living
/// in a base type — a folder has no <c>Format</c>, for instance.
/// </summary>
public sealed record BrowserItem(string TypeId, string Name, string Detail, bool IsInstrument,
    BrowserItemKind Kind = BrowserItemKind.Device, string? Path = null, bool Missing = false,
    string? Preset = null, bool HasPresets = false, bool Expanded = false,
    double? Similarity = null, int Depth = 0, string? Format = null, string? Trailing = null)
{
    /// <summary>The glyph before the name — a chevron on containers, the content type on content.</summary>
    public IconKind Marker => this.Kind switch
    {
        BrowserItemKind.Folder or BrowserItemKind.VendorFolder => IconKind.ChevronRight,
        BrowserItemKind.Parent or BrowserItemKind.VendorParent => IconKind.ChevronUp,
        BrowserItemKind.Sample => IconKind.Sample,
        BrowserItemKind.Template => IconKind.Grid,
        _ => IconKind.Keys
    };

    /// <summary>
    /// Devices, folders and presets show no marker unless they are instruments; parents, samples
    /// and templates always show one.
    /// </summary>
    public bool HasMarker => this.Kind is not (BrowserItemKind.Device or BrowserItemKind.Folder
        or BrowserItemKind.VendorFolder or BrowserItemKind.Preset)
        || this.IsInstrument;

    /// <summary>
    /// Any entry with presets can expand, whatever its kind, as well as both folder kinds.
    /// </summary>
    public bool CanExpand => this.HasPresets || this.Kind is BrowserItemKind.VendorFolder or BrowserItemKind.Folder;

    /// <summary>
    /// Prefixes keep folder and vendor keys from colliding with a device type id or with each
    /// other. A vendor folder without a path is keyed by its name.
    /// </summary>
    public string ExpandKey => this.Kind == BrowserItemKind.Folder ? "folder:" + this.Path
        : this.Kind == BrowserItemKind.VendorFolder ? "vendor:" + (this.Path ?? this.Name) : this.TypeId;

    /// <summary>Whether the entry names the format it reads in.</summary>
    public bool HasFormat => !string.IsNullOrEmpty(this.Format);

    /// <summary>
    /// Empty rather than null when there is no format, so the label binds without a null check.
    /// </summary>
    public string FormatLabel => this.Format?.ToUpperInvariant() ?? "";

    /// <summary>The secondary line: details other than the format, which has a column of its own.</summary>
    public bool HasDetail => !this.HasFormat && this.Kind is not (BrowserItemKind.Folder or BrowserItemKind.VendorFolder)
        && !string.IsNullOrEmpty(this.Detail);

    public bool HasTrailing => !string.IsNullOrEmpty(this.Trailing);

    public bool IsDevice => this.Kind is BrowserItemKind.Device or BrowserItemKind.Preset;

    public bool IsPreset => this.Kind == BrowserItemKind.Preset;

    public IconKind Expander => this.Expanded ? IconKind.ChevronDown : IconKind.ChevronRight;

    /// <summary>Presets hang one step under their device.</summary>
    public Avalonia.Thickness Indent => new(14 * (this.IsPreset ? Math.Max(1, this.Depth) : this.Depth), 0, 0, 0);

    /// <summary>The match under a similarity search, as a percentage with no decimal place to argue about.</summary>
    public bool HasSimilarity => this.Similarity != null;

    /// <summary>
    /// Similarity is taken as a fraction: 0.876 reads "88%".
    /// </summary>
    public string SimilarityLabel => this.Similarity is { } s ? $"{(int)Math.Round(s * 100)}%" : "";

    /// <summary>Only samples with a path answer "find similar" — an effect has no timbre to compare.</summary>
    public bool CanFindSimilar => this.Kind == BrowserItemKind.Sample && !string.IsNullOrEmpty(this.Path);

    /// <summary>Whether the entry is a device that names its format, that is, a plug-in.</summary>
    public bool IsPlugin => this.HasFormat && this.IsDevice;

    /// <summary>A picture of the plug-in's window, once one has been opened. Null before that, and for everything else.</summary>
    public Bitmap? Picture => this.IsPlugin ? PluginPreviewLibrary.Shared.Get(this.TypeId) : null;

    /// <summary>
    /// Reads the shared preview library on each call, so it turns true once a picture is stored.
    /// </summary>
    public bool HasPicture => this.Picture is not null;

    /// <summary>
    /// The first letters of the first two words split on spaces, hyphens and underscores, so
    /// "Grand-piano pad" gives "GP". A name with no letters or separators gives an empty string.
    /// </summary>
    public string Initials => string.Concat(this.Name.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries)
        .Take(2).Select(w => char.ToUpperInvariant(w[0])));

    /// <summary>
    /// Until a window picture exists the hint adds how to get one.
    /// </summary>
    public string PictureHint => this.HasPicture ? this.Detail
        : this.Detail + "\nOpen the plug-in once to see its window here.";
}

/// <summary>
/// One group in the category tree. <see cref="Key"/> optionally names the group for the host.
/// </summary>
public sealed record BrowserSection(BrowserCategory Category, string Name, string? Key = null)
{
    /// <summary>
    /// Same text as Name under another property name.
    /// </summary>
    public string Title => Name;

    /// <summary>The category's own symbol; samples other than the clips show as a folder.</summary>
    public IconKind Icon => this.Category switch
    {
        BrowserCategory.Favorites => IconKind.Star,
        BrowserCategory.Instruments => IconKind.Keys,
        BrowserCategory.AudioEffects => IconKind.Wave,
        BrowserCategory.MidiEffects => IconKind.MidiEffect,
        BrowserCategory.Modulators => IconKind.Modulation,
        BrowserCategory.Plugins => IconKind.Plugin,
        BrowserCategory.Samples => this.Name == "Clips" ? IconKind.File : IconKind.Folder,
        BrowserCategory.Templates => IconKind.Grid,
        _ => IconKind.Dot
    };

    /// <summary>Each category's group color.</summary>
    public string IconColor => this.Category switch
    {
        BrowserCategory.Favorites => "#FFB000",
        BrowserCategory.Instruments => "#5AA9E6",
        BrowserCategory.AudioEffects => "#4FC36A",
        BrowserCategory.MidiEffects => "#E8C547",
        BrowserCategory.Modulators => "#C084FC",
        BrowserCategory.Plugins => "#03C3D5",
        BrowserCategory.Templates => "#F28C5A",
        _ => "#A6A6A6"
    };
}
