/*
 * Shows one automation target per track header and sends point edits for it to the owner as named
 * commands. RefreshAutomation is the hub: it reloads the shown target's range, device parameter
 * info and formatter from the session, and falls back to Volume when the session rejects the
 * target. It then rebuilds AutomationRows and raises the dependent properties. ToPosition and
 * FromPosition convert between a value and its 0..1 lane position; every point edit converts the
 * pointer position through FromPosition before sending it. Each command carries the track id and
 * the string form of ShownTarget as it is at the moment of the call.
 */
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using System.Globalization;
using System.Text.Json.Nodes;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;

namespace AlsaFen.App.ViewModels;

public sealed partial class TrackViewModel
{
    /// <summary>
    /// Reads the owner's flag, so every track of the owner shares one mode; RaiseAutomationMode is
    /// how a change of it reaches this track's bindings.
    /// </summary>
    public bool AutomationMode => _owner.AutomationMode;

    // ---- automation (mode is global; lanes belong to the track or master) ----
    internal void RaiseAutomationMode()
    {
        // Runs before the raises so that AutomationRows and the shown lane are current when Height
        // re-reads AutomationRows.Count through AutomationExpansionHeight.
        RefreshAutomation();
        Raise(nameof(AutomationMode));
        Raise(nameof(ShowTakeLanes));
        Raise(nameof(ShowMixerRow));
        Raise(nameof(ShowInputRow));
        Raise(nameof(ShowAutomationRow));
        Raise(nameof(ShowAllAutomation));
        Raise(nameof(Height));
    }

    public AutomationTarget ShownTarget
    {
        get => _shownTarget;
        // The refresh and the name raise happen only when Set reports a change, so assigning the
        // same target again does nothing.
        set { if (Set(ref _shownTarget, value, nameof(ShownTarget))) { RefreshAutomation(); Raise(nameof(ShownTargetName)); } }
    }
    public string ShownTargetName => _owner.AutomationTargetName(Id, _shownTarget);
    public AutomationLane? ShownLane
    {
        get => _shownLane;
        private set => Set(ref _shownLane, value, nameof(ShownLane));
    }
    /// <summary>
    /// Queried from the session on every read, with no cached copy.
    /// </summary>
    public bool ShownOverridden => _owner.Session.IsAutomationOverridden(Id, _shownTarget);
    public bool ShownStepped => _range.Stepped;
    public bool ShownLogarithmic => _shownParam?.Logarithmic ?? false;

    /// <summary>
    /// Null while no lane is shown. Logarithmic interpolation is requested only when the parameter
    /// is logarithmic and its minimum is above zero, because a logarithm of zero or a negative
    /// value is undefined.
    /// </summary>
    public double? AutomationValueAt(double beat) => ShownLane?.ValueAt(
        beat, ShownStepped, _shownParam is { Logarithmic: true, Min: > 0 });

    /// <summary>The value the control holds when no lane curve owns it.</summary>
    public double ShownStaticValue => _shownTarget.Kind switch
    {
        AutomationKind.Volume => VolumeDb,
        AutomationKind.Pan => Pan,
        AutomationKind.Send => Sends.FirstOrDefault(x => x.ReturnId == _shownTarget.Id)?.Db ?? -70,
        AutomationKind.DeviceParam when _shownParam is { } info => SafeParam(info),
        _ => 0
    };
    /// <summary>
    /// An ArgumentException from the session for this device or parameter id yields the parameter's
    /// default value instead of propagating.
    /// </summary>
    private double SafeParam(DeviceParamInfo info)
    {
        try { return _owner.Session.GetDeviceParam(Id, _shownTarget.Id, info.Id); }
        catch (ArgumentException) { return info.DefaultValue; }
    }

