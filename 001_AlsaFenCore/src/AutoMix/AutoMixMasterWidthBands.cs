/*
 * Immutable action with a fixed track id of 0, holding a read-only list of width values.
 */
using System.Collections.Generic;

namespace AlsaFen.Core.AutoMix;

public sealed record AutoMixMasterWidthBands(IReadOnlyList<double> Widths) : AutoMixAction(0);
