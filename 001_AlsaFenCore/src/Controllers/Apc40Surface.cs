/*
 * Connects an APC40 or APC40 mkII controller to a DAW session. Handle splits incoming MIDI into
 * note buttons and control changes, which then drive clip launching, track toggles, ring
 * navigation, transport, knob modes and device parameters through Session calls. A movable 8-by-5
 * session ring, clamped against the current ordinary tracks and scenes, decides which tracks and
 * scenes the grid, track buttons, faders and knobs address. Faders pass through a per-key pickup
 * record, so unless the hub's takeover mode is Jump a fader drives its target only once it reaches
 * or crosses the stored value. Render reads the same ring and device focus back to light an
 * LedFrame.
 */
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Controllers;

public sealed class Apc40Surface : ControlSurface
{
    /// <summary>
    /// Pickup tolerance of one and a half 127ths (about 0.0118), compared against positions and
    /// applied values in Fader.
    /// </summary>
    private const double Tolerance = 1.5 / 127;

    /// <summary>
    /// Pickup records for faders, keyed by column 0..7 for track faders and 128 for the master
    /// fader; cleared whenever the ring moves or the device disconnects.
    /// </summary>
    private readonly Dictionary<int, Pickup> _pickups = new();
    private readonly ControllerHub _hub;
    /// <summary>
    /// Held while note 98 on channel 0 is down; it changes navigation step sizes, solo/arm
    /// exclusivity, send-cycling direction and several transport and device buttons.
    /// </summary>
    private bool _shift;
    /// <summary>
    /// Remembered so OnDisconnected can release a transition hold that is still active.
    /// </summary>
    private bool _holding;
    /// <summary>
    /// Current nudge direction, 0 when no nudge button is held.
    /// </summary>
    private int _nudge;
    /// <summary>
    /// Channel of the last device-knob CC; RenderRings writes the device ring LEDs back on this
    /// channel.
    /// </summary>
    private int _deviceKnobChannel;
    /// <summary>
    /// Remembered device focus; Device() prefers it when locked, or when it sits on the selected
    /// track and is still in that track's chain.
    /// </summary>
    private (ulong Track, ulong Device)? _device;

    internal Apc40Surface(DawSession session, ControllerHub hub, Apc40Model model)
        : base(session)
    {
        _hub = hub;
        Hardware = model;
    }

    public Apc40Model Hardware { get; }
    public override string Model => Hardware == Apc40Model.MkII ? "APC40 mkII" : "APC40";
    /// <summary>
    /// Index of the first ring track among ordinary tracks, kept within 0..count-8 by ClampRing.
    /// </summary>
    public int TrackOffset { get; private set; }
    public int SceneOffset { get; private set; }
    public Apc40KnobMode KnobMode { get; private set; }
    public int SendIndex { get; private set; }
    public int DeviceBank { get; private set; }
    public bool DeviceLocked { get; private set; }

    public override IReadOnlyList<byte[]> Handshake()
        => [.. Apc40Protocol.Introduction(Hardware, 65)];

    /// <summary>The session ring the surface sees: ordinary tracks only.</summary>
    private List<TrackModel> RingTracks()
        => Session.Project.Tracks.Where(t => !t.IsReturn).ToList();

    /// <summary>The return tracks.</summary>
    private List<TrackModel> Returns()
        => Session.Project.Tracks.Where(t => t.IsReturn).ToList();

    /// <summary>
    /// Clamps before building, so a shrunk project never yields an offset past the end. For
    /// example, with 10 tracks and offset 5, the offset clamps to 2 and the ring shows tracks 2..9.
    /// </summary>
    public override SessionRing Ring
    {
        get
        {
            List<TrackModel> tracks = RingTracks();
            IReadOnlyList<SceneModel> scenes = Session.Scenes;
            // Writes TrackOffset and SceneOffset, so reading Ring can change them.
            ClampRing(tracks.Count, scenes.Count);
            return new SessionRing(
                Model,
                TrackOffset,
                SceneOffset,
                8,
                5,
                tracks.Skip(TrackOffset).Take(8).Select(t => t.Id).ToList(),
                scenes.Skip(SceneOffset).Take(5).Select(s => s.Id).ToList());
        }
    }

