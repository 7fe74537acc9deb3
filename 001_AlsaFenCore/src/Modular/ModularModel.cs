using System;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaFen.Core.Modular;

/// <summary>A module instance on the canvas.</summary>
/// <param name="Id">Unique id within the model.</param>
/// <param name="Type">Engine type name, e.g. "sg.osc".</param>
/// <param name="X">Canvas X position (normalized 0..1).</param>
/// <param name="Y">Canvas Y position (normalized 0..1).</param>
public sealed record ModularModule(int Id, string Type, double X, double Y)
{
    /// <summary>Parameter overrides by id. Absent keys use the spec default. Ignored for
    /// sg.audiofile (its parameters and rate live as audio text inside File).</summary>
    public ImmutableDictionary<string, double> Params { get; init; }
        = ImmutableDictionary<string, double>.Empty;

    /// <summary>sg.audiofile only: embedded audio text, WAV (RIFF) or SGAU. Stored verbatim.</summary>
    public string? File { get; init; }

    /// <summary>sg.cable only: route after the signal's normalization stage instead of at its
    /// floating level.</summary>
    public bool Post { get; init; }

    /// <summary>The catalog entry for this module's type.</summary>
    public ModularModuleSpec Spec =>
        ModularCatalog.Find(Type) ?? throw new InvalidOperationException($"Unknown module {Type}.");

    /// <summary>The effective value of parameter <paramref name="id"/>.</summary>
    public double Param(string id) =>
        Params.TryGetValue(id, out double v) ? v : Spec.Params.First(p => p.Id == id).Default;
}

/// <summary>A cable from a module output to a module input.</summary>
/// <param name="Amount">Scale: the source voltage is multiplied by this before landing (default 1).</param>
public sealed record ModularCable(int From, int Output, int To, int Input, double Amount = 1.0);

/// <summary>A MIDI assignment: slot (1..64) ← module's parameter with a min..max range.</summary>
public sealed record ModularAssign(int Macro, int Module, string Param, double Min, double Max);

/// <summary>
/// A module parameter exposed as a top-level macro slot. Slot n is the param id "x"+n
/// (e.g. "x5").
/// </summary>
/// <param name="Slot">Macro slot, 1..64 — the "x"+n convention.</param>
/// <param name="Module">The module instance the parameter belongs to.</param>
/// <param name="Param">That module's parameter id.</param>
public sealed record ModularExposed(int Slot, int Module, string Param)
{
    /// <summary>The synthetic param id this slot rides: "x"+<see cref="Slot"/>.</summary>
    public string ParamId => SlotParamId(Slot);

    /// <summary>The synthetic param id for slot <paramref name="slot"/> — "x"+n, e.g. "x5".</summary>
    public static string SlotParamId(int slot) =>
        "x" + slot.ToString(CultureInfo.InvariantCulture);

    /// <summary>The slot *n* for a synthetic param id — the "x"+n convention — or <c>null</c>
    /// when <paramref name="paramId"/> is not a valid slot id ("x"+1..64).</summary>
    public static int? SlotOf(string paramId)
    {
        // Accepts only "x" followed by plain decimal digits: NumberStyles.None rejects signs,
        // spaces and separators, so "x+5" and "x 5" return null. Leading zeros still parse, so
        // "x05" yields 5 even though SlotParamId(5) gives "x5"; the round trip only holds for
        // canonical ids. The Length check rejects a bare "x", and the range test rejects "x0" and
        // "x65". Digit runs too large for int make TryParse fail, which also returns null rather
        // than throwing.
        if (paramId.Length > 1 && paramId[0] == 'x'
            && int.TryParse(paramId.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture,
                out int slot) && slot is >= 1 and <= 64)
            return slot;
        // Null here means the id is not a slot id at all. It does not mean the slot is unused, so
        // callers must not treat it as an empty slot.
        return null;
    }
}
