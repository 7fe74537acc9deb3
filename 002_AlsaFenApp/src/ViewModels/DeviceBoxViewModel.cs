using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AlsaFen.Engine;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.App.ViewModels;

/// <summary>
/// A view model whose device params can be set and recorded as gestures.
/// </summary>
public interface IParamOwner
{
    void SetParam(string paramId, double value);

    /// <summary>Open a native automation recording gesture for this param.</summary>
    IDisposable BeginGesture(string label);

    /// <summary>
    /// Plugin-device coordinates the macro rack binds to (device-box uuid,
    /// field id), or null when this owner is not a plugin device.
    /// </summary>
    (ulong BoxUuid, ulong Field)? ParamDevice => null;

    /// <summary>Session owning the macro rack, or null when unreachable.</summary>
    DawSession? ParamSession => null;
}

/// <summary>
/// A mapping from a modulator slot to one device param.
/// </summary>
public sealed class ModulationRowViewModel : ObservableObject
{
    private readonly DeviceBoxViewModel _owner;
    private string _target;
    private double _depthPercent;
    private double _min;
    private double _max;

    public ModulationRowViewModel(DeviceBoxViewModel box, ulong id)
    {
        _owner = box;
        _target = "";
        Id = id;
    }

    public ulong Id { get; }

    public string Target
    {
        get => _target;
        internal set => Set(ref _target, value);
    }

    public double DepthPercent
    {
        get => _depthPercent;
        internal set => Set(ref _depthPercent, value);
    }

    /// <summary>
    /// Macro rows use an absolute min/max range; other rows use a relative depth, and the two flags
    /// are always opposite.
    /// </summary>
    public bool IsMacroMapping => _owner.IsMacroRack;

    public bool IsRelativeMapping => !IsMacroMapping;

    public double RangeMin
    {
        get => _min;
        internal set => Set(ref _min, value);
    }

    public double RangeMax
    {
        get => _max;
        internal set => Set(ref _max, value);
    }

    public double TargetMinimum { get; private set; }

    public double TargetMaximum { get; private set; }

    /// <summary>
    /// Copies the parameter's full bounds, then fills the row's range from the model, falling back
    /// to those bounds for any end the model leaves unset.
    /// </summary>
    internal void UpdateRange(ModulationModel model, DeviceParamInfo info)
    {
        TargetMinimum = info.Min;
        TargetMaximum = info.Max;
        Raise(nameof(TargetMinimum));
        Raise(nameof(TargetMaximum));

        // A model with only Min set, on a parameter spanning 0 to 1, yields RangeMin from the
        // model and RangeMax of 1.
        var min = model.Min;
        RangeMin = min.HasValue ? min.Value : info.Min;
        var max = model.Max;
        RangeMax = max.HasValue ? max.Value : info.Max;
    }

    /// <summary>
    /// Only one end changes per call; the other end is resent from the current row state, so both
    /// ends always travel together.
    /// </summary>
    public void SetRange(bool minimum, double value)
    {
        _owner.Owner.Execute("macro.setRange", new JsonObject
        {
            ["id"] = Id,
            ["min"] = minimum ? value : RangeMin,
            ["max"] = minimum ? RangeMax : value,
        });
    }

    /// <summary>Depth edit from a handle or the numeric box, in percent.</summary>
    public void SetDepth(double percent)
    {
        // The percent is clamped to -100..100 and sent as a fraction, so 150 becomes 1.0 and -40
        // becomes -0.4.
        _owner.Owner.Execute("modulation.setDepth", new JsonObject
        {
            ["id"] = Id,
            ["depth"] = Math.Clamp(percent, -100.0, 100.0) / 100.0,
        });
    }

    /// <summary>
    /// The gesture label follows the rack kind: macro racks edit ranges, other racks edit depths.
    /// </summary>
    public IDisposable BeginGesture()
        => _owner.BeginGesture(IsMacroMapping ? "Set Macro Range" : "Set Modulation Depth");

    public void Remove() => _owner.Owner.Execute("modulation.unmap", new JsonObject { ["id"] = Id });
}
