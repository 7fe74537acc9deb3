/*
 * Immutable note placement: track, clip, optional scene, timing, pitch, colour.
 */
namespace AlsaFen.App.ViewModels;

public sealed record GhostNote(ulong TrackId, ulong ClipId, ulong? SceneId, double Start, double Duration, int Pitch, string Color);
