using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Engine.HandTracking;

namespace AlsaFen.App.Views;

public sealed partial class MixSpaceWindow : Window
{
    private readonly MainViewModel _vm;
    public MixSpaceView View { get; }
    private readonly DispatcherTimer _timer;
    private string _note;
    private readonly TextBlock _place;

    private readonly TextBlock _masking;

    private readonly Button _placeAll;

    private readonly CheckBox _handsBox;
    private readonly ComboBox _camera;
    private List<Camera> _cameras;
    private bool _fillingCameras;
    private readonly TextBlock _handsStatus;

    private readonly HandGestures _gestures;
    private bool _handsWanted;
    private bool _handsFed;

    private readonly DragNumberBox _patternBars, _patternSwing, _patternDepth;
    private readonly CheckBox _patternSection;

    private readonly ComboBox _scenes;
    private readonly ComboBox _selections;
    private readonly Button _hearScene;
    /// <summary>
    /// Both are null until a value is stored; null means there is nothing to paste.
    /// </summary>
    private ulong? _copiedMotion, _copiedPlace;

    private readonly TextBox[] _numbers;
    private MixSpaceMotionGraph _motionGraph;
    private readonly TextBlock _planes;
    private readonly StackPanel _soundPanel, _soundRows;
    private readonly TextBox _soundSearch;
    /// <summary>
    /// This starts as null, so any first search text differs from it.
    /// </summary>
    private string? _soundsShown;
    private readonly StackPanel _keyTable;
    /// <summary>
    /// A set holds each key time once, and doubles are compared exactly, so a time picked after
    /// rounding counts as a different key.
    /// </summary>
    private readonly HashSet<double> _keyPicked = [];
    private List<MixSpaceKeyframe>? _copiedKeys;
    /// <summary>
    /// This starts as null, so the first shown pair never equals it.
    /// </summary>
    private (ulong, string)? _keyTableShown;
}
