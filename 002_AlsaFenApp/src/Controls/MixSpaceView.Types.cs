using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// The mix as a space: each track a sound placed around the listener.
public sealed partial class MixSpaceView : Control
{
    /// <summary>
    /// Scale and offset of the stage on screen; HalfStage is half its drawn extent.
    /// </summary>
    private readonly record struct View(double Scale, double X, double Y, double HalfStage);
    /// <summary>
    /// A drag remembers where it started and the placement and spread it started from, so each move
    /// is measured from the start rather than accumulated.
    /// </summary>
    private sealed record HandDrag(ulong Id, Point Start, MixSpacePlacement From, double SpreadStart);

    /// One sound and what is to be drawn for it. Its reach and width are its placement; what is heard of it, and whether the artist muted it, are the room's.
    private sealed record Item(ulong Id, string Name, Color Color, MixSpacePlacement Place, double[] Bands, double Level, bool Placed)
    { public bool Faded { get; init; } }

    /// A sound, seen from above, as it is heard: a lit region whose size is how much of the hearing it takes, whose width is how many outputs share it, the sound itself within that, its floor below.
    private readonly record struct Cloud(Item Item, Point Centre, double Size, double HalfWidth, double Depth, Point Floor);
}
