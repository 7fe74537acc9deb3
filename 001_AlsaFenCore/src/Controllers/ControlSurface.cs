using AlsaFen.Engine;

namespace AlsaFen.Core.Controllers;

/// <summary>
/// The LEDs that are currently lit, keyed by what they are.
///
/// Values are adopted, not copied, so a frame is only valid for the
/// render call that built it.
/// </summary>
public sealed class LedFrame
{
    /// <summary>
    /// Keyed by LedKey so setting the same LED twice in one render keeps only the last colour.
    /// </summary>
    private readonly Dictionary<LedKey, byte[]> _leds = [];

    public IReadOnlyDictionary<LedKey, byte[]> Leds => _leds;

    /// <summary>
    /// channel, note and velocity are cast to bytes unchecked; channel must be 0–15 or it corrupts
    /// the status byte when ORed with 0x90.
    /// </summary>
    public void Note(int channel, int note, int velocity) =>
        _leds[new LedKey(false, (byte)channel, (byte)note)] = [(byte)(0x90 | channel), (byte)note, (byte)velocity];

    /// <summary>
    /// Same rule as Note: channel must be 0–15 for the 0xB0 status byte to stay a control change.
    /// </summary>
    public void Cc(int channel, int number, int value) =>
        _leds[new LedKey(true, (byte)channel, (byte)number)] = [(byte)(0xB0 | channel), (byte)number, (byte)value];

    /// <summary>
    /// The array is stored as given and later becomes the Sent value, so callers must not reuse or
    /// change it after handing it over.
    /// </summary>
    public void Set(LedKey key, byte[] messages) => _leds[key] = messages;
}

/// <summary>
/// Identity of an LED, independent of its colour.
/// </summary>
public readonly record struct LedKey(bool ControlChange, byte Channel, byte Number);

/// <summary>
/// The slice of the session a surface is currently driving.
/// </summary>
public sealed record SessionRing(
    string Surface,
    int TrackOffset, int SceneOffset,
    int Width, int Height,
    IReadOnlyList<ulong> TrackIds,
    IReadOnlyList<ulong> SceneIds);

/// <summary>
/// One model's knowledge of itself: how to light it, what its
/// controls are called, how a press becomes a session action.
///
/// The hub owns the ports and the detection.
/// </summary>
public abstract class ControlSurface
{
    protected ControlSurface(DawSession session)
    {
        Session = session;
        // An empty InputId marks a surface that has never been connected; the hub relies on this
        // to tell a first connect from a reconnect.
        PortName = InputId = "";
    }

    public abstract string Model { get; }
    /// <summary>
    /// Each entry is sent as a separate SysEx message, in order, on every connect and reconnect.
    /// </summary>
    public abstract IReadOnlyList<byte[]> Handshake();

    /// <summary>
    /// Act on a message from the controller. Returns true when it
    /// should not reach the matrix.
    /// </summary>
    public abstract bool Handle(MidiMessage message);

    /// <summary>
    /// Decide what should be lit. Diffed against the last send.
    /// </summary>
    public abstract void Render(LedFrame frame);

    protected DawSession Session { get; }

    /// <summary>
    /// PortName is the name key used for slots and claims; InputId and OutputId may change across
    /// reconnects while PortName stays.
    /// </summary>
    public string PortName { get; internal set; }
    public string InputId { get; internal set; }
    public string? OutputId { get; internal set; }
    public bool Connected { get; internal set; }

    /// <summary>The LED messages last sent, keyed by LED.</summary>
    internal Dictionary<LedKey, byte[]> Sent { get; } = [];

    /// <summary>
    /// The session slice this surface controls. Null for models that do
    /// not provide one.
    /// </summary>
    public virtual SessionRing? Ring => null;

    /// <summary>
    /// Drop volatile state when the port is lost, so a reconnect starts
    /// clean.
    ///
    /// The hub only clears <see cref="Sent"/>; a model that keeps other
    /// state must reset it here.
    /// </summary>
    public virtual void OnDisconnected() { }
}
