/*
 * Lazily builds three custom 32×32 cursors by drawing vector shapes into a bitmap, and caches each
 * one in a static field the first time it is read. Each cursor is drawn in layers: a wide light
 * stroke goes down first as a halo, then filled parts and darker outlines are painted over it,
 * because later draws cover earlier ones. If building a cursor throws, a standard cross cursor is
 * returned in its place. That fallback is cached like a real cursor, so creation is not attempted
 * again.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AlsaFen.App.Infrastructure;

public static class AppCursors
{
    private static Cursor? _pencil;
    private static Cursor? _scissors;
    private static Cursor? _wand;

    /// <summary>
    /// The `??=` caches whatever `TryCreate` returns, including the fallback, so a failed build is
    /// never retried for the life of the process.
    /// </summary>
    public static Cursor Pencil => _pencil ??= TryCreate(CreatePencil, StandardCursorType.Cross);
    public static Cursor Scissors => _scissors ??= TryCreate(CreateScissors, StandardCursorType.Cross);
    public static Cursor Wand => _wand ??= TryCreate(CreateWand, StandardCursorType.Cross);

    /// <summary>
    /// The bare catch turns any exception from the drawing factory into the standard cursor, so
    /// reading one of the properties never throws from here.
    /// </summary>
    private static Cursor TryCreate(Func<Cursor> factory, StandardCursorType fallback)
    {
        try
        {
            return factory();
        }
        catch
        {
            return new Cursor(fallback);
        }
    }

    private static Cursor CreatePencil()
    {
        var size = new PixelSize(32, 32);
        // At 96 DPI one drawing unit maps to one pixel, so the path coordinates below are pixel
        // positions inside the 32×32 image.
        var bitmap = new RenderTargetBitmap(size, new Vector(96, 96));
        using (var ctx = bitmap.CreateDrawingContext())
        {
            var outline = new Pen(new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)), 1.4);
            var seam = new Pen(new SolidColorBrush(Color.FromRgb(0x28, 0x28, 0x28)), 0.8);
            var eraserStroke = new SolidColorBrush(Color.FromRgb(0x23, 0x23, 0x23));
            var wood = new SolidColorBrush(Color.FromRgb(0xE1, 0xB9, 0x7D));
            var body = new SolidColorBrush(Color.FromRgb(0xFF, 0xC8, 0x2D));
            var body2 = new SolidColorBrush(Color.FromRgb(0xD7, 0x91, 0x0F));
            var metal = new SolidColorBrush(Color.FromRgb(0xBE, 0xBE, 0xC3));
            var ferrule = new SolidColorBrush(Color.FromRgb(0xF5, 0x78, 0x82));

            var pencil = StreamGeometry.Parse("M 2,29 L 6,23 L 9,20 L 21,8 L 24,5 L 26,3 L 29,6 L 27,8 L 24,11 L 12,23 L 9,26 L 8,27 Z");
            ctx.DrawGeometry(null, new Pen(Brushes.White, 2.6), pencil);

            var tip = StreamGeometry.Parse("M 24,5 L 26,3 L 29,6 L 27,8 Z");
            ctx.DrawGeometry(ferrule, outline, tip);
            var ridges = StreamGeometry.Parse("M 21,8 L 24,5 L 27,8 L 24,11 Z");
            ctx.DrawGeometry(metal, outline, ridges);
            // A seam line runs diagonally across the `ridges` quad, from (22.5,6.5) to (25.5,9.5).
            ctx.DrawLine(seam, new Point(22.5, 6.5), new Point(25.5, 9.5));

            // The long section is split along the diagonal from (10.5,21.5) to (22.5,9.5) into two
            // strips with different fills.
            var outer = StreamGeometry.Parse("M 9,20 L 21,8 L 22.5,9.5 L 10.5,21.5 Z");
            ctx.DrawGeometry(body, seam, outer);
            var inner = StreamGeometry.Parse("M 10.5,21.5 L 22.5,9.5 L 24,11 L 12,23 Z");
            ctx.DrawGeometry(body2, seam, inner);
            var lead = StreamGeometry.Parse("M 6,23 L 9,20 L 12,23 L 8,27 Z");
            ctx.DrawGeometry(wood, outline, lead);
            // This small triangle sits at (2,29), the lower-left end of the outline, which is also
            // the hotspot.
            var point = StreamGeometry.Parse("M 2,29 L 5,24 L 7,26 Z");
            ctx.DrawGeometry(eraserStroke, outline, point);
            ctx.DrawGeometry(null, outline, pencil);
        }

        // The hotspot (2,29) is the first vertex of the outline path, so the click point is the
        // drawn lower-left end.
        return new Cursor(bitmap, new PixelPoint(2, 29));
    }

    private static Cursor CreateWand()
    {
        var size = new PixelSize(32, 32);
        var bitmap = new RenderTargetBitmap(size, new Vector(96, 96));
        using (var ctx = bitmap.CreateDrawingContext())
        {
            var outline = new Pen(new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)), 1.2);
            var handle = StreamGeometry.Parse("M 26,29 L 29,26 L 12,9 L 9,12 Z");
            // The handle runs diagonally from (26,29) up to (9,12). It gets the white halo first
            // and then a dark fill, with a light cap drawn over its upper end.
            ctx.DrawGeometry(null, new Pen(Brushes.White, 2.6), handle);
            ctx.DrawGeometry(new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x32)), outline, handle);
            ctx.DrawGeometry(new SolidColorBrush(Color.FromRgb(0xEB, 0xEB, 0xF0)), outline,
                StreamGeometry.Parse("M 12,9 L 9,12 L 11,14 L 14,11 Z"));

            var star = StreamGeometry.Parse("M 6,1 L 7.4,4.6 L 11,6 L 7.4,7.4 L 6,11 L 4.6,7.4 L 1,6 L 4.6,4.6 Z");
            // A black 2.2 stroke under the star acts as its halo. The star spans 1 to 11 on both
            // axes, so its centre is (6,6), the hotspot.
            ctx.DrawGeometry(null, new Pen(Brushes.Black, 2.2), star);
            ctx.DrawGeometry(new SolidColorBrush(Color.FromRgb(0xFF, 0xD2, 0x3C)),
                new Pen(new SolidColorBrush(Color.FromRgb(0x78, 0x50, 0x00)), 0.8), star);
        }

        return new Cursor(bitmap, new PixelPoint(6, 6));
    }

    private static Cursor CreateScissors()
    {
        var size = new PixelSize(32, 32);
        var bitmap = new RenderTargetBitmap(size, new Vector(96, 96));
        using (var ctx = bitmap.CreateDrawingContext())
        {
            var outline = new Pen(Brushes.White, 2.5);
            var thin = new Pen(new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)), 1.3);
            var bladeEdge = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF5));
            var bladeSpine = new SolidColorBrush(Color.FromRgb(0xCD, 0xD2, 0xD7));
            var chrome = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x00));
            var pivot = new SolidColorBrush(Color.FromRgb(0x28, 0x28, 0x28));

            var blade1 = StreamGeometry.Parse("M 3,7 L 11,11 L 13,13 L 9,13 L 5,9 Z");
            var blade2 = StreamGeometry.Parse("M 7,3 L 11,11 L 13,13 L 13,9 L 9,5 Z");
            var h1 = StreamGeometry.Parse("M 13,13 L 15,19 C 14,26 23,26 23,19 C 23,14 17,14 15,15 Z");
            var h2 = StreamGeometry.Parse("M 13,13 L 19,15 C 26,14 26,23 19,23 C 14,23 14,17 15,15 Z");

            // All four shapes get their white halo before any fill. This keeps the halos
            // underneath everything, even where the shapes overlap.
            ctx.DrawGeometry(null, outline, blade1);
            ctx.DrawGeometry(null, outline, blade2);
            ctx.DrawGeometry(null, outline, h1);
            ctx.DrawGeometry(null, outline, h2);

            ctx.DrawGeometry(bladeEdge, thin, blade1);
            ctx.DrawGeometry(bladeSpine, thin, blade2);
            // The bright line from (6,6) to (12,12) starts at the hotspot and ends at the pivot.
            ctx.DrawLine(new Pen(bladeEdge, 1.0), new Point(6, 6), new Point(12, 12));

            ctx.DrawGeometry(chrome, thin, h1);
            ctx.DrawGeometry(chrome, thin, h2);
            // A transparent fill adds nothing over the handle colour, so these circles show only
            // as thin rings.
            ctx.DrawEllipse(Brushes.Transparent, thin, new Point(18, 20), 2.5, 2.5);
            ctx.DrawEllipse(Brushes.Transparent, thin, new Point(20, 18), 2.5, 2.5);

            ctx.DrawEllipse(pivot, thin, new Point(12, 12), 2.2, 2.2);
            // A small white dot is drawn over the centre of the dark pivot circle.
            ctx.DrawEllipse(Brushes.White, null, new Point(12, 12), 0.7, 0.7);
        }

        return new Cursor(bitmap, new PixelPoint(6, 6));
    }
}