    public void MoveRing(int trackOffset, int sceneOffset)
    {
        TrackOffset = trackOffset;
        SceneOffset = sceneOffset;
        ClampRing(RingTracks().Count, Session.Scenes.Count);
        // Faders now address other tracks, so every fader must pick up afresh.
        _pickups.Clear();
        Session.ReportControllerRingMoved();
    }

    /// <summary>
    /// Math.Max keeps the upper bound non-negative. With 3 tracks the range is 0..0, so the offset
    /// is forced to 0.
    /// </summary>
    private void ClampRing(int tracks, int scenes)
    {
        TrackOffset = Math.Clamp(TrackOffset, 0, Math.Max(0, tracks - 8));
        SceneOffset = Math.Clamp(SceneOffset, 0, Math.Max(0, scenes - 5));
    }

    /// <summary>
    /// Returns null for a column outside 0..7 or one past the last track. It clamps first so a
    /// stale offset cannot index too far.
    /// </summary>
    private TrackModel? Track(int column)
    {
        List<TrackModel> tracks = RingTracks();
        ClampRing(tracks.Count, Session.Scenes.Count);
        int index = TrackOffset + column;
        return column is >= 0 and < 8 && index < tracks.Count ? tracks[index] : null;
    }

    /// <summary>
    /// Unlike Track, this does not clamp; it relies on the offset having been clamped by an earlier
    /// Ring, Track or MoveRing call.
    /// </summary>
    private SceneModel? Scene(int row)
    {
        var scenes = Session.Scenes;
        int index = SceneOffset + row;
        return row is >= 0 and < 5 && index < scenes.Count ? scenes[index] : null;
    }

    /// <summary>
    /// Masks off the channel bits. Note-off and note-on go to Button with IsNoteOn as the press
    /// flag, CC goes to Control, and anything else is reported as unhandled by returning false.
    /// </summary>
    public override bool Handle(MidiMessage message)
    {
        int status = message.Status & 0xF0;
        return status is 0x80 or 0x90
            ? Button(message.Data1, message.Channel, message.IsNoteOn)
            : status == 0xB0 && Control(message.Data1, message.Channel, message.Data2, message);
    }

    /// <summary>
    /// Releases held state so the session is not left in a transition hold or a running nudge after
    /// the hardware goes away.
    /// </summary>
    public override void OnDisconnected()
    {
        _shift = false;
        if (_holding) { _holding = false; Session.SetTransitionHold(false); }
        if (_nudge != 0) { _nudge = 0; Session.NudgeTempo(0); }
        _pickups.Clear();
    }

    /// <summary>
    /// Checks run in order: shift, pads, nudge, track buttons, then the channel filter, transition
    /// hold, scene launch and finally global buttons.
    /// </summary>
    private bool Button(int note, int channel, bool press)
    {
        if (note == 98 && channel == 0) { _shift = press; return true; }
        if (IsPad(note, channel, out int column, out int row)) { Pad(column, row, press); return true; }
        if (note is 100 or 101 && channel == 0)
        {
            // Only a release of the button that set the current direction stops the nudge. Press
            // 100, press 101, then release 100: _nudge keeps 101's direction.
            int direction = Apc40Protocol.NudgeDirection(Hardware, note);
            int next = press ? direction : 0;
            if (press || _nudge == direction) { _nudge = next; Session.NudgeTempo(next); }
            return true;
        }
        // Track buttons carry their column in the channel. Channels 8 and up, and note 66 on the
        // mkII, are reported unhandled.
        if (note is >= 48 and <= 52 || note == 66 && Hardware == Apc40Model.MkII)
        {
            if (channel >= 8)
                return false;
            if (note == 66)
                return false;
            if (press) TrackButton(note, Track(channel));
            return true;
        }
        // On the original model, notes 58..65 are also accepted on channels 1..8, not only on
        // channel 0.
        bool sceneIdentifier = Hardware == Apc40Model.Original && note is >= 58 and <= 65;
        if (channel != 0 && !(sceneIdentifier && channel <= 8))
            return false;
        // Handled before the global buttons, so this note never reaches GlobalButton.
        if (note == TransitionHoldButton) { _holding = press; Session.SetTransitionHold(press); return true; }
        // Notes 82..86 launch scene rows 0..4 of the ring; a row past the last scene is ignored
        // but still counts as handled.
        if (note is >= 82 and < 87) { if (press && Scene(note - 82) is SceneModel scene) Session.LaunchScene(scene.Id); return true; }
        if (!IsGlobalButton(note)) return false;
        if (press) GlobalButton(note);
        return true;
    }