    /// <summary>
    /// Device parameters use their own scale. Other targets map linearly over _range, clamped to
    /// 0..1. For volume over -70..6, a value of -32 gives 38/76 = 0.5. A range with Max not above
    /// Min maps to 0, which avoids a division by zero.
    /// </summary>
    public double ToPosition(double value) => _shownParam is { } info
        ? ParamScale.ToPosition(info, value)
        : (_range.Max > _range.Min
            ? Math.Clamp((value - _range.Min) / (_range.Max - _range.Min), 0, 1)
            : 0);
    /// <summary>A value's position (0..1) on the shown lane, or null while no lane is shown.</summary>
    public double? AutomationPosition(double value) => ShownLane is null ? null : ToPosition(value);
    /// <summary>
    /// This is the inverse of ToPosition. The position is clamped to 0..1, spread over _range, then
    /// rounded when stepped. For a stepped range of 0..4, position 0.6 gives 2.4 and then 2.
    /// </summary>
    public double FromPosition(double position) => _shownParam is { } info
        ? ParamScale.FromPosition(info, position)
        : ((Func<double, double>)(v => _range.Stepped ? Math.Round(v) : v))
            (_range.Min + (_range.Max - _range.Min) * Math.Clamp(position, 0, 1));
    public string FormatAutomationValue(double value) => _shownTarget.Kind switch
    {
        AutomationKind.Volume or AutomationKind.Send => Decibels.Format(value),
        AutomationKind.Pan => FormatPan(value),
        _ => _shownFormat?.Invoke(value) ??
             value.ToString("0.###", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Returns null when the text does not parse. Without a formatter, the text is read as a plain
    /// number in the target's raw unit.
    /// </summary>
    public double? ParseAutomationValue(string text) => _shownTarget.Kind switch
    {
        AutomationKind.Volume or AutomationKind.Send =>
            NumericInput.Decibels(text),
        AutomationKind.Pan => NumericInput.Pan(text),
        // Device readouts are written in the scale's own unit, so they are
        // parsed in it and come back through the scale.
        _ => _shownFormat is { } format
            ? NumericInput.Invert(v => format(FromPosition(v)), text, 0, 1) is { } position
                ? FromPosition(position) : null
            : NumericInput.Number(text)
    };

    /// <summary>
    /// AutomationRange, DeviceParameters and DeviceParamFormatter can throw ArgumentException. The
    /// catch then falls back to Volume. Its range lookup sits outside the try, so a failure there
    /// propagates.
    /// </summary>
    internal void RefreshAutomation()
    {
        var session = _owner.Session;
        try
        {
            _range = session.AutomationRange(Id, _shownTarget);
            _shownParam = _shownTarget.Kind == AutomationKind.DeviceParam
                ? session.DeviceParameters(Id, _shownTarget.Id)
                      .FirstOrDefault(p => p.Id == _shownTarget.Param)
                : null;
            _shownFormat = _shownParam is null ? null
                : session.DeviceParamFormatter(Id, _shownTarget.Id, _shownTarget.Param);
        }
        catch (ArgumentException)
        {
            // The field is written directly because going through the ShownTarget setter would
            // re-enter RefreshAutomation. ShownTarget is therefore raised by hand.
            _shownTarget = AutomationTarget.Volume;
            _range = session.AutomationRange(Id, _shownTarget);
            _shownParam = null;
            _shownFormat = null;
            Raise(nameof(ShownTarget));
        }
        ShownLane = session.FindLane(Id, _shownTarget);
        Raise(nameof(ShownTargetName));
        Raise(nameof(ShownStepped));
        Raise(nameof(ShownLogarithmic));
        Raise(nameof(ShownOverridden));
        Raise(nameof(ShownStaticValue));
        // Id 0 reads the master's lanes. A track id the project cannot find gives an empty list,
        // so no lanes are added.
        var lanes = Id == 0 ? session.Project.Master.Automation
            : session.Project.FindTrack(Id)?.Automation ?? [];
        // The row order is: the previous rows (only when ShowAllAutomation), then targets whose
        // lanes have points, then the shown target. Distinct keeps first occurrences, so the shown
        // target appears once. Every row is a new AutomationRow object on each refresh.
        var targets = (ShowAllAutomation ? AutomationRows.Select(r => r.Target) : [])
            .Concat(lanes.Where(l => l.Points.Count > 0).Select(l => l.Target))
            .Append(ShownTarget).Distinct()
            .Select(target => new AutomationRow(this, target))
            .ToArray();
        AutomationRows = targets;
        Raise(nameof(AutomationRows));
        Raise(nameof(Height));
    }

    public IReadOnlyList<(string Label, string Group, AutomationTarget Target)> AutomationChoices() =>
        _owner.AutomationChoices(Id);
    /// <summary>Labelled targets this track has touched, for the Touched group.</summary>
    public IReadOnlyList<(AutomationTarget Target, string Label)> TouchedChoices() =>
        _owner.TouchedChoices(Id)
            .Select(c => (c.Item2, c.Item3)).ToList();

    // ---- automation editing: each drag is one undoable edit ----
    public IDisposable BeginAutomationGesture() => _owner.BeginGesture("Edit Automation");

    /// <summary>
    /// The value sent has already passed through FromPosition, so stepping and scaling apply here.
    /// Returns the index from the command's result, or -1 when the result or its index is missing.
    /// </summary>
    public int AddAutomationPoint(double beat, double position) => _owner.Execute("automation.addPoint", new JsonObject
    {
        ["trackId"] = Id,
        ["target"] = ShownTarget.ToString(),
        ["beat"] = beat,
        ["value"] = FromPosition(position)
    })?["index"]?.GetValue<int>() ?? -1;

    /// <summary>
    /// The index refers to a point in the lane of ShownTarget as it is when this runs.
    /// </summary>
    public void MoveAutomationPoint(int index, double beat, double position) =>
        _owner.Execute("automation.movePoint", new JsonObject
        {
            ["trackId"] = Id,
            ["target"] = ShownTarget.ToString(),
            ["index"] = index,
            ["beat"] = beat,
            ["value"] = FromPosition(position)
        });

    /// <summary>
    /// The curve is clamped to -1..1 before it is sent.
    /// </summary>
    public void SetAutomationCurve(int index, double curve) => _owner.Execute("automation.setCurve", new JsonObject
    {
        ["trackId"] = Id,
        ["target"] = ShownTarget.ToString(),
        ["index"] = index,
        ["curve"] = Math.Clamp(curve, -1, 1)
    });

    public void RemoveAutomationPoint(int index) => _owner.Execute("automation.removePoint", new JsonObject
    {
        ["trackId"] = Id,
        ["target"] = ShownTarget.ToString(),
        ["index"] = index
    });

    /// <summary>
    /// Removes the points of the shown target's lane only.
    /// </summary>
    public void ClearShownAutomation() => _owner.Execute("automation.clear", new JsonObject
    {
        ["trackId"] = Id,
        ["target"] = ShownTarget.ToString()
    });
}
