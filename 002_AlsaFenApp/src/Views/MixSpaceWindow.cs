/*
 * Holds the state for one part of a window class: its view, a checkbox, flags, copied values and
 * records of what it last showed.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;

namespace AlsaFen.App.Views;

public sealed partial class MixSpaceWindow : Window
{
    /// <summary>
    /// Get-only, so only a constructor or initializer can set it.
    /// </summary>
    public MixSpaceView View { get; }
    private string _note;
    private readonly CheckBox _handsBox;
    private bool _fillingCameras;
    private bool _handsWanted;
    private bool _handsFed;

    private ulong? _copiedMotion, _copiedPlace;

    private MixSpaceMotionGraph _motionGraph;
    private string? _soundsShown;
    private (ulong, string)? _keyTableShown;
}
