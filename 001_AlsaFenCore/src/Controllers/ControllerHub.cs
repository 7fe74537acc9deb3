using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using AlsaFen.Engine;

namespace AlsaFen.Core.Controllers;

/// <summary>
/// Manager for every physical control surface.
///
/// Detection is hotplug-shaped: on each <see cref="Scan"/> the
/// hub reads the engine's MIDI port list, matches ports against the
/// supported models, claims the ones it should,
/// isolates their ports so that the matrix does not also play them,
/// and routes their messages.
///
/// A surface whose port is no longer present is disconnected on the
/// next scan; its slot is kept so the port can be rebound when it
/// comes back.
/// </summary>
public sealed class ControllerHub
{
    /// <summary>How often the port list is re-read. Plugging in a controller
    /// takes effect within this, and an unplugged controller stops being
    /// driven by the next scan.</summary>
    public static TimeSpan ScanInterval { get; } = TimeSpan.FromSeconds(2);

    private readonly DawSession _session;
    private IControllerPorts _ports;
    private long _nextScan;
    private string? _lastError;
    private ControllerTakeover _takeover;

    /// <summary>
    /// The surface behind each port name, as last matched. Holds a slot
    /// for a port that has gone; the slot is rebound when it comes back.
    /// </summary>
    private readonly Dictionary<string, ControlSurface> _known = new(StringComparer.Ordinal);

    /// <summary>Ids of the MIDI inputs isolated on the engine by this hub.</summary>
    private readonly HashSet<string> _isolatedInputs = new(StringComparer.Ordinal);

    /// <summary>
    /// Port name -> the hub currently driving it. There may be several
    /// hubs, each with its own surfaces, so two of them must not both
    /// control the same hardware — whichever scans first holds it until
    /// it lets go. Static because the resource it is protecting (a
    /// physical port) is not per-hub.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<ControllerHub>> Claims = new(StringComparer.Ordinal);
    private static readonly Lock ClaimsLock = new();

    private bool _autoDetect = true;

    internal ControllerHub(DawSession session, IControllerPorts ports)
    {
        _session = session;
        _ports = ports;
    }

    /// <summary>
    /// Connect supported controllers as they are plugged in. Turning this
    /// off releases every controller this hub drives.
    /// </summary>
    public bool AutoDetect
    {
        get => _autoDetect;
        set
        {
            if (_autoDetect == value) return;
            _autoDetect = value;
            if (value)
            {
                _nextScan = 0;
                return;
            }

            ReleaseAll();
        }
    }

    /// <summary>
    /// How continuous controls meet their engine values — read from
    /// the workspace settings when the session has them, so the page and
    /// the hardware always agree. Without settings, the value last set
    /// here is used. Setting it also writes it back to the settings.
    /// </summary>
    public ControllerTakeover Takeover
    {
        get => _session.Preferences is { } w
            ? w.ControllerTakeover == "jump" ? ControllerTakeover.Jump : ControllerTakeover.Pickup
            : _takeover;
        set
        {
            _takeover = value;
            if (_session.Preferences is { } w)
                w.ControllerTakeover = value == ControllerTakeover.Jump ? "jump" : "pickup";
        }
    }

    /// <summary>The surfaces whose ports this hub currently holds.</summary>
    public IReadOnlyList<ControlSurface> Surfaces =>
        [.. _known.Values.Where(s => Owns(s.PortName))];

    /// <summary>The session slices driven by connected surfaces.</summary>
    public IEnumerable<SessionRing> Rings =>
        Surfaces.Where(s => s.Connected).Select(s => s.Ring).OfType<SessionRing>();

    /// <summary>
    /// Switch to another port provider, releasing everything held
    /// through the current one first.
    /// </summary>
    internal void UsePorts(IControllerPorts ports)
    {
        ReleaseAll();
        _ports = ports;
        _nextScan = 0;
    }

    public ControlSurface? Find(string? name) =>
        name is null ? Surfaces.FirstOrDefault(s => s.Connected) ?? Surfaces.FirstOrDefault()
                     : Surfaces.FirstOrDefault(s => s.PortName == name || s.InputId == name);

