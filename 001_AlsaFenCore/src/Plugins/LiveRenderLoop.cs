using AlsaFen.Engine;

namespace AlsaFen.Core.Plugins;

/// <summary>
/// The FX worker's live audio path: a thread that takes fixed-quantum blocks from the shared-memory
/// link the host writes, applies the host's parameter values and MIDI, renders the plug-in and
/// writes the block back. A failure stops the loop and is reported through <see cref="Failure"/>.
/// </summary>
internal sealed class LiveRenderLoop : IDisposable
{
    private readonly AudioEngine _engine;
    private readonly FxLinkClient _link;
    private readonly DeviceParamInfo[] _parameters;
    private readonly int _slot;
    private readonly bool _instrument;
    private readonly Thread _thread;
    private readonly float[] _applied;
    private volatile bool _stop;
    private volatile bool _resync;
    private volatile Exception? _failure;

    public LiveRenderLoop(AudioEngine engine, FxLinkClient link, DeviceParamInfo[] parameters, int slot, bool instrument)
    {
        _engine = engine;
        _link = link;
        _parameters = parameters;
        _slot = slot;
        _instrument = instrument;
        _applied = new float[parameters.Length];
        ReadApplied();
        _thread = new Thread(Loop) { IsBackground = true, Name = "FX live render", Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    /// <summary>What ended the loop, or null while it runs.</summary>
    public Exception? Failure => _failure;

    /// <summary>The plug-in's parameters changed behind the loop (state load): take its values as the applied ones.</summary>
    public void ResyncParameters() => _resync = true;

    private void ReadApplied()
    {
        for (int i = 0; i < _parameters.Length; i++) _applied[i] = _engine.GetDeviceParam(1, _slot, i);
    }

    private void Loop()
    {
        int quantum = Math.Max(1, _link.Quantum);
        var input = new float[quantum * 2];
        var output = new float[quantum * 2];
        var controls = new float[_parameters.Length];
        var events = _instrument ? new FxMidiEvent[256] : [];
        try
        {
            while (!_stop)
            {
                if (_resync) { _resync = false; ReadApplied(); }
                if (!_link.TryRead(input, controls, events, out var frame))
                {
                    // Nothing to render: tell the host the worker is alive and yield briefly.
                    _link.Beat();
                    Thread.Sleep(1);
                    continue;
                }
                // Only controls that moved since the last block reach the plug-in, so a value
                // set by a request or the editor is not overwritten by a stale link value.
                int count = Math.Min(frame.ParameterCount, _parameters.Length);
                for (int i = 0; i < count; i++)
                {
                    float value = controls[i];
                    if (value == _applied[i] || !float.IsFinite(value)) continue;
                    value = Math.Clamp(value, _parameters[i].Min, _parameters[i].Max);
                    _engine.SetDeviceParam(1, _slot, i, value);
                    _applied[i] = value;
                }
                for (int i = 0; i < Math.Min(frame.EventCount, events.Length); i++)
                    _engine.SendMidi(events[i].Status, events[i].Data1, events[i].Data2);
                _engine.RenderWithInput(input, 2, output);
                for (int i = 0; i < output.Length; i++)
                    if (!float.IsFinite(output[i])) throw new InvalidOperationException("Non-finite audio output.");
                _link.TryWrite(frame.Epoch, frame.Sequence, output);
            }
        }
        catch (Exception e) when (e is EngineException or InvalidOperationException or ObjectDisposedException or ArgumentException)
        {
            if (!_stop) _failure = e;
        }
    }

    public void Dispose()
    {
        _stop = true;
        if (_thread.IsAlive && Environment.CurrentManagedThreadId != _thread.ManagedThreadId) _thread.Join(TimeSpan.FromSeconds(2));
    }
}
