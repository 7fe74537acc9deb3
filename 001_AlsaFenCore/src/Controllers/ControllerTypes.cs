namespace AlsaFen.Core.Controllers;

/// <summary>The two APC40 generations the surface drives.</summary>
public enum Apc40Model
{
    Original,
    MkII,
}

/// <summary>What the eight track knobs of an APC40 drive.</summary>
public enum Apc40KnobMode
{
    Pan,
    Sends,
    /// <summary>The knobs are left to MIDI mapping.</summary>
    User,
}

/// <summary>How a fader or knob meets the value it controls.</summary>
public enum ControllerTakeover
{
    /// <summary>Soft takeover: the control drives nothing until it reaches or crosses the stored value.</summary>
    Pickup,
    /// <summary>The value jumps to the control's position at once.</summary>
    Jump,
}

/// <summary>What <see cref="ControllerHub.Route"/> made of a MIDI message.</summary>
public enum ControllerInput
{
    /// <summary>The message did not come from a controller: the matrix takes it.</summary>
    NotController,
    /// <summary>A controller's message its surface did not use: MIDI mapping may take it.</summary>
    NotHandled,
    /// <summary>The surface used the message; it must not reach the matrix.</summary>
    Handled,
}
