/*
 * Creates a pattern on the current track by running the pattern.create command with the given
 * start and length, then switches to the clip view.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class MainWindow
{
    private void CreatePattern(double start, double length)
    {
        // A track must be present here. The null-forgiving operator lets a null track throw when
        // Id is read.
        vm.Execute("pattern.create", new JsonObject { ["trackId"] = track!.Id, ["start"] = start, ["length"] = length });
        vm.ShowClipView();
    }
}
