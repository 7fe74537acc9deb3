using AlsaFen.Engine;

namespace AlsaFen.Core.KeyStep;

/// <summary>The product seam — <see cref="AudioEngine"/>.</summary>
public sealed class EngineKeyStepPorts : IKeyStepPorts
{
    AudioEngine _engine;
    /// <summary>
    /// All three calls go through this single engine instance, so inputs, outputs and sends see the
    /// same ports.
    /// </summary>
    public EngineKeyStepPorts(AudioEngine engine) => _engine = engine;
    public IReadOnlyList<MidiInputInfo> Inputs() => _engine.ListMidiInputs();
    public IReadOnlyList<MidiOutputInfo> Outputs() => _engine.ListMidiOutputs();
    /// <summary>
    /// The output id is passed through unchecked, so validating it is left to the engine.
    /// </summary>
    public void SendSysEx(string outputId, ReadOnlySpan<byte> sysex) => _engine.SendMidiSysEx(outputId, sysex);
}

/// <summary>A KeyStep failure whose message can be shown to the user.</summary>
public sealed class KeyStepException : InvalidOperationException
{
    public KeyStepException(string message) : base(message) { }
}
