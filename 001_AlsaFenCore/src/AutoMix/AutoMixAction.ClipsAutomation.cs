/*
 * Declares immutable records that each pass a track id to the AutoMixAction base and carry the
 * data for one kind of change: clip fades, clip pitch, device position, automation points, mute or
 * solo, export tail, send removal or output.
 */
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Both fades are nullable, so one clip entry can carry either fade, both or neither.
/// </summary>
public sealed record AutoMixClipFades(
	ulong TrackId,
	IReadOnlyList<(ulong Clip, double? Fade_In, double? Fade_Out)> Clips
) : AutoMixAction(TrackId);

public sealed record AutoMixClipPitch(
	ulong TrackId,
	IReadOnlyList<(ulong Clip, double Pitch)> Clips
) : AutoMixAction(TrackId);

public sealed record AutoMixMoveDevice(
	ulong TrackId,
	ulong DeviceId,
	int Index
) : AutoMixAction(TrackId);

public sealed record AutoMixSetAutomation(
	ulong TrackId,
	AutomationTarget Target,
	IReadOnlyList<AutomationPoint> Points
) : AutoMixAction(TrackId);

public sealed record AutoMixSetMuteSolo(
	ulong TrackId,
	bool? Mute,
	bool? Solo
) : AutoMixAction(TrackId);

/// <summary>
/// Takes no track, so it hands the base a fixed track id of zero.
/// </summary>
public sealed record AutoMixSetExportTail(
	double Seconds
) : AutoMixAction(0UL);

public sealed record AutoMixRemoveSend(
	ulong TrackId,
	ulong ReturnId
) : AutoMixAction(TrackId);

public sealed record AutoMixSetOutput(
	ulong TrackId,
	ulong Output
) : AutoMixAction(TrackId);