    public byte TransitionHoldButton => Hardware == Apc40Model.MkII ? (byte)65 : (byte)62;

    /// <summary>
    /// The original encodes the column in the channel and the row as note 53..57. The mkII maps
    /// notes through the protocol table and accepts only channel 0.
    /// </summary>
    private bool IsPad(int note, int channel, out int column, out int row)
    {
        if (Hardware == Apc40Model.Original)
        {
            column = channel; row = note - 53;
            return channel < 8 && row is >= 0 and < 5;
        }
        return Apc40Protocol.TryMkIIPad(note, out column, out row) && channel == 0;
    }

    private bool IsGlobalButton(int note) => Hardware == Apc40Model.Original
        ? note is >= 80 and <= 81 or >= 87 and <= 97 or 99 or 59 or 60 or 61 or 64 or 65
        : note is >= 80 and <= 81 or >= 87 and <= 97 or 99 or >= 58 and <= 63 or 102;

    /// <summary>
    /// Tracks without clips are ignored. A release matters only for an occupied slot, while a press
    /// launches an occupied or currently recording slot.
    /// </summary>
    private void Pad(int column, int row, bool press)
    {
        if (Track(column) is not { HasClips: true } track || Scene(row) is not SceneModel scene)
            return;
        bool occupied = track.SessionClips.ContainsKey(scene.Id);
        if (!press) { if (occupied) Session.ReleaseClip(track.Id, scene.Id); return; }
        if (occupied || Session.RecordingSlot is { } recording
            && (recording.TrackId, recording.SceneId) == (track.Id, scene.Id))
        { Session.LaunchClip(track.Id, scene.Id); return; }
        // On an empty slot, an armed track records a new session clip; otherwise the press stops
        // the track.
        if (track.Arm)
            Session.RecordSessionClip(track.Id, scene.Id);
        else
            Session.StopTrack(track.Id);
    }

    private void TrackButton(int note, TrackModel? track)
    {
        if (track is null) return;
        switch (note)
        {
            case 52: if (track.HasClips) Session.StopTrack(track.Id); break;
            case 51: Session.SelectTrack(track.Id); break;
            case 50: Session.SetTrackMute(track.Id, !track.Mute); break;
            // Shift inverts the session's exclusive setting. With ExclusiveSolo true, an unshifted
            // press solos exclusively and a shifted one does not.
            case 49: Session.SetTrackSolo(track.Id, !track.Solo, !_shift == Session.ExclusiveSolo); break;
            case 48: if (track.HasClips) Session.SetTrackArm(track.Id, !track.Arm, !_shift == Session.ExclusiveArm); break;
        }
    }

