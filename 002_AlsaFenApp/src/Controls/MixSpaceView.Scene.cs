using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>The scene itself: what is drawn (<see cref="Refresh"/> reads it from the session) and
/// the order the layers are painted in.</summary>
public sealed partial class MixSpaceView : Control
{
    /// <summary>
    /// Re-reads every sound from the session: its placement, colour, band levels and loudness, and
    /// the pairs that mask each other. Tracks hidden or filtered out are left out; muted tracks
    /// are drawn faded. Placed sounds are the tracks carrying a Mix Space device; the others are
    /// shown dimly where they would land.
    /// </summary>
    internal void Refresh()
    {
        var session = _vm.Session;
        if (session.IsDisposed)
        {
            _items = new();
            _overlaps = new();
            InvalidateVisual();
            return;
        }

        IReadOnlyList<MixSpaceObject> objects;
        IReadOnlyList<MixSpaceOverlap> overlaps;
        try
        {
            (objects, overlaps) = session.MixSpaceAnalysis(Bands, Together);
        }
        catch (ArgumentException)
        {
            (objects, overlaps) = (Array.Empty<MixSpaceObject>(), Array.Empty<MixSpaceOverlap>());
        }
        var placed = objects.ToDictionary(o => o.TrackId);

        var tracks = session.Project.Tracks.Where(t => t.Type != TrackType.Return || placed.ContainsKey(t.Id)).ToList();
        var heard = tracks.Select(t => (t.Id, Level: session.MixSpaceLevelHeard(t.Id)))
            .Where(x => x.Level is { } l && double.IsFinite(l)).ToDictionary(x => x.Id, x => x.Level!.Value);
        _levels = heard.Count > 0 ? (heard.Values.Min(), heard.Values.Max()) : null;

        var items = new List<Item>();
        foreach (var track in tracks)
        {
            var place = session.MixSpacePlacementOf(track.Id);
            if (!Passes(track.Id, place)) continue;
            var isPlaced = placed.TryGetValue(track.Id, out var found);
            var bands = isPlaced ? found!.Bands : session.MixSpaceBandsHeard(track.Id);
            double level = 0.5;
            if (heard.TryGetValue(track.Id, out var lufs) && _levels is { } range && range.High > range.Low)
                level = (lufs - range.Low) / (range.High - range.Low);
            var faded = track.Mute || (Highlighted.Count > 0 && !Highlighted.Contains(track.Id));
            items.Add(new Item(track.Id, track.Name, ColorFor(track, place), place, bands ?? [], level, isPlaced)
                { Faded = faded });
        }
        _items = items;
        var shown = items.Select(i => i.Id).ToHashSet();
        _overlaps = overlaps.Where(o => shown.Contains(o.A) && shown.Contains(o.B)).ToList();
        InvalidateVisual();
    }

    /// <summary>A sound's place in the photograph's world: metres across, up, and into the stage.</summary>
    private (double X, double Y, double Z) Position(double azimuth, double distance, double height) =>
        World(Fit(), azimuth, distance, height);

    /// <summary>How far out a distance sits on the top-down plan: 0.12 of the radius at 0.5 m up to
    /// the rim at 40 m, on a log scale (the inverse of <see cref="TopPlace"/>).</summary>
    internal static double TopShare(double distance) =>
        0.12 + 0.88 * Math.Log(Math.Clamp(distance, 0.5, 40) / 0.5) / Math.Log(80);

    /// <summary>Paints the scene, back to front: room (photograph or plan), grid and planes, paths,
    /// masking lines, the sounds, their markers, and the hand cursor.</summary>
    private void RenderScene(DrawingContext ctx)
    {
        var view = Fit();
        var dark = ColorOf("Nd.Brush.Display");
        var time = Clock.Elapsed.TotalSeconds;
        var selected = _vm.Session.IsDisposed ? null : _vm.Session.SelectedTrackId;

        if (TopView) DrawTopRoom(ctx);
        else
        {
            if (Room.Value is { } room)
                ctx.DrawImage(room, new Rect(view.X, view.Y, PhotoWidth * view.Scale, PhotoHeight * view.Scale));
            if (ShowGrid) DrawGrid(ctx, view, dark);
            DrawPlanes(ctx, view, dark);
        }
        DrawGuides(ctx, view);
        DrawAllPaths(ctx, view, selected);
        if (selected is { } behind && !TopView) DrawMotion(ctx, view, behind, behind: true);

        var clouds = Clouds(view);
        if (ShowMasking) DrawLiveCollisions(ctx, clouds);
        if (ShowRelations) DrawLinks(ctx);
        foreach (var cloud in clouds)
            DrawSound(ctx, cloud, cloud.Item.Id == selected || _group.Contains(cloud.Item.Id), time);
        if (TopView) DrawTopHeights(ctx, clouds);
        DrawPinned(ctx, clouds);
        DrawPhase(ctx, clouds);
        DrawRecording(ctx, clouds);
        DrawMagnet(ctx, view, clouds);
        DrawSoloBox(ctx, clouds);
        if (selected is { } front && !TopView) DrawMotion(ctx, view, front, behind: false);

        // The listener sits in front of the stage, over everything placed behind it.
        if (!TopView && Listener.Value is { } listener)
        {
            var target = new Rect(view.X + ListenerArea.X * view.Scale, view.Y + ListenerArea.Y * view.Scale,
                ListenerArea.Width * view.Scale, ListenerArea.Height * view.Scale);
            var size = listener.Size;
            var source = Math.Abs(size.Width - PhotoWidth) < 1 && Math.Abs(size.Height - PhotoHeight) < 1
                ? ListenerArea : new Rect(size);
            ctx.DrawImage(listener, source, target);
        }
        if (ShowEnergy) DrawEnergy(ctx);
        if (HandControl)
        {
            DrawHandCursor(ctx);
            DrawHandInset(ctx, ColorOf("Nd.Brush.Accent"));
        }
    }

    /// <summary>
    /// The heard power of the placed, unfaded sounds by direction: <paramref name="sectors"/> equal
    /// slices from −90° to +90°, as shares of the total (all zero when nothing is heard). A sound's
    /// power (from its heard loudness) is spread evenly across its width.
    /// </summary>
    private double[] EnergyByAzimuth(int sectors)
    {
        var energy = new double[sectors];
        if (_vm.Session.IsDisposed) return energy;
        foreach (var item in _items.Where(i => i.Placed && !i.Faded))
        {
            if (_vm.Session.MixSpaceLevelHeard(item.Id) is not { } lufs || !double.IsFinite(lufs)) continue;
            var power = Math.Pow(10, lufs / 10);
            // Width 1 spans about 45 degrees; nine samples share the power.
            var spread = Math.Clamp(item.Place.Width, 0, 4) * 45;
            for (var k = 0; k < 9; k++)
            {
                var azimuth = Math.Clamp(item.Place.Azimuth + spread * (k / 8.0 - 0.5), -90, 90);
                var index = Math.Clamp((int)((azimuth + 90) / 180 * sectors), 0, sectors - 1);
                energy[index] += power / 9;
            }
        }
        var total = energy.Sum();
        if (total > 0)
            for (var i = 0; i < sectors; i++) energy[i] /= total;
        return energy;
    }
}
