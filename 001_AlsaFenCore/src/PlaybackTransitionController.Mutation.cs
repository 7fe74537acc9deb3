/*
 * Declares a positional record that groups a transition's style, levels, timing lists and riser
 * settings.
 */
using System.Collections.Generic;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>
/// Record equality compares the three list members by reference, not by their contents.
/// </summary>
public sealed record LiveTransitionShape(SceneTransitionStyle Style, double Start, double Peak, double End, double Beats, double Grid, IReadOnlyList<ulong> Cuts, IReadOnlyList<(ulong Release, ulong Elapse)> Swells, IReadOnlyList<ulong> Gates, bool Riser, int RiserPitch);