    /// <summary>
    /// Case order matters: guarded cases such as 91 when mkII come before the unguarded case for
    /// the same note, which then handles the original. On the original, notes 88..90 fall through
    /// to the last case and pick send 0..2.
    /// </summary>
    private void GlobalButton(int note)
    {
        bool mkII = Hardware == Apc40Model.MkII;
        switch (note)
        {
            case 80: Session.SelectTrack(0); break;
            case 81: Session.StopAllClips(); break;
            // Shift moves a whole page (5 scenes or 8 tracks); MoveRing clamps any overshoot.
            case 95: MoveRing(TrackOffset, SceneOffset + (_shift ? 5 : 1)); break;
            case 94: MoveRing(TrackOffset, SceneOffset - (_shift ? 5 : 1)); break;
            case 96: MoveRing(TrackOffset + (_shift ? 8 : 1), SceneOffset); break;
            case 97: MoveRing(TrackOffset - (_shift ? 8 : 1), SceneOffset); break;
            case 87: SetKnobMode(Apc40KnobMode.Pan, SendIndex); break;
            case 88 when mkII:
                int count = Math.Max(1, Returns().Count);
                // Math.Max avoids a modulo by zero. Adding count-1 steps back by one: with 3
                // returns and SendIndex 0, a shifted press gives (0+2)%3 = 2. Entering Sends mode
                // from another mode keeps the index.
                SetKnobMode(Apc40KnobMode.Sends, KnobMode == Apc40KnobMode.Sends ? (SendIndex + (_shift ? count - 1 : 1)) % count : SendIndex);
                break;
            case 89 when mkII: SetKnobMode(Apc40KnobMode.User, SendIndex); break;
            // Uses the ring's first scene id, or 0 when the ring has no scenes.
            case 64 when !mkII: case 102: Session.ControllerSessionRecord(Ring.SceneIds.FirstOrDefault()); break;
            case 90 when mkII: case 65 when !mkII: Session.SetMetronome(!Session.TransportSettings.Metronome); break;
            case 65 when mkII: break;
            case 91 when mkII:
                if (_shift) Session.Stop(); else Session.TogglePlay();
                break;
            // Shift continues playback; otherwise the button starts playback only when the
            // transport is stopped.
            case 91: if (_shift) Session.Continue(); else { var state = Session.GetTransportState(); if (!state.Playing) Session.Play(); } break;
            case 92: Session.Stop(); break;
            case 93: Session.ToggleRecord(); break;
            case 99: Session.TapTempo(); break;
            case 59 when !mkII:
            case 62 when mkII:
                // Toggles bypass only for a resolved device with a non-zero id that the session
                // can look up.
                if (Device() is { Device: not 0UL } device && Session.ControllerDevice(device.Track, device.Device) is { } target)
                    Session.SetDeviceBypass(device.Track, device.Device, !target.Bypass);
                break;
            case 60 or 61 when mkII: StepBank(note == 61 ? 1 : -1); break;
            case 61: if (_shift) StepDevice(1); else StepBank(1); break;
            case 60: if (_shift) StepDevice(-1); else StepBank(-1); break;
            case 58 or 59:
                StepDevice(note == 59 ? 1 : -1);
                break;
            // Locking captures the currently resolved device. Unlocking keeps _device, so Device()
            // may still prefer it on the selected track.
            case 63: DeviceLocked = !DeviceLocked; if (DeviceLocked) _device = Device(); break;
            case >= 88 and <= 90: SetKnobMode(Apc40KnobMode.Sends, note - 88); break;
        }
    }

    /// <summary>
    /// Clamps negative send indices to 0 and drops any pickup entries keyed 304..311.
    /// </summary>
    private void SetKnobMode(Apc40KnobMode mode, int sendIndex)
    {
        KnobMode = mode;
        SendIndex = Math.Max(0, sendIndex);
        foreach (int key in _pickups.Keys.Where(k => k is >= 304 and < 312).ToList())
            _pickups.Remove(key);
    }

