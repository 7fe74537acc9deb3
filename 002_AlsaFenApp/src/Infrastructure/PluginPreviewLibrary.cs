using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Media.Imaging;

namespace AlsaFen.App.Infrastructure;

/// <summary>
/// Pictures of plug-in windows by plug-in type, shared by every project (the browser shows them);
/// the latest picture of a type replaces the one before.
/// </summary>
public sealed class PluginPreviewLibrary
{
    public static PluginPreviewLibrary Shared { get; } = new();

    private readonly Dictionary<string, Bitmap> _pictures = new();

    public Bitmap? Get(string type) => _pictures.GetValueOrDefault(type);

    /// <summary>Keeps a plug-in window's picture (PNG); one without detail (a blank window) is ignored.</summary>
    public void Store(string type, byte[] png)
    {
        Bitmap image;
        try { using var stream = new MemoryStream(png); image = new Bitmap(stream); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException) { return; }
        if (!PluginThumbnailCache.HasDetail(image)) { image.Dispose(); return; }
        if (_pictures.Remove(type, out var old)) old.Dispose();
        _pictures[type] = image;
    }
}