    /// <summary>
    /// Re-read the port list and sync controllers with it. Called
    /// periodically; unless forced, a call before <see cref="ScanInterval"/>
    /// has passed is a no-op.
    /// </summary>
    public void Scan(bool force = false)
    {
        if (!_autoDetect) return;

        // Stopwatch ticks, not DateTime: the interval is converted with Stopwatch.Frequency below,
        // so both sides share one clock. A forced scan still pushes the next deadline out.
        var now = Stopwatch.GetTimestamp();
        if (!force && now < _nextScan) return;
        // The deadline is set before reading ports, so a failing port list is retried only after a
        // full interval unless a send failure zeroes it.
        _nextScan = now + (long)(ScanInterval.TotalSeconds * Stopwatch.Frequency);

        IReadOnlyList<MidiInputInfo> inputs;
        IReadOnlyList<MidiOutputInfo> outputs;
        try
        {
            inputs = _ports.Inputs();
            outputs = _ports.Outputs();
        }
        catch (EngineException e)
        {
            Report("Controllers: " + e.Message);
            return;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var usedOutputs = new HashSet<string>(StringComparer.Ordinal);
        var present = new HashSet<string>(StringComparer.Ordinal);

        foreach (var input in inputs)
        {
            if (Apc40Protocol.Detect(input.Name) is not { } model) continue;
            present.Add(input.Id);

            // Isolation happens before the enabled, connected and claim checks, so a supported
            // port stays out of the matrix even when this hub cannot drive it.
            Isolate(input.Id);
            if (!input.Enabled || !input.Connected) continue;
            if (seen.Contains(input.Name)) continue;
            // Claimed ports go into seen only after a successful claim; a port another hub holds
            // is treated as absent and its surface here is disconnected below.
            if (!Claim(input.Name)) continue;
            seen.Add(input.Name);

            // A slot is replaced when the detected model changed for the same port name, so a
            // different unit on that name never inherits the old surface.
            if (!_known.TryGetValue(input.Name, out var surface) ||
                surface is not Apc40Surface apc || apc.Hardware != model)
                _known[input.Name] = surface = new Apc40Surface(_session, this, model) { PortName = input.Name };

            // Prefer the output with the same name as the input; otherwise take any unused output
            // of the same model. usedOutputs keeps two identical controllers from sharing one
            // output.
            var output = outputs.FirstOrDefault(o => o.Name == input.Name && !usedOutputs.Contains(o.Id))
                      ?? outputs.FirstOrDefault(o => Apc40Protocol.Detect(o.Name) == model && !usedOutputs.Contains(o.Id));
            if (output is not null) usedOutputs.Add(output.Id);

            // Reconnect only when ids changed or the surface was offline; Connect clears Sent and
            // resends the handshake, so doing it every scan would flash every LED.
            if (surface.Connected && surface.InputId == input.Id && surface.OutputId == output?.Id) continue;
            Connect(surface, input.Id, output?.Id);
        }

        // ToList because Disconnect runs callbacks while the dictionary is being enumerated.
        foreach (var surface in _known.Values.Where(s => s.Connected && !seen.Contains(s.PortName)).ToList())
            Disconnect(surface);

        foreach (var id in _isolatedInputs.Where(i => !present.Contains(i)).ToList())
        {
            try { _ports.Isolate(id, false); }
            catch (EngineException) { /* port gone already */ }
            _isolatedInputs.Remove(id);
        }
    }

    /// <summary>
    /// Hand a MIDI message to a controller.
    ///
    /// Message-driven: the host calls this for every message it reads,
    /// before doing anything else with it.
    /// Returns Handled when a controller owns the port and the message
    /// must not reach the matrix.
    /// </summary>
    public ControllerInput Route(MidiMessage message)
    {
        // Released sources never count as controller input, even if their id still matches a
        // surface.
        if (!_autoDetect || message.IsSourceReleased) return ControllerInput.NotController;

        foreach (var surface in _known.Values)
            if (surface.Connected && surface.InputId == message.SourceId)
                try
                {
                    return surface.Handle(message) ? ControllerInput.Handled : ControllerInput.NotHandled;
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or EngineException)
                {
                    // A model that will not handle a message — a control
                    // number outside its layout, a mode a controller can
                    // produce by mistake — is reported, not raised. The
                    // message is swallowed: it came from a controller, and
                    // the matrix has no business playing a chance CC as a
                    // note.
                    _session.ReportControllerWarning($"{surface.Model}: {e.Message}");
                    return ControllerInput.Handled;
                }

        // An isolated port without a connected surface: still swallowed.
        return _isolatedInputs.Contains(message.SourceId)
            ? ControllerInput.Handled
            : ControllerInput.NotController;
    }

    /// <summary>
    /// Send changed LEDs. Called from the host's heartbeat.
    ///
    /// Only what differs from the last sent state is written. Because
    /// comparison is against what was sent, clearing
    /// <see cref="ControlSurface.Sent"/> (as a failed send does)
    /// re-sends everything.
    /// </summary>
    public void Refresh()
    {
        // _known holds every port the hub has met, not only the connected
        // ones — the offline slots Scan keeps for rebinding. Driving those
        // would send LED bursts to ports that may no longer exist, failing
        // and re-warning every frame until the next scan noticed.
        foreach (var surface in _known.Values)
        {
            // A surface with no output is still driven for input, it just has nothing to light.
            if (!surface.Connected || surface.OutputId is not { } output) continue;

            var frame = new LedFrame();
            surface.Render(frame);

            var changed = new List<byte>();
            foreach (var (key, messages) in frame.Leds)
            {
                // Byte-for-byte comparison: an LED whose colour changed has the same key but
                // different messages.
                if (!surface.Sent.TryGetValue(key, out var previous) || !previous.AsSpan().SequenceEqual(messages))
                    changed.AddRange(messages);
            }

            if (changed.Count == 0) continue;
            // Sent is updated only after the whole burst succeeded; on failure Send has cleared
            // it, so the next frame re-sends everything.
            if (Send(surface, () => SendChunks(output, changed)))
            {
                foreach (var (key, messages) in frame.Leds)
                    surface.Sent[key] = messages;
            }
        }
    }

    /// <summary>
    /// Blank every controlled LED, disconnect the surfaces and release
    /// the ports and claims this hub holds.
    /// </summary>
    public void ReleaseAll()
    {
        // ToList because Disconnect mutates the surfaces while iterating.
        foreach (var surface in _known.Values.Where(s => s.Connected).ToList())
        {
            // Only LEDs recorded in Sent are blanked; each gets a zero-value note or CC on its own
            // channel, e.g. key (false, 0, 53) becomes 90 35 00.
            if (surface.OutputId is { } output && surface.Sent.Count > 0)
            {
                List<byte> off = [];
                foreach (var key in surface.Sent.Keys)
                {
                    off.AddRange(key.ControlChange
                        ? [(byte)(0xB0 | key.Channel), key.Number, 0x00]
                        : [(byte)(0x90 | key.Channel), key.Number, 0x00]);
                }

                Send(surface, () => SendChunks(output, off));
            }

            Disconnect(surface);
        }

        foreach (var input in _isolatedInputs)
        {
            // Un-isolation runs even for ports whose surface was never connected, since Scan
            // isolates every detected port.
            try { _ports.Isolate(input, false); }
            catch (EngineException) { /* port gone already */ }
        }
        _isolatedInputs.Clear();
        _nextScan = 0;

        using (ClaimsLock.EnterScope())
        {
            // Only claims pointing at this hub are removed; collected references are left for
            // Claim to overwrite.
            foreach (var name in Claims.Where(c => c.Value.TryGetTarget(out var h) && h == this).Select(c => c.Key).ToList())
                Claims.Remove(name);
        }
    }

    private void Connect(ControlSurface surface, string inputId, string? outputId)
    {
        // An empty InputId means the surface has never been connected, which picks the message
        // wording.
        var first = surface.InputId.Length == 0;
        surface.InputId = inputId;
        surface.OutputId = outputId;
        surface.Connected = true;
        // A fresh connection starts from an empty Sent so the first Refresh writes every LED.
        surface.Sent.Clear();

        if (outputId is not null)
            Send(surface, () =>
            {
                foreach (var sysex in surface.Handshake())
                    _ports.SendSysEx(outputId, sysex);
            });

        _session.ReportControllerChange(first ? $"{surface.Model} connected" : $"{surface.Model} reconnected");
    }

    private void Disconnect(ControlSurface surface)
    {
        surface.Connected = false;
        surface.Sent.Clear();
        surface.OnDisconnected();
        _session.ReportControllerChange($"{surface.Model} disconnected");
    }

    private void Isolate(string inputId)
    {
        if (_isolatedInputs.Contains(inputId)) return;
        try
        {
            _ports.Isolate(inputId, true);
            _isolatedInputs.Add(inputId);
        }
        catch (EngineException e)
        {
            Report("Controllers: " + e.Message);
        }
    }

    /// <summary>The claim key for a port name.</summary>
    private string ClaimKey(string portName) =>
        _ports is EngineControllerPorts ? portName : $"{portName}@{RuntimeHelpers.GetHashCode(_ports)}";

    /// <summary>
    /// Take ownership of a port. False when another hub whose session is
    /// still open and which still auto-detects already holds it; a claim
    /// held by a disposed session, or by a hub that stopped detecting, is
    /// taken over.
    /// </summary>
    /// <remarks>
    /// Keyed by the port's name, not its id: ids are index-based, so
    /// plugging a different cable into the same socket reassigns them.
    ///
    /// Ports from a test double are keyed per provider too, or
    /// unrelated tests would share the Claims table.
    /// </remarks>
    private bool Claim(string portName)
    {
        portName = ClaimKey(portName);
        using (ClaimsLock.EnterScope())
        {
            // A claim blocks only when its holder is alive, is another hub, its session is open
            // and it still auto-detects; anything else is taken over.
            if (Claims.TryGetValue(portName, out var reference) &&
                reference.TryGetTarget(out var holder) &&
                ReferenceEquals(holder, this) is false &&
                holder._session.IsDisposed is false && holder._autoDetect)
                return false;

            Claims[portName] = new WeakReference<ControllerHub>(this);
            return true;
        }
    }

    private bool Owns(string portName)
    {
        portName = ClaimKey(portName);
        using (ClaimsLock.EnterScope())
            return Claims.TryGetValue(portName, out var reference) && reference.TryGetTarget(out var holder) && ReferenceEquals(holder, this);
    }

    private void SendChunks(string output, List<byte> bytes)
    {
        var span = CollectionsMarshal.AsSpan(bytes);
        while (span.Length > 0)
        {
            // Bursts are split into pieces of at most 4095 bytes; with 3-byte messages, 4095 is a
            // multiple of 3, so no message is split across pieces.
            var size = Math.Min(span.Length, 4095);
            _ports.SendShort(output, span[..size]);
            span = span[size..];
        }
    }

    /// <summary>
    /// Run a send, folding the engine's ways of refusing into a report.
    ///
    /// A controller that cannot be sent to is usually unplugged — and
    /// detection has not said so yet — so a failure also forces the
    /// next scan rather than waiting out a bad cycle.
    /// </summary>
    private bool Send(ControlSurface surface, Action send)
    {
        try
        {
            send();
            // A success clears the last error so the same failure is reported again if it recurs.
            _lastError = null;
            return true;
        }
        catch (Exception e) when (e is EngineException or ArgumentException)
        {
            Report($"{surface.Model}: {e.Message}");
            surface.Sent.Clear();
            // Zeroing the deadline makes the next Scan run at once, so an unplugged controller is
            // noticed quickly.
            _nextScan = 0;
            return false;
        }
    }

    private void Report(string message)
    {
        // Repeated identical warnings are suppressed until a different message or a successful
        // send.
        if (message == _lastError) return;
        _lastError = message;
        _session.ReportControllerWarning(message);
    }
}

/// <summary>
/// <see cref="IControllerPorts"/> over a running engine.
/// </summary>
public sealed class EngineControllerPorts(AudioEngine engine) : IControllerPorts
{
    public IReadOnlyList<MidiInputInfo> Inputs() => engine.ListMidiInputs();
    public IReadOnlyList<MidiOutputInfo> Outputs() => engine.ListMidiOutputs();
    public void Isolate(string inputId, bool isolated) => engine.SetMidiInputIsolated(inputId, isolated);
    public void SendShort(string outputId, ReadOnlySpan<byte> messages) => engine.SendMidiShort(outputId, messages);
    public void SendSysEx(string outputId, ReadOnlySpan<byte> sysex) => engine.SendMidiSysEx(outputId, sysex);
}