    private bool Control(int cc, int channel, int value, MidiMessage message)
    {
        switch (cc)
        {
            // Track faders on the ordinary tracks' channels, master on 14.
            case 7 when channel < 8:
            {
                var track = Track(channel);
                if (track is not null)
                    Fader(channel, Session.ControllerMapping(track.Id, MidiMapTarget.Volume, message), message);
                return true;
            }
            case 14 when channel == 0:
                Fader(128, Session.ControllerMapping(0, MidiMapTarget.Volume, message), message);
                return true;
            case 15 when channel == 0:
                if (!Session.DjEnabled) return false;
                // Maps 0..127 onto -1..1: 0 gives -1, 127 gives 1, and 64 gives about 0.008.
                Session.CrossfadeDj(value / 127.0 * 2.0 - 1.0);
                return true;
            case 47 when channel == 0:
                if (!Session.DjEnabled) return false;
                // Each relative tick moves headphone gain by 0.01, clamped to 0..1; the phones mix
                // is passed through unchanged.
                Session.PhonesDj(Session.DjPhonesMix, Math.Clamp(Session.DjPhonesGain + Apc40Protocol.Relative(value) * 0.01, 0.0, 1.0));
                return true;
            case 13 when channel == 0 && Hardware == Apc40Model.MkII:
            {
                // Shift scales the relative step to a tenth for fine tempo adjustment.
                double delta = Apc40Protocol.Relative(value) * (_shift ? 0.1 : 1.0);
                if (delta != 0) Session.ControllerNudgeTempoValue(this, delta);
                return true;
            }
            case >= 16 and <= 23:
                // Recorded before the lookup so rings are lit back on this channel even when the
                // knob has no parameter.
                _deviceKnobChannel = channel;
                if (DeviceParam(cc - 16) is { } param)
                    Session.ControllerApply(Session.ControllerMapping(param.Track, MidiMapTarget.Device(param.Device, param.Param.Id), message), message);
                return true;
            case >= 48 and <= 55 when channel == 0:
                // In User mode the track knobs are reported unhandled.
                if (KnobMode == Apc40KnobMode.User) return false;
                if (Track(cc - 48) is { } owner && KnobTarget() is { } target)
                    Session.ControllerApply(Session.ControllerMapping(owner.Id, target, message), message);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Sends mode yields null when SendIndex is past the current return count, for example after
    /// returns were removed.
    /// </summary>
    private MidiMapTarget? KnobTarget() => KnobMode switch
    {
        Apc40KnobMode.Pan => MidiMapTarget.Pan,
        Apc40KnobMode.Sends => Returns() is var returns && SendIndex < returns.Count
            ? MidiMapTarget.Send(returns[SendIndex].Id) : null,
        _ => null
    };

    /// <summary>
    /// Value is the fader's incoming position and current is the target's live position. A pickup
    /// detaches when something else has moved the target away from what it last applied.
    /// </summary>
    private void Fader(int key, MidiMapping mapping, MidiMessage message)
    {
        double value = DawSession.ControllerCcPosition(message.Data2);
        double current = Session.ControllerPosition(mapping);
        var target = (mapping.TrackId, mapping.Target);
        // A new record starts when the key now maps to a different track or target.
        if (!_pickups.TryGetValue(key, out var pickup) || pickup.Target != target)
            pickup = new Pickup(target);
        if (pickup.Attached && pickup.Applied is { } applied
            && Math.Abs(applied - current) > Tolerance)
            pickup.Attached = false;
        // While detached and away from current, the fader holds until it crosses current. With
        // current 0.5 and last 0.3, value 0.4 gives a positive product and is ignored, while value
        // 0.6 gives a negative product and attaches. With no previous value, the first distant
        // message is ignored.
        if (_hub.Takeover != ControllerTakeover.Jump && !pickup.Attached
            && Math.Abs(value - current) > Tolerance
            && (pickup.Last is not { } previous || (previous - current) * (value - current) > 0))
        {
            // not yet crossed the stored value: drive nothing
        }
        else
        {
            pickup.Attached = true;
            Session.ControllerApply(mapping, message);
            // Stores the position read back after applying, which the detach check compares on
            // later messages.
            pickup.Applied = Session.ControllerPosition(mapping);
        }
        // Updated on both paths so the crossing test always compares against the latest fader
        // position.
        pickup.Last = value;
        _pickups[key] = pickup;
    }

    /// <summary>The device the encoders and grid target, resolved live.</summary>
    public (ulong Track, ulong Device)? Device()
    {
        // Priority order: the locked device while it is still on its track, then the remembered
        // device on the selected track, then that track's first device, and null with no selection
        // or an empty chain.
        if (DeviceLocked && _device is { } locked && Session.ControllerDeviceChain(locked.Track).Contains(locked.Device))
            return locked;
        if (Session.SelectedTrackId is not ulong track) return null;
        var chain = Session.ControllerDeviceChain(track);
        return _device is { Track: var t, Device: var id } && t == track && chain.Contains(id)
            ? (t, id) : chain.Count > 0 ? (track, chain[0]) : null;
    }

    /// <summary>Focus a device, resetting its bank and optionally locking it.</summary>
    public void FocusDevice(ulong trackId, ulong deviceId, bool lockDevice = true)
    {
        // Throws for a device outside the track's chain, leaving the focus unchanged.
        if (!Session.ControllerDeviceChain(trackId).Contains(deviceId))
            throw new ArgumentException("The device is not in the track's chain.");
        _device = (trackId, deviceId);
        DeviceBank = 0;
        DeviceLocked = lockDevice;
    }

    private void StepDevice(int step)
    {
        if (Device() is not var (track, current)) return;
        var chain = Session.ControllerDeviceChain(track);
        // Clamps at the chain ends, so stepping past the last device stays put and keeps the bank.
        // Updating _device also moves a locked focus.
        int index = Math.Clamp(chain.IndexOf(current) + step, 0, chain.Count - 1);
        if (chain[index] != current) DeviceBank = 0;
        _device = (track, chain[index]);
    }

    /// <summary>Banks walk all parameters eight at a time.</summary>
    private void StepBank(int step)
    {
        if (Device() is not var (track, device)) return;
        int parameters = Session.ControllerBankParameters(track, device).Count;
        // Rounds up to whole banks of eight, with at least one: 20 parameters give 3 banks (0..2).
        int banks = Math.Max(1, (parameters + 7) / 8);
        DeviceBank = Math.Clamp(DeviceBank + step, 0, banks - 1);
    }

    /// <summary>
    /// Re-clamps DeviceBank in case the parameter count shrank. Bank 2 and knob 3 give index 19,
    /// which is null when past the list or when the entry is null.
    /// </summary>
    private (ulong Track, ulong Device, AlsaFen.Engine.DeviceParamInfo Param)? DeviceParam(int knob)
    {
        if (Device() is not var (track, device)) return null;
        var parameters = Session.ControllerBankParameters(track, device);
        int banks = Math.Max(1, (parameters.Count + 7) / 8);
        DeviceBank = Math.Clamp(DeviceBank, 0, banks - 1);
        int index = DeviceBank * 8 + knob;
        return index < parameters.Count && parameters[index] is { } param ? (track, device, param) : null;
    }

    // ---- output ----

    private static byte OriginalPadLed(SessionSlotState state) => state switch
    {
        SessionSlotState.Stopped => 5,
        SessionSlotState.Queued => 2,
        SessionSlotState.Playing or SessionSlotState.StopQueued => 1,
        SessionSlotState.Recording => 3,
        SessionSlotState.RecordQueued => 4,
        _ => 0
    };

    /// <summary>
    /// Each state yields one note-on, or for the two queued states a second note-on with status
    /// 0x9D (channel index 13) for the same note.
    /// </summary>
    private static byte[] MkIIPadLed(byte note, SessionSlotState state, byte clipColor) => state switch
    {
        SessionSlotState.Stopped => [0x90, note, clipColor],
        SessionSlotState.Queued => [0x90, note, 0, 0x9D, note, 21],
        SessionSlotState.Playing => [0x90, note, 21],
        SessionSlotState.StopQueued => [0x90, note, 21],
        SessionSlotState.Recording => [0x90, note, 5],
        SessionSlotState.RecordQueued => [0x90, note, 0, 0x9D, note, 5],
        SessionSlotState.ArmedEmpty => [0x90, note, 7],
        _ => [0x90, note, 0]
    };

    /// <summary>
    /// Lights the grid, the track, scene and mode buttons, the transport and the knob rings for
    /// the current session ring.
    /// </summary>
    public override void Render(LedFrame frame)
    {
        SessionRing ring = Ring;
        List<TrackModel> tracks = RingTracks();
        bool mkII = Hardware == Apc40Model.MkII;
        for (int column = 0; column < 8; column++)
        {
            // Tracks are looked up by the ring's ids; columns past the ring get null and are lit
            // off.
            var track = column < ring.TrackIds.Count ? tracks.Find(t => t.Id == ring.TrackIds[column]) : null;
            for (int row = 0; row < 5; row++)
            {
                ulong? sceneId = row < ring.SceneIds.Count ? ring.SceneIds[row] : null;
                SessionSlotState state = track is not null && sceneId is { } scene
                    ? Session.SlotState(track.Id, scene) : SessionSlotState.Empty;
                if (mkII)
                {
                    byte note = Apc40Protocol.MkIIPadNote(column, row);
                    // Empty slots use colour 0; occupied slots use the nearest palette entry to
                    // the clip colour.
                    byte color = track is not null && sceneId is { } id && track.SessionClips.TryGetValue(id, out var slot)
                        ? PadColor(slot.Clip.Color) : (byte)0;
                    frame.Set(new LedKey(false, 0, note), MkIIPadLed(note, state, color));
                }
                else
                {
                    // Note 53+row on the column's channel, the same layout IsPad decodes.
                    frame.Note(column, 53 + row, OriginalPadLed(state));
                }
            }
            // Track buttons carry their column in the MIDI channel; the activator is lit while
            // the track plays (is not muted).
            frame.Note(column, 50, track is { Mute: false } ? 1 : 0);
            frame.Note(column, 49, track is { Solo: true } ? 1 : 0);
            frame.Note(column, 48, track is { Arm: true } ? 1 : 0);
            frame.Note(column, 51, track is not null && Session.SelectedTrackId == track.Id ? 1 : 0);
            frame.Note(column, 52, track is not null && Session.TrackPlayingClip(track.Id) ? 1 : 0);
        }
        for (int row = 0; row < 5; row++)
        {
            // A scene button lights whenever its scene state is anything other than Idle.
            bool active = row < ring.SceneIds.Count && Session.SceneState(ring.SceneIds[row]) != SessionSceneState.Idle;
            frame.Note(0, 82 + row, active ? (mkII ? 21 : 1) : 0);
        }
        // Lit when track 0 is selected, the track button 80 selects.
        frame.Note(0, 80, Session.SelectedTrackId is 0UL ? 1 : 0);
        // Knob mode buttons.
        frame.Note(0, 87, KnobMode == Apc40KnobMode.Pan ? 1 : 0);
        if (mkII)
        {
            frame.Note(0, 88, KnobMode == Apc40KnobMode.Sends ? 1 : 0);
            frame.Note(0, 89, KnobMode == Apc40KnobMode.User ? 1 : 0);
        }
        else
        {
            // The original has three send buttons (88..90); only the one matching SendIndex lights
            // in Sends mode.
            for (int send = 0; send < 3; send++)
                frame.Note(0, 88 + send, KnobMode == Apc40KnobMode.Sends && SendIndex == send ? 1 : 0);
        }
        var transport = Session.GetTransportState();
        frame.Note(0, 91, transport.Playing ? 1 : 0);
        frame.Note(0, 93, transport.Recording ? 1 : 0);
        // Same note per model as the metronome toggle in GlobalButton.
        frame.Note(0, mkII ? 90 : 65, Session.TransportSettings.Metronome ? 1 : 0);
        frame.Note(0, 63, DeviceLocked ? 1 : 0);
        RenderRings(frame, ring, tracks);
    }

    /// <summary>
    /// The mkII pad colour nearest to a clip's "#RRGGBB" colour, from the bright steps of the
    /// unit's velocity palette.
    /// </summary>
    private static byte PadColor(string? color)
    {
        // A value that is not '#' followed by six hex digits falls back to 3.
        if (color is not { Length: 7 } || color[0] != '#'
            || !int.TryParse(color.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out int rgb))
            return 3;
        int r = rgb >> 16 & 0xFF, g = rgb >> 8 & 0xFF, b = rgb & 0xFF;
        byte best = 3;
        int bestDistance = int.MaxValue;
        // Picks the smallest squared RGB distance, keeping the earlier entry on ties. "#FF1000" is
        // 256 from (255,0,0) and 4624 from (255,84,0), so it returns 5.
        foreach (var (velocity, pr, pg, pb) in PadPalette)
        {
            int distance = (r - pr) * (r - pr) + (g - pg) * (g - pg) + (b - pb) * (b - pb);
            if (distance < bestDistance) { bestDistance = distance; best = velocity; }
        }
        return best;
    }

    private static readonly (byte Velocity, int R, int G, int B)[] PadPalette =
    [
        (3, 255, 255, 255), (5, 255, 0, 0), (9, 255, 84, 0), (13, 255, 255, 0), (17, 136, 255, 0),
        (21, 0, 255, 0), (25, 0, 255, 85), (29, 0, 255, 153), (33, 0, 255, 255), (37, 0, 153, 255),
        (41, 0, 85, 255), (45, 0, 0, 255), (49, 85, 0, 255), (53, 255, 0, 255), (57, 255, 0, 85),
        (2, 128, 128, 128),
    ];

    /// <summary>
    /// For each knob, the device ring style goes on CC 24+knob and its value on CC 16+knob; the
    /// track knob style goes on CC 56+knob and its value on CC 48+knob, with 0 for both when
    /// unresolved.
    /// </summary>
    private void RenderRings(LedFrame frame, SessionRing ring, List<TrackModel> tracks)
    {
        for (int knob = 0; knob < 8; knob++)
        {
            var param = DeviceParam(knob);
            int? parameter = param is { } d ? KnobValue(d.Track, MidiMapTarget.Device(d.Device, d.Param.Id)) : null;
            if (param is { Param: var info } && parameter is { } value)
            {
                // Style 3 marks continuous parameters whose range spans zero; other parameters use
                // style 1.
                bool centred = info.Min < 0 && info.Max > 0
                    && info.Kind == AlsaFen.Engine.DeviceParamKind.Continuous;
                frame.Cc(_deviceKnobChannel, 24 + knob, centred ? 3 : 1);
                frame.Cc(_deviceKnobChannel, 16 + knob, value);
            }
            else
            {
                frame.Cc(_deviceKnobChannel, 24 + knob, 0);
                frame.Cc(_deviceKnobChannel, 16 + knob, 0);
            }
            var track = knob < ring.TrackIds.Count ? tracks.Find(t => t.Id == ring.TrackIds[knob]) : null;
            int? send = track is not null && KnobTarget() is { } target
                ? (int?)KnobValue(track.Id, target) : null;
            // Style 3 in Pan mode and 2 in Sends mode; 0 when there is no track or target.
            frame.Cc(0, 56 + knob, send is null ? 0 : KnobMode == Apc40KnobMode.Pan ? 3 : 2);
            frame.Cc(0, 48 + knob, send ?? 0);
        }
    }

    /// <summary>The resolved surface value as a 7-bit CC position: the same
    /// mapping the encoder drives, read back rather than inferred.</summary>
    private int? KnobValue(ulong trackId, MidiMapTarget target)
    {
        // Mapping or engine failures of the three caught types return null, so the ring is lit off
        // instead of throwing out of Render.
        try
        {
            return DawSession.ControllerCcValue(
                Session.ControllerPosition(Session.ControllerMapping(trackId, target, null)));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or EngineException)
        { return null; }
    }

    /// <summary>
    /// Pickup state for one fader key: the target it was built for, whether it currently drives it,
    /// the last incoming position and the position read back after the last apply.
    /// </summary>
    private sealed class Pickup((ulong Track, MidiMapTarget Target) target)
    {
        public (ulong Track, MidiMapTarget Target) Target { get; } = target;
        public bool Attached { get; set; }
        public double? Last { get; set; }
        public double? Applied { get; set; }
    }
}
