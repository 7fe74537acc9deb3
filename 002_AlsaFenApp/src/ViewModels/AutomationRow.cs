using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;

namespace AlsaFen.App.ViewModels;

/// <summary>
/// One automatable parameter shown in an automation lane. Everything shown here is a
/// native destination resolved by the engine — the row carries the engine's own
/// name/range/kind rather than rediscovering them, so the lane, the override dot and
/// the writing gesture can never disagree about what the edit does.
/// </summary>
public sealed class AutomationRow
{
    private readonly TrackViewModel _track;
    private readonly DeviceParamInfo? _parameter;

    public AutomationRow(TrackViewModel track, AutomationTarget target)
    {
        this._track = track;
        this.Target = target;

        MainViewModel owner = track.Owner;
        DawSession session = owner.Session;

        try
        {
            this.Name = owner.AutomationTargetName(track.Id, target);
        }
        catch (Exception ex) when (ex is ArgumentException or AlsaFen.Engine.EngineException)
        {
            // The engine could not name the target, so the row falls back to the target's own text
            // rather than failing the whole lane.
            this.Name = target.ToString();
        }

        this.Lane = session.FindLane(track.Id, target);

        try
        {
            this._range = session.AutomationRange(track.Id, target);
            // Only a device parameter carries a descriptor; volume, pan and send targets leave it
            // null and scale over the engine range alone.
            this._parameter = target.Kind == AutomationKind.DeviceParam
                ? session.DeviceParameters(track.Id, target.Id).FirstOrDefault(p => p.Id == target.Param)
                : null;
            this.StaticValue = target.Kind switch
            {
                AutomationKind.Volume => track.VolumeDb,
                AutomationKind.Pan => track.Pan,
                // A missing send buses at silence, and -70 dB is exactly that.
                AutomationKind.Send => track.Sends.FirstOrDefault(s => s.ReturnId == target.Id)?.Db ?? -70,
                _ => this._parameter is null ? 0 : session.GetDeviceParam(track.Id, target.Id, this._parameter.Id)
            };
            // Reached only when range, descriptor and static value all resolved; any failure above
            // leaves Editable false.
            this.Editable = true;
        }
        catch (Exception ex) when (ex is ArgumentException or AlsaFen.Engine.EngineException)
        {
            // The target resolves but its descriptor did not: the lane is still shown,
            // over the recorded range, but it cannot be edited.
            IEnumerable<double> values = (this.Lane?.Points ?? []).Select(p => p.Value);
            // With no recorded points the fallback range is 0 to 1; otherwise it spans the lowest
            // and highest recorded values, and it is never stepped.
            this._range = (values.DefaultIfEmpty(0).Min(), values.DefaultIfEmpty(1).Max(), false);
            this.Name += " (unavailable)";
        }
    }

    /// <summary>
    /// Selected only while its track is selected and the track is showing this very target.
    /// </summary>
    public bool IsSelected => this._track.IsSelected && this._track.ShownTarget == this.Target;

    public AutomationTarget Target { get; }

    /// <summary>
    /// The engine's name for the parameter, or the target's own description when the
    /// engine could not name it.
    /// </summary>
    public string Name { get; }

    public AutomationLane? Lane { get; }

    /// <summary>
    /// Whether this target can be edited now. It cannot when the engine could not resolve
    /// its range, so the gesture is disabled rather than letting a drag do nothing.
    /// </summary>
    public bool Editable { get; }

    public bool IsActive => (this.Lane?.Points.Count ?? 0) > 0;

    public double Height => 64;

    /// <summary>Whether an override currently holds for this destination.</summary>
    public bool Overridden
    {
        // Asked of the session on every read rather than cached, so the dot follows the engine.
        get => this._track.Owner.Session.IsAutomationOverridden(this._track.Id, this.Target);
    }

    private readonly (double Min, double Max, bool Stepped) _range;

    /// <summary>Whether the engine performs this parameter by jumping rather than gliding.</summary>
    public bool Stepped => this._range.Stepped;

    /// <summary>Whether the parameter is declared logarithmic.</summary>
    public bool Logarithmic => this._parameter?.Logarithmic ?? false;

    /// <summary>
    /// Whether values are placed geometrically rather than linearly: only an axis that is
    /// both logarithmic and positive can be.
    /// </summary>
    public bool LogarithmicValues => this._parameter is { Logarithmic: true, Min: > 0 };

    /// <summary>The destination's current static value, for the editor's dot.</summary>
    public double StaticValue { get; }

    /// <summary>
    /// Without a descriptor the value maps linearly into 0 to 1, clamped; a range of 0 to 10 puts
    /// 2.5 at 0.25. An empty or inverted range answers 0.5, the middle.
    /// </summary>
    public double ToPosition(double value)
        => this._parameter != null ? ParamScale.ToPosition(this._parameter, value)
           : this._range.Max > this._range.Min ? Math.Clamp((value - this._range.Min) / (this._range.Max - this._range.Min), 0, 1) : 0.5;

    /// <summary>
    /// Positions outside 0 to 1 are clamped first. A stepped range rounds to a whole number, so
    /// over 0 to 4 position 0.6 gives 2.4, stored as 2.
    /// </summary>
    public double FromPosition(double position)
        => this._parameter != null ? ParamScale.FromPosition(this._parameter, position)
           : this.Stepped ? Math.Round((this._range.Min + (this._range.Max - this._range.Min) * Math.Clamp(position, 0, 1)))
           : (this._range.Min + (this._range.Max - this._range.Min) * Math.Clamp(position, 0, 1));

    /// <summary>
    /// Null when the target has no lane at all, as distinct from a lane that has no points.
    /// </summary>
    public double? ValueAt(double beat) => this.Lane?.ValueAt(beat, this.Stepped, this.LogarithmicValues);

    /// <summary>Formats a value for the lane tooltip in the unit the destination reads in.</summary>
    public string Format(double value) => this.Target.Kind switch
    {
        AutomationKind.Volume or AutomationKind.Send => Decibels.Format(value),
        AutomationKind.Pan => Math.Abs(value) < 0.0001 ? "C"
            : $"{Math.Abs(value) * 100:0}{(value < 0 ? "L" : "R")}",
        _ => value.ToString("0.###", CultureInfo.InvariantCulture)
    };
}
