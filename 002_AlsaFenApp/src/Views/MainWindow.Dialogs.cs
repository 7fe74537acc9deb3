/*
 * Switches the timeline between an adaptive grid, whose level defaults to 0, and a fixed grid
 * picked by index.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Interchange;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Only the adaptive level is stored here. FixedIndex keeps its old value, and FixedGrid
    /// likewise leaves AdaptiveLevel untouched.
    /// </summary>
    private void AdaptiveGrid(int level = 0)
    {
        timeline.AdaptiveGrid = true;
        timeline.AdaptiveLevel = level;
    }

    private void FixedGrid(int index)
    {
        timeline.AdaptiveGrid = false;
        timeline.FixedIndex = index;
    }
}
