using System;
using System.Collections.Generic;

namespace AlsaFen.Core.Modular;

/// <summary>
/// A single module (oscillator, filter, envelope, etc.) inside a Nord Modular
/// patch, with its grid position (Col, Row) as read from the .nmpch source.
/// </summary>
public sealed record NordModularModule(
    int     Area,
    int     Index,
    int     Type,
    int     Col,
    int     Row,
    IReadOnlyList<int>    Params,
    string  Name)
{
    /// <summary>
    /// Per-mode parameter values. An m-section in the .nmpch can appear once
    /// per panel mode; the values gathered for those modes are kept here.
    /// Empty by default.
    /// </summary>
    public IReadOnlyList<int> Modes { get; init; } = Array.Empty<int>();

    /// <summary>Hardware slot assignment.</summary>
    public int Slot { get; init; }

    /// <summary>Whether this is a Fx-area module.</summary>
    public bool Fx { get; init; }
}

/// <summary>
/// One end of a cable: the module index it attaches to, the connector on that module, and whether
/// that connector is an output rather than an input.
/// </summary>
public readonly record struct NordModularEnd(
    int  Module,
    int  Connector,
    bool Output);

/// <summary>
/// A cable joining two connector ends within one area; Color is kept as read.
/// </summary>
public sealed record NordModularCable(
    int            Area,
    int            Color,
    NordModularEnd A,
    NordModularEnd B);

public sealed record NordModularKnob(
    int Area,
    int Module,
    int Param,
    int Knob);

/// <summary>
/// A morph assignment: which module parameter a morph group moves, and over what range.
/// </summary>
public sealed record NordModularMorph(
    int Area,
    int Module,
    int Param,
    int Group,
    int Range);
