/*
 * Shows a device box that displays the note and play type of each patch arriving on the app-wide
 * event bus, and lets the user drag its canvas inside the control. Patch events are posted to the
 * UI thread, where the note text and play-type pseudo-classes are updated. Dragging works only
 * after Loaded installs a TranslateTransform and hooks the pointer handlers: press records the
 * grab offset, move shifts the transform, release ends the drag.
 */
namespace AlsaFen.App.Views;

using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.ViewModels;

/// <summary>
/// 设备框组件
/// </summary>
public partial class DeviceBox : UserControl
{
    public delegate void DeviceBoxResetEventHandler(DeviceBox sender);
    /// <summary>
    /// Raised by the context menu's reset action, after StateType is set to 0, with this box as
    /// sender.
    /// </summary>
    public event DeviceBoxResetEventHandler? OnDeviceBoxReset;

    // 参数单元模板
    private static readonly FuncDataTemplate ParamCellTemplate =
        new FuncDataTemplate<object>((_, _) => new ParamCell());
    
    /// <summary>
    /// Moves the canvas while dragging. It is null until Loaded runs, and the pointer handlers
    /// return early while it is null.
    /// </summary>
    private TranslateTransform? _deviceBoxTransform;
    /// <summary>
    /// Pointer position minus the transform offset at press time, so the grabbed point stays under
    /// the pointer.
    /// </summary>
    private double _dragOffsetX;
    private double _dragOffsetY;
    private double _originalDeviceBoxLeft;
    private double _originalDeviceBoxTop;
    private bool _isDragging = false;

    public DeviceBox()
    {
        InitializeComponent();
        
        Loaded += OnDeviceBoxLoaded;
        
        // 订阅配线事件接收
        AppEventBus.Instance.OnPatchSent += OnPatchReceived;
    }

    /// <summary>
    /// 处理配线传送事件  更新显示文本和样式 
    /// </summary>
    private void OnPatchReceived(uint midiNumber, string playType)
    {
        // Posted so that the control updates run on the UI thread, whichever thread raised the
        // event.
        Dispatcher.UIThread.Post(() =>
        {
            // 更新音符显示文本
            var noteIdTextBlock = this.FindControl<TextBlock>("NoteIdTextBlock");
            if (noteIdTextBlock != null)
            {
                noteIdTextBlock.Text = $"{InstrumentsManager.NoteName(midiNumber)}";
            }
            
            // 根据playType更新类名 
            PlayType = playType;
            // Exactly one of four pseudo-classes is set true, which clears the previous style. An
            // unrecognised playType clears all four.
            UpdateDisplayStyle(playType);
            
            System.Diagnostics.Debug.WriteLine($"[DeviceBox] Patch received: {InstrumentsManager.NoteName(midiNumber)} [{playType}]");
        });
    }

    /// <summary>
    /// 更新显示样式 
    /// </summary>
    private void UpdateDisplayStyle(string playType)
    {
        // 通过类名更新样式  XAML中定义了不同playType对应的背景色 
        PseudoClasses.Set("keyboard", playType == "keyboard");
        PseudoClasses.Set("beatpad", playType == "beatpad");
        PseudoClasses.Set("line", playType == "line");
        PseudoClasses.Set("break", playType == "break");
    }

    /// <summary>
    /// 获取DeviceBox的显示文本 
    /// </summary>
    public string DisplayText
    {
        get
        {
            var noteIdTextBlock = this.FindControl<TextBlock>("NoteIdTextBlock");
            // Falls back to "--" when the text block is not found or has no text.
            return noteIdTextBlock?.Text ?? "--";
        }
    }

    private void OnDeviceBoxLoaded(object? sender, RoutedEventArgs e)
    {
        if (DeviceBoxCanvas == null) return;

        // Reuse a TranslateTransform set in XAML, otherwise install a new one so dragging has a
        // transform to move.
        if (DeviceBoxCanvas.RenderTransform is TranslateTransform transform)
            _deviceBoxTransform = transform;
        else
            DeviceBoxCanvas.RenderTransform = _deviceBoxTransform = new TranslateTransform();

        _originalDeviceBoxLeft = Canvas.GetLeft(DeviceBoxCanvas);
        _originalDeviceBoxTop = Canvas.GetTop(DeviceBoxCanvas);

        // 绑定事件
        DeviceBoxCanvas.PointerPressed += OnDeviceBoxPointerPressed;
        DeviceBoxCanvas.PointerMoved += OnDeviceBoxPointerMoved;
        DeviceBoxCanvas.PointerReleased += OnDeviceBoxPointerReleased;

        // 创建自定义右键菜单 
        DeviceBoxCanvas.ContextFlyout = FluentUIFactory.CreateDeviceBoxMenu(() =>
        {
            // Reset action: clear the shared StateType first, then notify listeners with this box.
            DeviceBox.StateType = 0;
            OnDeviceBoxReset?.Invoke(this);
        });
    }

    private void OnDeviceBoxPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DeviceBoxCanvas == null || _deviceBoxTransform == null) return;

        var p = e.GetPosition(this);
        _dragOffsetX = p.X - _deviceBoxTransform.X;
        _dragOffsetY = p.Y - _deviceBoxTransform.Y;
        _isDragging = true;
    }

    private void OnDeviceBoxPointerMoved(object? sender, PointerEventArgs e)
    {
        if (DeviceBoxCanvas == null || _deviceBoxTransform == null || !_isDragging) return;

        var p = e.GetPosition(this);
        // Keeps the box inside the control. With Bounds.Width 400 and canvas width 120, x stays in
        // 0..280, so a pointer at 300 with offset 50 gives 250. Math.Max keeps the upper bound at
        // least 0, because Math.Clamp throws when max is below min.
        var x = Math.Clamp(p.X - _dragOffsetX, 0, Math.Max(0, Bounds.Width - DeviceBoxCanvas.Width));
        var y = Math.Clamp(p.Y - _dragOffsetY, 0, Math.Max(0, Bounds.Height - DeviceBoxCanvas.Height));

        _deviceBoxTransform.X = x;
        _deviceBoxTransform.Y = y;
    }

    private void OnDeviceBoxPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Ends the drag, so later moves are ignored until the next press sets a new offset.
        _isDragging = false;
    }


}
