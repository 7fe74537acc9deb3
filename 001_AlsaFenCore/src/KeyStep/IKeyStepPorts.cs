using AlsaFen.Engine;

namespace AlsaFen.Core.KeyStep;

/// <summary>The two halves the programmer needs from the engine, and nothing else: the MIDI inputs, the MIDI
/// outputs, and one call to send a block of SYSEX bytes.</summary>
public interface IKeyStepPorts
{
    /// <summary>
    /// MIDI inputs the programmer can listen on for replies from the device.
    /// </summary>
    IReadOnlyList<MidiInputInfo> Inputs();

    /// <summary>
    /// Outputs a SYSEX block can be sent to; the chosen id is passed to SendSysEx.
    /// </summary>
    IReadOnlyList<MidiOutputInfo> Outputs();

    /// <summary>Sends one complete SYSEX block, start byte to end byte inclusive.</summary>
    void SendSysEx(string outputId, ReadOnlySpan<byte> sysex);
}
