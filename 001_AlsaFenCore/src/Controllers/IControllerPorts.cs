using AlsaFen.Engine;

namespace AlsaFen.Core.Controllers;

/// <summary>
/// The MIDI ports a <see cref="ControllerHub"/> drives its surfaces through: listing, isolating
/// a surface's input from the rest of the program, and sending to its output.
/// <see cref="EngineControllerPorts"/> is the one over a running engine.
/// </summary>
public interface IControllerPorts
{
    /// <summary>The MIDI inputs present now.</summary>
    IReadOnlyList<MidiInputInfo> Inputs();

    /// <summary>The MIDI outputs present now.</summary>
    IReadOnlyList<MidiOutputInfo> Outputs();

    /// <summary>Keeps an input's messages away from the tracks and mappings (true) or gives them back (false).</summary>
    void Isolate(string inputId, bool isolated);

    /// <summary>Sends one or more complete short messages to an output.</summary>
    void SendShort(string outputId, ReadOnlySpan<byte> messages);

    /// <summary>Sends one complete SYSEX block, start byte to end byte inclusive.</summary>
    void SendSysEx(string outputId, ReadOnlySpan<byte> sysex);
}
