/*
 * Declares the data shapes a project is stored in: a tree of plain classes for song settings,
 * transport, tracks, clips, devices, automation, grooves, modulation, render jobs, chords and
 * tuning. The classes hold only data, and a parent points to its children through nullable
 * properties and lists. Values set by property initializers are the defaults a freshly built
 * object carries, so a property that a reader never assigns keeps that value instead of zero or
 * null. Several properties hold model or engine types directly, so the stored shape also depends
 * on those types.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// Item and Until are not nullable in their declared types, yet Item starts as null through the
/// null-forgiving initializer, so an instance whose Item is never assigned still holds null.
/// </summary>
internal sealed class FinishMarkDto { public string Item { get; set; } = null!; public string? Kind { get; set; } public string? Until { get; set; } }
internal sealed class AnnotationFixDto
{
    public string Operation { get; set; } = "";
    /// <summary>
    /// The default is the text of an empty JSON object, so an unassigned Arguments is still
    /// parseable JSON rather than an empty string.
    /// </summary>
    public string Arguments { get; set; } = "{}";
    public string Title { get; set; } = "";
}
/// <summary>
/// When a groove is created without these values assigned, Base is 0.25 and TimingAmount is 1.0,
/// while Quantize, RandomAmount and VelocityAmount are 0. Timing and Accent stay null until a list
/// is set.
/// </summary>
internal sealed class GrooveDto
{
    public ulong Id { get; set; }
    public string Name { get; set; } = "";
    public double Base { get; set; } = 0.25;
    public List<double>? Timing { get; set; }
    public double TimingAmount { get; set; } = 1.0;
    public List<double>? Accent { get; set; }
    public double Quantize { get; set; }
    public double RandomAmount { get; set; }
    public double VelocityAmount { get; set; }
}

/// <summary>
/// A render job keeps its range in two forms, the Range text and the numeric Start, End and
/// SectionId. Without assigned values, a job is enabled, includes Master, renders at 48000 and uses
/// dither, a TailSeconds of 1.0, a Target of -14.0 and a Ceiling of -1.0.
/// </summary>
internal sealed class RenderJobDto
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string? Tap { get; set; }
    public bool Master { get; set; } = true;
    public List<ulong>? Muted { get; set; }
    public Dictionary<ulong, double>? Gains { get; set; }
    public bool Stems { get; set; }
    public List<ulong>? StemTrackIds { get; set; }
    public string? Range { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public ulong SectionId { get; set; }
    public string? Format { get; set; }
    public uint SampleRate { get; set; } = 48000;
    public string? Encoding { get; set; }
    public double TailSeconds { get; set; } = 1.0;
    public bool Realtime { get; set; }
    public string? Normalize { get; set; }
    public bool Dither { get; set; } = true;
    public double Target { get; set; } = -14.0;
    public double Ceiling { get; set; } = -1.0;
}

/// <summary>
/// Links a source device on one track to a parameter of a target device, each one addressed by a
/// track id and a device id pair. Min and Max are nullable, so an unset bound stays apart from a
/// bound of 0.
/// </summary>
internal sealed class ModulationDto
{
    public ulong Id { get; set; }
    public ulong SourceTrackId { get; set; }
    public ulong SourceDeviceId { get; set; }
    public ulong TargetTrackId { get; set; }
    public ulong TargetDeviceId { get; set; }
    public string Param { get; set; } = "";
    public double Depth { get; set; }
    public int SourceOutput { get; set; }
    public double? Min { get; set; }
    public double? Max { get; set; }
}

internal sealed class SongDto
{
    public double Tempo { get; set; } = 120.0;
    /// <summary>
    /// TimeSignature and Loop may be null. When one is created, its own initializers supply 4 over
    /// 4 and a loop End of 16.0.
    /// </summary>
    public TimeSignatureDto? TimeSignature { get; set; }
    public LoopDto? Loop { get; set; }
}

internal sealed class TimeSignatureDto
{
    public int Numerator { get; set; } = 4;
    public int Denominator { get; set; } = 4;
}

internal sealed class LoopDto
{
    public bool Enabled { get; set; }
    public double Start { get; set; }
    public double End { get; set; } = 16.0;
    public bool Skip { get; set; }
    public bool PunchIn { get; set; }
    public bool PunchOut { get; set; }
}

/// <summary>
/// DjSettings and WorkTimeRecord are stored as their own types instead of separate transfer
/// classes. The two string lists stay null until they are assigned.
/// </summary>
internal sealed class TransportDto
{
    public bool Metronome { get; set; }
    public double MetronomeVolume { get; set; } = 0.5;
    public DjSettings? Dj { get; set; }
    public WorkTimeRecord? WorkTime { get; set; }
    public List<string>? AutoMixDismissed { get; set; }
    public List<string>? AutoMixLog { get; set; }
    public int CountInBars { get; set; }
    public int PreRollBars { get; set; }
    public int AuditionBars { get; set; }
    public string? EnergyProfile { get; set; }
}

/// <summary>
/// A track holds its clips, devices, racks, take lanes, alternatives, session clips, sends and
/// automation. Frozen holds a whole ProjectDto, so a track can contain a complete nested project.
/// </summary>
internal sealed class TrackDto
{
    public ulong Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A track whose Type is never assigned counts as "audio", and one whose Monitor is never
    /// assigned counts as "auto".
    /// </summary>
    public string Type { get; set; } = "audio";
    public double VolumeDb { get; set; }
    public double Pan { get; set; }
    public bool Mute { get; set; }
    public bool Solo { get; set; }
    public bool Arm { get; set; }
    public string Color { get; set; } = "";
    public InstrumentDto? Instrument { get; set; }
    public List<DeviceDto>? Devices { get; set; }
    public List<DeviceDto>? ClipEffects { get; set; }
    public List<DeviceRackModel>? Racks { get; set; }
    /// <summary>
    /// NextDeviceId, NextTakeId and NextAlternativeId are per-track counters stored next to the
    /// items they number. NextDeviceId starts at 0, while the other two start at 1.
    /// </summary>
    public ulong NextDeviceId { get; set; }
    public List<ClipDto>? Clips { get; set; }
    public List<TakeLaneDto>? TakeLanes { get; set; }
    public ulong NextTakeId { get; set; } = 1;
    /// <summary>
    /// These bool?, int?, ulong? and double? properties stay null until assigned, so an unset value
    /// can be told apart from false or 0.
    /// </summary>
    public bool? Disabled { get; set; }
    public bool? Hidden { get; set; }
    public string? MixRole { get; set; }
    public string? MixPlane { get; set; }
    public bool? MixLocked { get; set; }
    public bool? SpacePinned { get; set; }
    public ulong? SpaceLink { get; set; }
    public int? MixLockParts { get; set; }
    public bool? SpaceLinkMotionOff { get; set; }
    public ulong? SpaceFollow { get; set; }
    public double? SpaceFollowAzimuth { get; set; }
    public double? SpaceFollowDistance { get; set; }
    public double? SpaceFollowLag { get; set; }
    public List<TrackAlternativeDto>? Alternatives { get; set; }
    public ulong ActiveAlternative { get; set; }
    public ulong NextAlternativeId { get; set; } = 1;
    public int InputChannel { get; set; }
    public int InputChannels { get; set; } = 2;
    /// <summary>
    /// The default of -1 is outside the non-negative channel numbers, so an unset MIDI input
    /// channel can be told apart from channel 0.
    /// </summary>
    public int MidiInputChannel { get; set; } = -1;
    public string MidiInputPortId { get; set; } = "";
    public string MidiInputPortName { get; set; } = "";
    public string Monitor { get; set; } = "auto";
    public string? TuningRetune { get; set; }
    public double TuningBendRange { get; set; } = 48.0;
    /// <summary>
    /// Output is an id with a default of 0, and OutputNone is kept as a separate flag beside it.
    /// </summary>
    public ulong Output { get; set; }
    public bool OutputNone { get; set; }
    public Dictionary<ulong, double>? Sends { get; set; }
    public List<AutomationDto>? Automation { get; set; }
    public bool PreFader { get; set; }
    public ChannelDto? Channel { get; set; }
    public ProjectDto? Frozen { get; set; }
    public List<SessionClipDto>? SessionClips { get; set; }
}

/// <summary>
/// An alternative is a named, id-tagged set of clips belonging to its track. ActiveAlternative on
/// the track holds one of these ids.
/// </summary>
internal sealed class TrackAlternativeDto
{
    public ulong Id { get; set; }
    public string Name { get; set; } = "";
    public List<ClipDto>? Clips { get; set; }
}

/// <summary>
/// A take lane holds its own Tempo, with a default of 120.0, and an optional TempoMapModel, apart
/// from the song tempo.
/// </summary>
internal sealed class TakeLaneDto
{
    public ulong Id { get; set; }
    public string Name { get; set; } = "";
    public double Tempo { get; set; } = 120.0;
    public TempoMapModel? TempoMap { get; set; }
    public List<ClipDto>? Clips { get; set; }
}

/// <summary>
/// Tempo, Color, Transition and TransitionBars are nullable, so a scene without them stays apart
/// from one with explicit values.
/// </summary>
internal sealed class SceneDto
{
    public ulong Id { get; set; }
    public string Name { get; set; } = "";
    public double? Tempo { get; set; }
    public string? Color { get; set; }
    public string? Transition { get; set; }
    public double? TransitionBars { get; set; }
}

/// <summary>
/// Ties a clip to a scene through SceneId. If a session clip is built without these values, Mode is
/// "trigger", Loop is true, and Quantization and Follow stay null.
/// </summary>
internal sealed class SessionClipDto
{
    public ulong SceneId { get; set; }
    public string Mode { get; set; } = "trigger";
    public ClipDto? Clip { get; set; }
    public bool Loop { get; set; } = true;
    public double? Quantization { get; set; }
    public FollowDto? Follow { get; set; }
    public Dictionary<ulong, double>? Sends { get; set; }
    public List<AutomationDto>? Automation { get; set; }
}

/// <summary>
/// Holds two follow actions, A and B, each with an optional jump id. Without assigned values, A is
/// "next", B is "none", Time is 4.0 and ChanceA is 1.0.
/// </summary>
internal sealed class FollowDto
{
    public double Time { get; set; } = 4.0;
    public string A { get; set; } = "next";
    public ulong? JumpA { get; set; }
    public string B { get; set; } = "none";
    public ulong? JumpB { get; set; }
    public double ChanceA { get; set; } = 1.0;
}

/// <summary>
/// Holds two parameter maps, keyed by name, each with its own bypass flag.
/// </summary>
internal sealed class ChannelDto
{
    public Dictionary<string, double>? Pre { get; set; }
    public Dictionary<string, double>? Strip { get; set; }
    public bool PreBypass { get; set; }
    public bool StripBypass { get; set; }
}

internal sealed class AutomationDto
{
    public string Target { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Each point is a double array, and this class fixes neither its length nor what its entries
    /// mean.
    /// </summary>
    public List<double[]>? Points { get; set; }
}

/// <summary>
/// State and StateData are plain strings, and the sidechain fields are nullable, so a value that is
/// not set stays null.
/// </summary>
internal sealed class InstrumentDto
{
    public string Type { get; set; } = "";
    public Dictionary<string, double>? Params { get; set; }
    public string? Sample { get; set; }
    public Dictionary<int, string>? Pads { get; set; }
    public string? Name { get; set; }
    public string? State { get; set; }
    public string? StateData { get; set; }
    public bool? Isolated { get; set; }
    public ulong? SidechainTrack { get; set; }
    public string? SidechainPoint { get; set; }
    public double? SidechainGain { get; set; }
}

internal sealed class DeviceDto
{
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Source holds a whole InstrumentModel, so a device entry can carry an instrument description.
    /// </summary>
    public InstrumentModel? Source { get; set; }
    public int? InsertSlot { get; set; }
    public ulong Id { get; set; }
    public bool Bypass { get; set; }
    public Dictionary<string, double>? Params { get; set; }
    public string? State { get; set; }
    public string? StateData { get; set; }
    public ulong? SidechainTrack { get; set; }
    public string? SidechainPoint { get; set; }
    public double? SidechainGain { get; set; }
    public ulong? ClipScene { get; set; }
    public ulong? MidiFrom { get; set; }
    public bool? Isolated { get; set; }
}

/// <summary>
/// One class covers every clip kind, and Kind is "midi" when it is not assigned. Notes, Messages
/// and Pattern sit next to audio fields such as File, fades, warp, pitch and sample edits, and each
/// of these stays at its default unless set.
/// </summary>
internal sealed class ClipDto
{
    public ulong Id { get; set; }
    public string Kind { get; set; } = "midi";
    public double Start { get; set; }
    public double Length { get; set; }
    public bool Enabled { get; set; } = true;
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public List<NoteDto>? Notes { get; set; }
    public List<MidiClipMessage>? Messages { get; set; }
    public PatternModel? Pattern { get; set; }
    public ulong? GrooveId { get; set; }
    public List<AutomationDto>? Envelopes { get; set; }
    public string? File { get; set; }
    public double SourceStart { get; set; }
    public double GainDb { get; set; }
    public double PitchSemitones { get; set; }
    public bool Repitch { get; set; }
    public bool PitchEnvelopeEnabled { get; set; } = true;
    /// <summary>
    /// PitchEnvelope and PitchSourceEnvelope use the same list of double arrays form as automation
    /// points. PitchEnvelopeEnabled is true until it is assigned.
    /// </summary>
    public List<double[]>? PitchEnvelope { get; set; }
    /// <summary>The audio-time lengths the pitch curves are bound to (unwarped).</summary>
    public double RepitchSourceSpanSeconds { get; set; } = -1.0;
    public List<double[]>? PitchSourceEnvelope { get; set; }
    public bool Stretch { get; set; }
    public bool Formant { get; set; }
    public List<double[]>? GainEnvelope { get; set; }
    public double FadeIn { get; set; }
    public double FadeOut { get; set; }
    /// <summary>
    /// These enum properties have no initializer, so an unset shape takes the zero value of
    /// AudioFadeShape.
    /// </summary>
    public AudioFadeShape FadeInShape { get; set; }
    public AudioFadeShape FadeOutShape { get; set; }
    public double FadeInCurve { get; set; }
    public double FadeOutCurve { get; set; }
    public bool Reverse { get; set; }
    public bool Warp { get; set; }
    public List<WarpMarkerDto>? WarpMarkers { get; set; }
    public int? WarpMode { get; set; }
    public double? BeatsPreserve { get; set; }
    public int? BeatsLoop { get; set; }
    public double? BeatsEnvelope { get; set; }
    public List<SampleEditDto>? SampleEdits { get; set; }
    public double? HitpointSensitivity { get; set; }
    public double? HitpointGrid { get; set; }
    public List<double>? HitpointsAdded { get; set; }
    public List<double>? HitpointsRemoved { get; set; }
    public bool VariAudio { get; set; }
    public List<VariAudioSegmentDto>? VariAudioSegments { get; set; }
}

/// <summary>
/// A segment is placed with StartBeat and LengthBeats. MicroPitch is an optional list of doubles,
/// and MicroPitchHopSeconds stays null until assigned.
/// </summary>
internal sealed class VariAudioSegmentDto
{
    public int Id { get; set; }
    public double StartBeat { get; set; }
    public double LengthBeats { get; set; }
    public double DetectedPitch { get; set; }
    public double PitchOffset { get; set; }
    public double Straighten { get; set; }
    public List<double>? MicroPitch { get; set; }
    public double? MicroPitchHopSeconds { get; set; }
}

/// <summary>
/// Values is not nullable in its declared type, yet it starts as null through the null-forgiving
/// initializer. Frame is a long, so it can go past the int range.
/// </summary>
internal sealed class SampleEditDto
{
    public int Channel { get; set; }
    public long Frame { get; set; }
    public string Values { get; set; } = null!;
}

internal sealed class ChordDto
{
    public ulong Id { get; set; }
    public double Start { get; set; }
    public double Length { get; set; }
    public string Symbol { get; set; } = "";
}

/// <summary>
/// Each marker pairs a position in beats with a position in seconds.
/// </summary>
internal sealed class WarpMarkerDto
{
    public double Beat { get; set; }
    public double Seconds { get; set; }
}

/// <summary>
/// Master has the same mixer fields as a track, which are volume, pan, devices, racks, a device id
/// counter, automation and a channel strip, but it has no clips or routing.
/// </summary>
internal sealed class MasterDto
{
    public double VolumeDb { get; set; }
    public double Pan { get; set; }
    public List<DeviceDto>? Devices { get; set; }
    public List<DeviceRackModel>? Racks { get; set; }
    public ulong NextDeviceId { get; set; }
    public List<AutomationDto>? Automation { get; set; }
    public ChannelDto? Channel { get; set; }
}

/// <summary>
/// ConcertA is 440.0 when it is not assigned, and Keyboard stays null until set.
/// </summary>
internal sealed class TuningDto
{
    public string Name { get; set; } = "";
    public string Scale { get; set; } = "";
    public double ConcertA { get; set; } = 440.0;
    public string? Keyboard { get; set; }
}
