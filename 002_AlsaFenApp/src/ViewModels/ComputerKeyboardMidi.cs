using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
namespace AlsaFen.App.ViewModels;

/// <summary>Computer-keyboard MIDI performance: the A-row plays the white keys from C and the row above plays the black keys.
/// Z/X shift the octave and C/V the velocity. State is viewmodel-local, never a project mutation.</summary>
public sealed class ComputerKeyboardMidi
{
    public int Octave { get; private set; } = 3;
    public int Velocity { get; private set; } = 100;

    public string Status => $"Computer MIDI keyboard: octave C{Octave}, velocity {Velocity}";

    /// <summary>
    /// Semitone offsets from C of the current octave; K through the quote key continue one octave
    /// up, so the widest key reaches offset 17.
    /// </summary>
    static readonly Dictionary<PhysicalKey, int> Offsets = new()
    {
        [PhysicalKey.A] = 0,
        [PhysicalKey.W] = 1,
        [PhysicalKey.S] = 2,
        [PhysicalKey.E] = 3,
        [PhysicalKey.D] = 4,
        [PhysicalKey.F] = 5,
        [PhysicalKey.T] = 6,
        [PhysicalKey.G] = 7,
        [PhysicalKey.Y] = 8,
        [PhysicalKey.H] = 9,
        [PhysicalKey.U] = 10,
        [PhysicalKey.J] = 11,
        [PhysicalKey.K] = 12,
        [PhysicalKey.O] = 13,
        [PhysicalKey.L] = 14,
        [PhysicalKey.P] = 15,
        [PhysicalKey.Semicolon] = 16,
        [PhysicalKey.Quote] = 17,
    };
    /// <summary>
    /// Held keys mapped to the pitch they sounded with, so the note-off matches even if the octave
    /// changed while the key was down.
    /// </summary>
    readonly Dictionary<PhysicalKey, int> _down = new();

    /// <summary>Handles a key press: yields the (pitch, velocity) note-on for a pitch key, or null for state keys.
    /// Returns false when the key is not part of the keyboard.</summary>
    public bool KeyDown(PhysicalKey key, out (int Pitch, int Velocity)? noteOn)
    {
        noteOn = null;
        switch (key)
        {
            // Octave is clamped to -2..8; at the extremes some keys fall outside MIDI range and
            // are dropped below.
            case PhysicalKey.Z: Octave = Math.Max(-2, Octave - 1); return true;
            case PhysicalKey.X: Octave = Math.Min(8, Octave + 1); return true;
            // Velocity steps by 20 within 1..127, e.g. 100 goes 80, 60, 40, 20, 1 and 100 goes
            // 120, 127.
            case PhysicalKey.C: Velocity = Math.Max(1, Velocity - 20); return true;
            case PhysicalKey.V: Velocity = Math.Min(127, Velocity + 20); return true;
        }
        if (!Offsets.TryGetValue(key, out var offset)) return false;
        // A held key already sounded, so an auto-repeated press reports handled without a second
        // note-on.
        if (_down.ContainsKey(key)) return true; // key repeat
        // Octave -2 gives pitch 0 at A; octave 8 gives 120 at A, so keys from H up exceed 127.
        var pitch = (Octave + 2) * 12 + offset; // C3 = MIDI 60 at octave 3
        // Out-of-range pitches are swallowed as handled but never recorded as held, so no note-off
        // follows.
        if (pitch is < 0 or > 127) return true;
        _down[key] = pitch;
        noteOn = (pitch, Velocity);
        return true;
    }

    /// <summary>Note-off pitch for a released key, or null.</summary>
    public int? KeyUp(PhysicalKey key) => _down.Remove(key, out var pitch) ? pitch : null;

    /// <summary>Note-offs for every held note (window deactivated mid-performance).</summary>
    public IReadOnlyList<int> ReleaseAll()
    {
        var all = _down.Values.ToList();
        _down.Clear();
        return all;
    }
}
